/*
 * Maps Toy Zombie sound names to numbers that every machine derives the same way, and plays the
 * chosen clip on the toy's audio sources. It also gives DawnLib a spawn weight per moon, and
 * defines the snapshot struct that carries a toy's drawn state. The name table is built lazily on
 * the first lookup from sound scripts and bundle clips. A number is turned back into a name, then
 * into a clip with a volume and pitch. Audio sources get a per-level distance range and a rolloff
 * curve that is cached per level.
 */
using Dawn;
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AI;
using System.Reflection.Emit;

using Unity.Netcode.Components;

using UnityEngine.Rendering;

using ObnoTec.Shared;
namespace LorriLia {
    // Sound names not found as a SoundScript or a clip in the bundle get exactly one error.
    internal static class ToyZombieSounds {
        /// <summary>
        /// Names() runs first because HashByName is filled only while the table is built. Zero
        /// means no sound: it comes back for empty names, unknown names and names dropped by a
        /// collision.
        /// </summary>
        internal static int Hash(string name) { if (string.IsNullOrEmpty(name)) return 0; Names(); if (HashByName.TryGetValue(name, out int hash)) return hash; Plugin.ErrorOnce("sound:" + name, "[Toy Zombie] Sound '" + name + "' is neither a sound script nor a clip in lorrilia.bundle; it is not played."); return 0; }

        internal static void PlayOneShot(ToyZombieAI toy, int hash) {
            // Combat impact and swing play on the hit source; the other oneshots are creature sounds.
            string name = NameOf(hash);
            // An unknown number gives a null name, which matches neither combat name and so falls
            // to creatureSFX; the null check below then returns before anything plays.
            AudioSource source = string.Equals(name, "tz.attackhit", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "tz.attackswing", StringComparison.OrdinalIgnoreCase) ? toy.HitSource : toy.creatureSFX;
            if (source == null || name == null) return;
            AudioClip clip = Pick(name, out float volume, out float pitch);
            if (clip == null) return;
            // PlayOneShot uses the source's current pitch, so the pitch is set first. It stays set
            // for later sounds on the same source.
            source.pitch = pitch;
            source.PlayOneShot(clip, volume);
            // The same clip and volume are also passed to the walkie-talkie transmission.
            WalkieTalkie.TransmitOneShotAudio(source, clip, volume);
        }

        // The looping sound on the voice source; a sound without a clip stops it.
        internal static void SetLoop(ToyZombieAI toy, int hash, bool play) {
            AudioSource source = toy.creatureVoice; if (source == null) return;
            AudioClip clip = null; float volume = 1f, pitch = 1f;
            // A zero number skips the lookup, so the clip stays null and the branch below stops
            // and clears the loop.
            string name = hash != 0 ? NameOf(hash) : null; if (name != null) clip = Pick(name, out volume, out pitch);
            if (clip == null) { source.Stop(); source.clip = null; return; }
            source.clip = clip; source.loop = true; source.volume = volume; source.pitch = pitch;
            // With play false the loop is fully configured but left silent, so RestartLoop can
            // start it later.
            if (play) source.Play(); else source.Stop();
        }
        internal static void StopLoop(ToyZombieAI toy) { AudioSource source = toy.creatureVoice; if (source != null) source.Stop(); }

        /// <summary>
        /// Does nothing when no clip is assigned, for example after SetLoop cleared it. Otherwise
        /// the loop plays again from its start.
        /// </summary>
        internal static void RestartLoop(ToyZombieAI toy) { AudioSource source = toy.creatureVoice; if (source != null && source.clip != null) { source.Stop(); source.Play(); } }

        /// <summary>
        /// Returns true whatever kind is passed.
        /// </summary>
        internal static bool Occludes(ToySourceKind kind) => true;

        internal static AudioSource CreateSource(string name, Transform parent, Vector3 localPosition, int level) {
            GameObject holder = new GameObject(name); holder.transform.SetParent(parent, false); holder.transform.localPosition = localPosition;
            AudioSource source = holder.AddComponent<AudioSource>(); source.playOnAwake = false; source.spatialBlend = 1f;
            ApplyLevelRange(source, level);
            return source;
        }

        /// <summary>
        /// full is clamped to cut so the minimum never exceeds the maximum. The order of the two
        /// assignments also keeps min at or below max in between: when growing, max is raised
        /// first; when shrinking, min is lowered first. For example, a source at max 500 given cut
        /// 20 and full 5 sets min to 5, then max to 20.
        /// </summary>
        internal static void ApplyLevelRange(AudioSource source, int level) { float cut = ToySoundRange.CutDistance(level), full = Mathf.Min(ToySoundRange.FullVolumeDistance(level), cut); source.rolloffMode = AudioRolloffMode.Custom; source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, RolloffCurve(level)); if (cut > source.maxDistance) { source.maxDistance = cut; source.minDistance = full; } else { source.minDistance = full; source.maxDistance = cut; } }
        private static readonly Dictionary<int, AnimationCurve> RolloffCurves = new Dictionary<int, AnimationCurve>();
        /// <summary>
        /// Each level's curve is built once from ToySoundRange's keys and then shared by every
        /// source of that level.
        /// </summary>
        private static AnimationCurve RolloffCurve(int level) { if (RolloffCurves.TryGetValue(level, out AnimationCurve curve)) return curve; var keys = ToySoundRange.RolloffKeys(level); Keyframe[] built = new Keyframe[keys.Length]; for (int index = 0; index < keys.Length; index++) built[index] = new Keyframe(keys[index].Time, keys[index].Value, keys[index].InSlope, keys[index].OutSlope); curve = new AnimationCurve(built); RolloffCurves.Add(level, curve); return curve; }

        // Played by name on more than one machine, so both must derive the same number from it.
        private static readonly Dictionary<string, int> HashByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        // Which sound a number on the wire refers to. A name collision is reported instead of resolved quietly.
        private static Dictionary<int, string> _names;
        private static string NameOf(int hash) => hash != 0 && Names().TryGetValue(hash, out string name) ? name : null;
        /// <summary>
        /// Scripts are added before bundle clips. A clip with the same name as a script, ignoring
        /// case, is skipped without an error, so the script entry wins.
        /// </summary>
        private static Dictionary<int, string> Names() {
            if (_names != null) return _names;
            _names = new Dictionary<int, string>();
            var scripts = ToySoundScripts.All; for (int index = 0; index < scripts.Count; index++) AddName(scripts[index].Name);
            foreach (string clip in ToyZombieAssets.ClipNames) AddName(clip);
            return _names;
        }
        /// <summary>
        /// Lowercasing makes names that differ only in case produce the same value, matching the
        /// case-insensitive HashByName.
        /// </summary>
        private static int NetworkValue(string name) => Animator.StringToHash(name.ToLowerInvariant());

        private static void AddName(string name) {
            int hash = NetworkValue(name);
            // A repeat of the same name is ignored quietly. A different name with an existing
            // value is logged once and kept out of both tables, so Hash also reports it as not
            // found.
            if (_names.TryGetValue(hash, out string existing)) { if (!string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) Plugin.ErrorOnce("sound-collision:" + name, "[Toy Zombie] Sound names '" + existing + "' and '" + name + "' share one network value; '" + name + "' is not played."); return; }
            _names.Add(hash, name); HashByName.Add(name, hash);
        }

        internal static AudioClip Pick(string name, out float volume, out float pitch) {
            // Pitch is drawn between PitchMin and PitchMax + 1 and divided by 100, so 95 and 105
            // give about 0.95 to 1.05. A script with no clips yields null, and the caller then
            // plays nothing.
            if (ToySoundScripts.TryGet(name, out ToySoundScript script)) { volume = script.Volume; pitch = UnityEngine.Random.Range(script.PitchMin, script.PitchMax + 1) / 100f; return script.Clips.Length == 0 ? null : ToyZombieAssets.Clip(script.Clips[UnityEngine.Random.Range(0, script.Clips.Length)]); }
            volume = 1f; pitch = 1f; return ToyZombieAssets.Clip(name); // a clip outside any script plays unscaled.
        }
    }
}
namespace LorriLia
{
    // Spawn weighting through DawnLib's weighted interfaces; the moon can zero or override it.
    internal sealed class ToyZombieSpawnWeights : IWeighted, IContextualWeighted<SpawnWeightContext> {
        /// <summary>
        /// Base weight before moon rules, overrides and the configured multiplier.
        /// </summary>
        private const int DefaultWeight = 7;
        private readonly Func<float> _multiplier;
        private readonly MoonWeightOverrides _moonOverrides;

        internal ToyZombieSpawnWeights(Func<float> multiplier, Func<string> moonOverrides, Action<string> logWarning) {
            // A missing multiplier fails at construction rather than on the first weight query.
            _multiplier = multiplier ?? throw new ArgumentNullException(nameof(multiplier));
            _moonOverrides = new MoonWeightOverrides(moonOverrides, logWarning, "Toy Zombie");
        }

        /// <summary>
        /// The weight without a moon context skips the moon rules and overrides and only applies
        /// the multiplier.
        /// </summary>
        public int GetWeight() => SpawnWeightTable.Scale(DefaultWeight, 1f, _multiplier());

        public int GetWeight(SpawnWeightContext context) {
            DawnMoonInfo moon = context.Moon;
            int weight = DefaultWeight;
            // Company, unimplemented and test moons start at zero, but the override resolved next
            // can still give them a weight.
            if (moon != null && (moon.HasTag(Tags.Company) || moon.HasTag(Tags.Unimplemented) ||
                (moon.TypedKey != null && moon.TypedKey.Equals(MoonKeys.Test)))) weight = 0;
            weight = DawnMoonWeightOverrides.Resolve(_moonOverrides, moon, weight);
            // The multiplier is read on every call, so a changed config value takes effect on the
            // next query.
            return SpawnWeightTable.Scale(weight, 1f, _multiplier());
        }
    }
}
namespace LorriLia {
    // The facts a scan reads off the player.
    internal readonly struct ToyPlayerFacts { internal readonly float Speed; internal readonly bool StandingStill, FlashlightOn, LightingToy, LookingAtToy, SwitchedOnThisTick; internal ToyPlayerFacts(float speed, bool standingStill, bool flashlightOn, bool lightingToy, bool lookingAtToy, bool switchedOnThisTick) { Speed = speed; StandingStill = standingStill; FlashlightOn = flashlightOn; LightingToy = lightingToy; LookingAtToy = lookingAtToy; SwitchedOnThisTick = switchedOnThisTick; } }
    // What every machine needs to draw a toy the way the server drew it.
    // Equality covers every field, because a NetworkVariable only sends on a change.
    public struct ToySnapshot : INetworkSerializable, IEquatable<ToySnapshot> {
        /// <summary>
        /// Kind value meaning no kind is set yet.
        /// </summary>
        public const byte NoKind = 0xFF;
        /// <summary>
        /// Bits in Flags; SetFlag and HasFlag work on these masks.
        /// </summary>
        public const byte FlagVisible = 1 << 0, FlagSolid = 1 << 1, FlagLight = 1 << 2, FlagScannable = 1 << 3;

        public byte Kind, State, SkillState, Flags;
        /// <summary>
        /// -1 means no target, as in Initial.
        /// </summary>
        public sbyte TargetSlot;
        public uint MarkedMask, Bodygroups;
        public int ClipHash;
        public float ClipSpeed, ClipFade;
        /// <summary>
        /// Part of equality, so bumping it makes the snapshot differ and get sent even when
        /// ClipHash is unchanged. Being a byte, it wraps from 255 to 0.
        /// </summary>
        public byte ClipSerial;
        public int LoopSoundHash;

        /// <summary>
        /// Starting state: visible, solid and scannable with the light off, no target, playing idle
        /// at speed 1.
        /// </summary>
        internal static ToySnapshot Initial => new ToySnapshot { Kind = NoKind, State = 0, Flags = FlagVisible | FlagSolid | FlagScannable, TargetSlot = -1, ClipHash = IdleClipHash, ClipSpeed = 1f };

        internal bool HasFlag(byte flag) => (Flags & flag) != 0;
        internal void SetFlag(byte flag, bool on) => Flags = on ? (byte)(Flags | flag) : (byte)(Flags & ~flag);

        /// <summary>
        /// One method both writes and reads, so field order is the same on both ends. A field added
        /// to the struct must also be added here, in Equals and in GetHashCode.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter { serializer.SerializeValue(ref Kind); serializer.SerializeValue(ref State); serializer.SerializeValue(ref SkillState); serializer.SerializeValue(ref Flags); serializer.SerializeValue(ref TargetSlot); serializer.SerializeValue(ref MarkedMask); serializer.SerializeValue(ref Bodygroups); serializer.SerializeValue(ref ClipHash); serializer.SerializeValue(ref ClipSpeed); serializer.SerializeValue(ref ClipFade); serializer.SerializeValue(ref ClipSerial); serializer.SerializeValue(ref LoopSoundHash); }

        /// <summary>
        /// The floats use Equals rather than ==, so a NaN speed or fade equals itself and does not
        /// count as a change on every comparison.
        /// </summary>
        public bool Equals(ToySnapshot other) => Kind == other.Kind && State == other.State && SkillState == other.SkillState && Flags == other.Flags && TargetSlot == other.TargetSlot && MarkedMask == other.MarkedMask && Bodygroups == other.Bodygroups && ClipHash == other.ClipHash && ClipSpeed.Equals(other.ClipSpeed) && ClipFade.Equals(other.ClipFade) && ClipSerial == other.ClipSerial && LoopSoundHash == other.LoopSoundHash;

        public override bool Equals(object obj) => obj is ToySnapshot other && Equals(other);
        /// <summary>
        /// Packs the four bytes into one int, then folds in the rest with multiply-and-xor. Equal
        /// snapshots therefore hash equally.
        /// </summary>
        public override int GetHashCode() => ((((((((Kind | (State << 8) | (SkillState << 16) | (Flags << 24)) * 397 ^ TargetSlot) * 397 ^ (int)MarkedMask) * 397 ^ (int)Bodygroups) * 397 ^ ClipHash) * 397 ^ ClipSpeed.GetHashCode()) * 397 ^ ClipFade.GetHashCode()) * 397 ^ ClipSerial) * 397 ^ LoopSoundHash;

        /// <summary>
        /// Lowercase "idle", hashed the same way the Animator hashes state names.
        /// </summary>
        private static readonly int IdleClipHash = Animator.StringToHash("idle");
    }
}
