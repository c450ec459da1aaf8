/*
 * Plays the Passenger's cues through audio sources created on demand: a rotating pool of four
 * positional voices, one dry positional voice and one local voice. The component uses the
 * PoltergeistAI on its own object. While enabled, it listens to the static PossessionImpact event
 * through a SingleEventAttachment. Every play call is dropped unless that AI is network-spawned.
 * Clips come from the loose-cue pools, with a per-cue memory that avoids repeating the last take.
 * The voices are separate scene objects, so OnDestroy removes them.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace PriveZa.AI
{
    /// <summary>
    /// Plays the Passenger's loose cues: a small pool of world voices, one
    /// dry voice for the bone snap, and one local voice for the victim's
    /// ImpactVictim cue.
    /// </summary>
    internal sealed class PassengerCueAudio : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// NextWorldVoice hands out voices in strict rotation, so a fifth overlapping world cue
        /// restarts the oldest voice.
        /// </summary>
        private const int WorldVoiceCount = 4;
        private const string WorldVoiceName = "PassengerCueVoice";
        private const string DryVoiceName = "PassengerCueDry";
        private const string LocalVoiceName = "PassengerCueLocal";
        private readonly SingleEventAttachment _impactAttachment = new SingleEventAttachment();
        /// <summary>
        /// Holds the last pool index PickLoose chose for each cue, indexed by the cue's byte value;
        /// PlayTakeAt and PlayBoneSnap do not update it.
        /// </summary>
        private readonly int[] _lastTake = new int[PassengerCueTable.CueCount];
        private PoltergeistAI _ai;
        private System.Action _subscribeImpact;
        private System.Action _unsubscribeImpact;
        private System.Action<PoltergeistAI, PassengerPossessionImpact> _onImpact;
        private AudioSource[] _worldVoices;
        private int _nextWorldVoice;
        private AudioSource _dryVoice;
        private AudioSource _localVoice;

        private bool Live
        {
            get { return _ai != null && _ai.IsSpawned; }
        }

        private void Awake()
        {
            _ai = GetComponent<PoltergeistAI>();
            // -1: the very first pick must not be dodged (a lone take rolls 0).
            for (int cue = 0; cue < PassengerCueTable.CueCount; cue++)
            {
                _lastTake[cue] = -1;
            }
            // The delegates are created once here, so every attach and detach passes the same
            // instances to the event.
            _onImpact = OnPossessionImpact;
            _subscribeImpact = SubscribeImpact;
            _unsubscribeImpact = UnsubscribeImpact;
        }

        private void OnEnable()
        {
            _impactAttachment.Attach(_subscribeImpact);
        }

        private void OnDisable()
        {
            _impactAttachment.Detach(_unsubscribeImpact);
        }

        private void OnDestroy()
        {
            // Detach does nothing when already detached, so running it from both OnDisable and
            // OnDestroy unsubscribes only once.
            _impactAttachment.Detach(_unsubscribeImpact);
            if (_worldVoices != null)
            {
                for (int index = 0; index < _worldVoices.Length; index++)
                {
                    if (_worldVoices[index] != null) Destroy(_worldVoices[index].gameObject);
                }
            }
            if (_dryVoice != null) Destroy(_dryVoice.gameObject);
            if (_localVoice != null) Destroy(_localVoice.gameObject);
        }

        private void SubscribeImpact()
        {
            PoltergeistAI.PossessionImpact += _onImpact;
        }

        private void UnsubscribeImpact()
        {
            PoltergeistAI.PossessionImpact -= _onImpact;
        }

        /// <summary>The possession impact: the hit plays in the world, the
        /// victim cue only for the local victim.</summary>
        private void OnPossessionImpact(PoltergeistAI sender, PassengerPossessionImpact impact)
        {
            // PossessionImpact is static, so every cue component hears every instance's impacts
            // and plays only those from its own AI.
            if (!ReferenceEquals(sender, _ai) || !Live)
            {
                return;
            }
            PlayAt(PassengerCue.ImpactHit, impact.Point);
            // ImpactVictim has the VictimOnly audience, so it plays only on the client whose local
            // player id equals the victim id; Placement returns Silent everywhere else.
            if (PassengerCueTable.Placement(PassengerCue.ImpactVictim, IsLocalSlot(impact.VictimClientId))
                == PassengerCuePlacement.Local)
            {
                PlayLocal(PassengerCue.ImpactVictim);
            }
        }

        /// <summary>A positional loose take at a world position.</summary>
        internal void PlayAt(PassengerCue cue, UnityEngine.Vector3 position, double elapsed = 0d)
        {
            // A slot volume of zero, as ImpactVictim has, keeps a cue out of the world voices.
            if (!Live || PassengerCueTable.Slot(cue).Volume <= 0f) return;
            PlayWorldClip(cue, PickLoose(cue), position, elapsed, 1f);
        }

        /// <summary>One take, wrapped into the loaded pool.</summary>
        internal void PlayTakeAt(PassengerCue cue, int take, UnityEngine.Vector3 position, double elapsed = 0d)
        {
            if (!Live || PassengerCueTable.Slot(cue).Volume <= 0f) return;
            UnityEngine.AudioClip[] pool = PassengerLooseCues.Pool(cue);
            // Any take number is wrapped, so take 7 in a pool of 3 plays index 1; a negative take
            // or an empty pool plays nothing.
            int index = PassengerCueTable.WrapTake(take, pool.Length);
            if (index < 0) return;
            PlayWorldClip(cue, pool[index], position, elapsed, 1f);
        }

        /// <summary>The bone snap at a world position, its volume from the
        /// BoneSnapVolume setting.</summary>
        internal void PlayBoneSnap(int snapIndex, UnityEngine.Vector3 worldPosition)
        {
            if (!Live) return;
            var world = Plugin.ModConfig;
            // With no config loaded the snap stays silent; otherwise the setting, clamped to 0..1,
            // scales the slot volume.
            float volume = world != null ? UnityEngine.Mathf.Clamp01(world.BoneSnapVolume.Value) : 0f;
            if (volume <= 0f) return;
            UnityEngine.AudioClip[] pool = PassengerLooseCues.Pool(PassengerCue.BoneSnap);
            if (pool.Length == 0) return;
            // The C# remainder keeps the sign, so a negative index is shifted up: snapIndex -1
            // with 4 takes gives -1, then 3.
            int index = snapIndex % pool.Length;
            if (index < 0) index += pool.Length;
            PlayWorldClip(PassengerCue.BoneSnap, pool[index], worldPosition, 0d, volume);
        }

        private void PlayWorldClip(PassengerCue cue, UnityEngine.AudioClip clip, UnityEngine.Vector3 position,
            double elapsed, float volumeScale)
        {
            if (clip == null) return;
            PassengerCueSlot slot = PassengerCueTable.Slot(cue);
            // OpenDry slots (BoneSnap in the table) skip the rotating pool and layer on the dry
            // voice through PlayOneShot, so one snap does not cut off another.
            if (slot.Mix == PassengerCueMix.OpenDry)
            {
                PlayDryClip(slot, clip, position, volumeScale);
                return;
            }
            AudioSource voice = NextWorldVoice();
            if (voice == null) return;
            // The rotated voice may still be playing an older cue, so it is stopped before reuse.
            voice.Stop();
            voice.transform.position = position;
            voice.clip = clip;
            voice.volume = slot.Volume * volumeScale;
            voice.minDistance = slot.MinDistance;
            voice.maxDistance = slot.MaxDistance;
            voice.dopplerLevel = 0f;
            float length = clip.length;
            // elapsed seeks into the clip: 0.25 on a 1.0 s clip starts at 0.25 s. Zero, negative,
            // NaN or at least the clip length starts at 0, and the clamp keeps the seek 0.01 s
            // short of the end.
            voice.time = elapsed > 0d && elapsed < length
                ? UnityEngine.Mathf.Clamp((float)elapsed, 0f, UnityEngine.Mathf.Max(0f, length - 0.01f))
                : 0f;
            voice.Play();
        }

        private void PlayDryClip(PassengerCueSlot slot, UnityEngine.AudioClip clip, UnityEngine.Vector3 position,
            float volumeScale)
        {
            // The dry voice takes the distances of the slot passed on its first use; later calls
            // only move it.
            AudioSource dry = DryVoice(slot);
            if (dry == null) return;
            dry.transform.position = position;
            dry.PlayOneShot(clip, slot.Volume * volumeScale);
        }

        internal void PlayLocal(PassengerCue cue)
        {
            if (!Live) return;
            // This uses LocalVolume, which only ImpactVictim sets above zero in the table, so
            // other cues stay silent here.
            float volume = PassengerCueTable.Slot(cue).LocalVolume;
            if (volume <= 0f) return;
            UnityEngine.AudioClip clip = PickLoose(cue);
            if (clip == null) return;
            AudioSource voice = LocalVoice();
            if (voice != null) voice.PlayOneShot(clip, volume);
        }

        /// <summary>The anti-repeat pick: a fresh roll that dodges the cue's
        /// last take when the pool has more than one.</summary>
        internal UnityEngine.AudioClip PickLoose(PassengerCue cue)
        {
            UnityEngine.AudioClip[] pool = PassengerLooseCues.Pool(cue);
            // Example: with 3 takes, a last take of 1 and a roll of 0.6, the pick skips take 1 and
            // returns index 2. An empty pool gives -1 and leaves the memory unchanged.
            int index = PassengerCuePolicy.NextPoolIndex(
                pool.Length, _lastTake[(byte)cue], UnityEngine.Random.value);
            if (index < 0) return null;
            _lastTake[(byte)cue] = index;
            return pool[index];
        }

        private UnityEngine.AudioSource NextWorldVoice()
        {
            if (_worldVoices == null)
            {
                // The pool is created on the first world cue, so a component that never plays one
                // creates no voices.
                _worldVoices = new AudioSource[WorldVoiceCount];
                for (int index = 0; index < WorldVoiceCount; index++)
                {
                    AudioSource voice = CreateVoice(WorldVoiceName);
                    Plugin.ConfigureWorldAudioSource(voice, 2f, 30f);
                    voice.loop = false;
                    _worldVoices[index] = voice;
                }
            }
            AudioSource picked = _worldVoices[_nextWorldVoice];
            _nextWorldVoice = (_nextWorldVoice + 1) % WorldVoiceCount;
            return picked;
        }

        private UnityEngine.AudioSource DryVoice(PassengerCueSlot slot)
        {
            if (_dryVoice is null)
            {
                _dryVoice = CreateVoice(DryVoiceName);
                Plugin.ConfigureWorldAudioSourceDry(_dryVoice, slot.MinDistance, slot.MaxDistance);
                _dryVoice.loop = false;
                _dryVoice.volume = 1f;
            }
            return _dryVoice;
        }

        private UnityEngine.AudioSource LocalVoice()
        {
            if (_localVoice is null)
            {
                _localVoice = CreateVoice(LocalVoiceName);
                Plugin.ConfigureLocalAudioSource(_localVoice);
                _localVoice.loop = false;
                _localVoice.volume = 1f;
            }
            return _localVoice;
        }

        private static AudioSource CreateVoice(string voiceName)
        {
            var holder = new GameObject(voiceName);
            return holder.AddComponent<AudioSource>();
        }

        private static bool IsLocalSlot(ulong playerSlot)
        {
            // With no GameNetworkManager or local player, nobody counts as the victim and the
            // victim cue stays silent.
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            return local != null && local.playerClientId == playerSlot;
        }
    }
}
