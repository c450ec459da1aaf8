/*
 * On the host, HostTick screams once the cooldown has passed and the chased target is within the
 * difficulty's range. Scream sets the cooldown, the alert window and the target, sends an event
 * that OnSkillEvent plays on every client, and alerts the other live family members. EndAlert
 * clears that alert on every live instance. It runs when MonoRules ends the alert early, when the
 * toy dies, or on Detach; Reset and the Executing state only silence the voice.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace LorriLia
{
    /// Mono's Scream: once per cooldown, a chasing toy inside its difficulty's scream range
    /// screams; every other live instance of the family is alerted to the scream's target for
    /// the alert window, and this instance takes the multiplier for how many answered.
    internal sealed class MonoSkill : ToyZombieSkill
    {
        private const byte ScreamEvent = 1;
        private const string ScreamSound = "tz.monoscream";
        /// <summary>
        /// MonoRules derives both the alert window and the cooldown from this clip length.
        /// </summary>
        private const float ScreamClipSeconds = 9.506f;

        private SkillsAVoice _voice;

        // Host only.
        private float _readyAt;
        private float _alertEndsAt;
        private PlayerControllerB _alertTarget;

        public override void Attach(ToyZombieAI toy)
        {
            base.Attach(toy);
            _voice = new SkillsAVoice(toy, "MonoScream");
        }

        public override void Reset()
        {
            _voice.Stop();
            _readyAt = 0f;
            _alertEndsAt = 0f;
            _alertTarget = null;
        }

        public override void Detach()
        {
            // EndAlert does nothing when no alert is running.
            if (Toy.IsServer)
            {
                EndAlert();
            }
        }

        public override bool HostTick(float dt)
        {
            if (MonoRules.AlertEndsEarly(
                    _alertTarget != null, Time.time, _alertEndsAt,
                    this, static mono => mono.Toy.HostMayTarget(mono._alertTarget)))
            {
                EndAlert();
            }
            ToyZombieConfig config = Plugin.ModConfig;
            PlayerControllerB target = Toy.Target;
            if (!config.MonoSkillEnabled.Value
                || Toy.State != ToyState.Chasing
                || !Toy.HostMayTarget(target)
                || Time.time < _readyAt)
            {
                return false;
            }
            float distance = Vector3.Distance(Toy.transform.position, target.transform.position);
            if (MonoRules.InScreamRange(distance, MonoRules.ScreamRange(config.MonoDifficulty.Value)))
            {
                Scream(target);
            }
            // Returns false even after a scream, so the skill never claims the toy.
            return false;
        }

        public override void OnStateChanged(ToyState previous, ToyState current)
        {
            // Executing silences the scream but leaves the alert running; only death also ends it.
            if (current == ToyState.Executing)
            {
                _voice.Stop();
                return;
            }
            if (current != ToyState.Dead)
            {
                return;
            }
            _voice.Stop();
            if (Toy.IsServer)
            {
                EndAlert();
            }
        }

        public override void OnSkillEvent(byte id, int value, Vector3 vector)
        {
            if (id != ScreamEvent || Toy.IsDead || Toy.State == ToyState.Executing)
            {
                return;
            }
            // Every client plays the scream the host sent.
            _voice.Play(ScreamSound);
        }

        // Host: broadcast the scream, then alert every other live instance of the family.
        private void Scream(PlayerControllerB target)
        {
            float seconds = MonoRules.AlertSeconds(ScreamClipSeconds);
            _readyAt = Time.time + MonoRules.CooldownSeconds(ScreamClipSeconds);
            _alertEndsAt = Time.time + seconds;
            _alertTarget = target;
            // The event carries no value or vector; only its id matters to OnSkillEvent.
            Toy.HostSendSkillEvent(ScreamEvent, 0, default);
            float source = Plugin.ModConfig.MonoScreamDamageMultiplier.Value;
            // Counts the instances whose HostAlert accepted the alert. Each of those gets the raw
            // configured multiplier, and this instance gets EmitterMultiplier of that count.
            int emitters = 0;
            IReadOnlyList<ToyZombieAI> toys = ToyZombieFamily.Live;
            for (int i = 0; i < toys.Count; i++)
            {
                ToyZombieAI other = toys[i];
                if (other == null || other == Toy || !other.HasKind || !other.IsSpawned || other.IsDead)
                {
                    continue;
                }
                if (other.HostAlert(target, seconds, source))
                {
                    emitters++;
                }
            }
            Toy.HostAlert(target, seconds, MonoRules.EmitterMultiplier(emitters, source));
        }

        private void EndAlert()
        {
            PlayerControllerB target = _alertTarget;
            // When the window has already passed, the fields are cleared and no instance is told.
            bool wasAlerted = target != null && Time.time < _alertEndsAt;
            _alertTarget = null;
            _alertEndsAt = 0f;
            if (!wasAlerted)
            {
                return;
            }
            // Every instance, self included, drops the alert on that target.
            IReadOnlyList<ToyZombieAI> toys = ToyZombieFamily.Live;
            for (int i = 0; i < toys.Count; i++)
            {
                ToyZombieAI other = toys[i];
                if (other != null)
                {
                    other.HostEndAlert(target);
                }
            }
        }
    }
}
