/*
 * Makes the InteractTrigger on this object a hold-to-use control that asks the server, through the
 * parent ScissorsCreatureAI, to unwind its wheel. Configure sets up the trigger, and Update keeps
 * the trigger's interactable flag matching the AI's CanUseWindupWheel every frame.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

namespace LorleRo
{
    public sealed class ScissorsWheelInteract : MonoBehaviour
    {
        private ScissorsCreatureAI? _ai;
        private InteractTrigger? _trigger;
        private bool _configured;

        private void Start()
        {
            Configure();
        }

        private void OnEnable()
        {
            Configure();
        }

        private void Update()
        {
            if (!_configured) Configure();
            if (_trigger == null || _ai == null) return;

            bool canUse = _ai.CanUseWindupWheel;
            if (_trigger.interactable != canUse) _trigger.interactable = canUse;
        }

        private void Configure()
        {
            if (_configured) return;

            _ai = GetComponentInParent<ScissorsCreatureAI>();
            _trigger = GetComponent<InteractTrigger>();
            if (_trigger == null) return;

            // Starts disabled, so the wheel cannot be used until Update finds that the AI allows
            // it.
            _trigger.interactable     = false;
            _trigger.oneHandedItemAllowed = true;
            _trigger.twoHandedItemAllowed = true;
            _trigger.holdInteraction  = true;
            // Uses the configured hold time when the plugin config exists, and 0.7 seconds
            // otherwise.
            _trigger.timeToHold       = Plugin.ModConfig != null ? Plugin.ModConfig.WheelHoldTime.Value : 0.7f;
            _trigger.timeToHoldSpeedMultiplier = 1f;
            _trigger.interactCooldown = true;
            _trigger.cooldownTime     = 0.2f;
            _trigger.currentCooldownValue = -0.05f;
            _trigger.hoverTip         = "Unwind wheel : [LMB]";
            _trigger.disabledHoverIcon = null;
            _trigger.disabledHoverTip = "[ Wheel slack ]";
            _trigger.holdTip          = "Unwind";
            _trigger.disableTriggerMesh = true;

            // Null events are replaced so that the listener calls below always have an event to
            // attach to.
            if (_trigger.onInteract == null) _trigger.onInteract = new InteractEvent();
            if (_trigger.onInteractEarly == null) _trigger.onInteractEarly = new InteractEvent();
            if (_trigger.onInteractEarlyOtherClients == null) _trigger.onInteractEarlyOtherClients = new InteractEvent();
            if (_trigger.onStopInteract == null) _trigger.onStopInteract = new InteractEvent();
            if (_trigger.holdingInteractEvent == null) _trigger.holdingInteractEvent = new InteractEventFloat();

            // Removing first keeps a single OnInteract registration when Configure reaches this
            // point again.
            _trigger.onInteract.RemoveListener(OnInteract);
            _trigger.onInteract.AddListener(OnInteract);

            // Stays false without a parent AI, so Update retries Configure each frame.
            _configured = _ai != null;
        }

        private void OnInteract(PlayerControllerB player)
        {
            if (_ai == null || player == null) return;
            // Sends default RPC params, so the interacting player is not passed to the server.
            _ai.RequestWheelUnwindServerRpc(default(Unity.Netcode.ServerRpcParams));
        }
    }
}
