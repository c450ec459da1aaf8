/*
 * Handles shutdown and the server-to-client messages of the Dreadweaver.
 * StopRoutinesAndRestoreBody halts routines, light effects and footstep tracking, then returns the
 * body to its normal visible form; OnDestroy frees the camo shell materials. Most ClientRpcs pass
 * their arguments straight to a local method.
 */
using System;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace ZenmeVex.AI;

public sealed partial class DreadweaverAI
{
    private void StopRoutinesAndRestoreBody()
    {
        StopManagedRoutines();
        if (_flickerRoutine is not null)
        {
            StopCoroutine(_flickerRoutine);
            _flickerRoutine = null;
        }
        StopFlashlightHarass();
        _spotlightActive = false;
        _spotlightProfilePublished = false;
        // Pushes a zeroed, inactive spotlight so the light actually goes dark, not just the flags
        // above.
        ApplyCreatureSpotlight(false, 0f, 0f, 0f, 0f, Vector3.zero);
        ResetFootstepTracking();

        // Ends in the normal body: camo shells hidden, renderers shown, colliders on, then any
        // damage stun freeze cleared.
        SetCamoShellsShown(false);
        SetRenderersShown(true);
        SetCollidersEnabled(true);
        ClearDamageStunFreeze();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        // Material objects are not freed by the garbage collector, so each non-null one held by a
        // shell is destroyed here. Shells without a material array are skipped.
        for (var i = 0; i < _camoShells.Count; i++)
        {
            var materials = _camoShells[i].Materials;
            if (materials is null)
            {
                continue;
            }

            for (var j = 0; j < materials.Length; j++)
            {
                if (materials[j] != null)
                {
                    Destroy(materials[j]);
                }
            }
        }
        _camoShells.Clear();
    }

    [ClientRpc]
    private void SyncTargetClientRpc(ulong clientId)
    {
        _targetClientId = clientId;
        targetPlayer = ResolveTargetById(clientId);
    }

    [ClientRpc]
    private void SetStateClientRpc(int state)
    {
        SetStateLocal(state);
    }

    [ClientRpc]
    private void PlayAnimationClientRpc(int animationCode, float fade, float normalizedTime)
    {
        PlayAnimationLocal(animationCode, fade, normalizedTime);
    }

    [ClientRpc]
    private void SetVisibilityClientRpc(bool visible, int sequence, float flickerSeconds)
    {
        ApplyVisibility(visible, sequence, flickerSeconds);
    }

    [ClientRpc]
    private void StartCamoPreviewClientRpc(float duration)
    {
        StartCamoPreview(duration);
    }

    [ClientRpc]
    private void TriggerStalkLightFlickerClientRpc(Vector3 targetCenter, Vector3 creatureCenter, float radius, int seed, float duration)
    {
        StartStalkLightFlicker(targetCenter, creatureCenter, radius, seed, duration);
    }

    [ClientRpc]
    private void ResyncVisibilityClientRpc(bool visible, int sequence)
    {
        // Only a resync repeating the sequence already applied is ignored. Any other sequence,
        // newer or older, is applied at once with no flicker.
        if (sequence == _appliedVisSeq)
        {
            return;
        }

        ApplyVisibility(visible, sequence, 0f);
    }

    [ClientRpc]
    private void TeleportClientRpc(Vector3 position, Quaternion rotation)
    {
        // Netcode also runs a ClientRpc on the host, so the server returns here and only the other
        // clients move.
        if (IsServer)
        {
            return;
        }

        transform.SetPositionAndRotation(position, rotation);
        serverPosition = position;
        // Warp moves an enabled NavMeshAgent to the new spot; otherwise the agent keeps its old
        // position and pulls the transform back.
        if (agent != null && agent.enabled)
        {
            agent.Warp(position);
        }
    }

    [ClientRpc]
    private void SetCreatureSpotlightClientRpc(bool active, float intensity, float angle, float range, float height, Vector3 color)
    {
        _spotlightActive = active;
        _spotlightIntensity = intensity;
        _spotlightAngle = angle;
        _spotlightRange = range;
        _spotlightHeight = height;
        _spotlightColor = color;
        ApplyCreatureSpotlight(active, intensity, angle, range, height, color);
    }

    [ClientRpc]
    private void FlashlightHarassClientRpc(ulong targetClientId, int seed, float duration, ClientRpcParams clientRpcParams = default)
    {
        TryStartFlashlightHarass(targetClientId, seed, duration);
    }

    [ClientRpc]
    private void PlayStalkingRevealSoundClientRpc(int clipIndex, Vector3 worldPosition, float volume)
    {
        PlayStalkingRevealSoundLocal(clipIndex, worldPosition, volume);
    }

    [ClientRpc]
    private void PlayOneShotClientRpc(int clipId, float volume)
    {
        PlayOneShotLocal(clipId, volume);
    }

    private void PlayOneShotLocal(int clipId, float volume)
    {
        AudioClip? clip;
        AudioSource? source;
        switch (clipId)
        {
            case OneShotInitialAttack:
                clip = initialAttackClip;
                // Prefers creatureVoice and uses creatureSFX when creatureVoice is null or
                // destroyed.
                source = creatureVoice != null ? creatureVoice : creatureSFX;
                break;
            case OneShotDirectionalCamo:
                clip = GetDirectionalCamoCue();
                source = creatureSFX;
                break;
            default:
                return;
        }

        // Volume is clamped to 0..1, so a sent 1.4 plays at 1 and -0.2 plays at 0.
        CreatureAudioSetup.TransmitOneShot(source, clip, Mathf.Clamp01(volume));
    }
}
