/*
 * Holds one fixed row of facts for each toy kind and looks rows up by kind or by configured name.
 * ToyKindRow carries the model, tier, hit count, speeds in the mod's units, behaviour flags and
 * sound names. ToyKindTable keeps the rows in one array whose position is the kind's byte value,
 * so Get indexes it directly while TryParse walks it comparing names. WalkSpeed and RunSpeed are
 * recomputed through ToyUnits.MoveSpeed on every read, so changing a row's mod speed changes what
 * callers see next time.
 */
using System;
using System.Collections.Generic;

namespace LorriLia;

/// <summary>
/// Static per-kind facts. Walk and run speeds are kept in the mod's units and converted for the agent.
/// </summary>
internal sealed class ToyKindRow
{
    /// <summary>
    /// Must match the row's position in RowArray, because Get indexes by the kind's byte value
    /// while TryParse returns this field.
    /// </summary>
    internal ToyKind Kind;
    /// <summary>
    /// The text TryParse matches config against, trimmed and case-insensitively; DisplayName is
    /// never consulted there, so "Mike the Cat" does not parse but "mike" does.
    /// </summary>
    internal string Name;
    internal string DisplayName;
    internal string Model;
    /// <summary>
    /// Common for every row except Mike, Mannequin and Pulp, which are Special.
    /// </summary>
    internal ToyTier Tier;

    internal int Hits;
    /// <summary>
    /// In the mod's units, not the agent's; read the converted value through WalkSpeed.
    /// </summary>
    internal float ModWalkSpeed;
    internal float ModRunSpeed;
    internal bool CanPeek;
    internal bool FlashlightStun;
    internal bool CanCrouch;
    /// <summary>
    /// 1 for every row except the Mannequin, which has 13.
    /// </summary>
    internal float DamageMultiplier;

    internal string BreathSound;
    internal string WhisperSound;
    internal string JumpscareSound;
    internal string StalkSound;
    /// <summary>
    /// Never null in the table: rows without extra sounds share the zero-length None array, so
    /// callers can loop over it without a null check.
    /// </summary>
    internal string[] ExtraSounds;
    internal int AttackClips;

    /// <summary>
    /// Set for Mono, BoBiGo and the Mannequin; every other row has it false.
    /// </summary>
    internal bool PatrolsTowardPlayers;
    internal string EyesBodygroup;
    /// <summary>
    /// Only the Mannequin sets this; every other row leaves the field at its default of false.
    /// </summary>
    internal bool SpawnsHidden;
    internal string FootstepSound;

    /// <summary>
    /// For example, Mono's ModWalkSpeed of 100 is passed through ToyUnits.MoveSpeed on each access;
    /// nothing is cached on the row.
    /// </summary>
    internal float WalkSpeed => ToyUnits.MoveSpeed(ModWalkSpeed);
    internal float RunSpeed => ToyUnits.MoveSpeed(ModRunSpeed);
}

/// <summary>
/// Row order is load-bearing: each row sits at the index equal to its kind's byte value, which Get
/// relies on.
/// </summary>
internal static class ToyKindTable
{
    /// <summary>
    /// Must equal the number of rows in RowArray; ToyKindRoll loops up to it and requires at least
    /// this many weights and alive flags.
    /// </summary>
    internal const int Count = 12;

    // The sounds several kinds reuse.
    private const string Breath = "tz.breath";
    /// <summary>
    /// Mono, Mike, MouseMask and Lionmion share this and Breath; Mono and Lionmion also share
    /// Jumpscare.
    /// </summary>
    private const string Whisper = "tz_whisper";
    private const string Jumpscare = "tz_jumpscare";
    /// <summary>
    /// Used as the stalk sound by Mono, Mike, MouseMask and Lionmion.
    /// </summary>
    private const string Stalk = "wav_stalk_scare";

    /// <summary>
    /// The twelve kinds' own sounds, speeds and behaviour.
    /// </summary>
    internal static IReadOnlyList<ToyKindRow> Rows => RowArray;

    /// <summary>
    /// Indexes straight into the array, so a kind whose byte value is 12 or more throws
    /// IndexOutOfRangeException rather than returning null.
    /// </summary>
    internal static ToyKindRow Get(ToyKind kind) => RowArray[(byte)kind];

    /// <summary>Maps loosely typed config to a kind; unknown text returns false and sets Mono.</summary>
    internal static bool TryParse(string text, out ToyKind kind)
    {
        // Assigned before any check because an out parameter must be set on every path; on failure
        // callers receive Mono, the first row.
        kind = ToyKind.Mono;
        // A null text is rejected before Trim, which would otherwise throw.
        if (text == null)
        {
            return false;
        }

        // Trimming lets padded config values such as " Bear " match.
        string trimmed = text.Trim();
        // A linear scan over twelve names; the first match wins, so names must stay unique.
        for (int i = 0; i < RowArray.Length; i++)
        {
            // Ordinal, case-insensitive comparison: "bobigo" and "BOBIGO" both resolve to BoBiGo.
            if (string.Equals(RowArray[i].Name, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                // Takes the row's own Kind rather than casting the index, so the result follows
                // the field even if the row order changed.
                kind = RowArray[i].Kind;
                return true;
            }
        }

        // Reached for empty or all-whitespace text too, since it trims to a string that no Name
        // equals.
        return false;
    }

    /// <summary>
    /// Declared above RowArray on purpose: static field initialisers run in textual order, so
    /// moving this below RowArray would leave those rows' ExtraSounds null.
    /// </summary>
    private static readonly string[] None = new string[0];
    /// <summary>
    /// Built once when the class is first used; the table never changes after that.
    /// </summary>
    private static readonly ToyKindRow[] RowArray = new[]
        {
            new ToyKindRow
            {
                // Mono is row 0, the kind TryParse falls back to and the kind ToyKindRoll returns
                // when no candidate qualifies.
                Kind = ToyKind.Mono, Name = "Mono", DisplayName = "Mono", Model = "mono_npc", Tier = ToyTier.Common,
                Hits = 2, ModWalkSpeed = 100f, ModRunSpeed = 300f, CanPeek = false, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = Breath, WhisperSound = Whisper, JumpscareSound = Jumpscare, StalkSound = Stalk,
                ExtraSounds = new[] { "tz.monoscream" }, AttackClips = 2,
                PatrolsTowardPlayers = true, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            new ToyKindRow
            {
                Kind = ToyKind.BoBiGo, Name = "BoBiGo", DisplayName = "BoBiGo", Model = "bobigo", Tier = ToyTier.Common,
                Hits = 4, ModWalkSpeed = 50f, ModRunSpeed = 250f, CanPeek = true, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = "tz.frogbreath", WhisperSound = "tz.frogwhisper",
                JumpscareSound = "tz.frogjumpscare", StalkSound = "tz.bobigostalk",
                ExtraSounds = None, AttackClips = 3,
                PatrolsTowardPlayers = true, EyesBodygroup = "03", FootstepSound = "tz.step",
            },

            new ToyKindRow
            {
                Kind = ToyKind.Plushnee, Name = "Plushnee", DisplayName = "Plushnee", Model = "plushnee", Tier = ToyTier.Common,
                Hits = 1, ModWalkSpeed = 50f, ModRunSpeed = 2400f, CanPeek = true, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = "tz.plushneebreath", WhisperSound = "tz.plushneewhisper",
                JumpscareSound = "tz.plushneejumpscare", StalkSound = "tz.plushneestalk",
                ExtraSounds = None, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            // Toplush: look-peek allowed, flashlight stun, can crouch.
            new ToyKindRow
            {
                Kind = ToyKind.Toplush, Name = "Toplush", DisplayName = "Toplush", Model = "toplush", Tier = ToyTier.Common,
                Hits = 2, ModWalkSpeed = 20f, ModRunSpeed = 350f, CanPeek = true, FlashlightStun = true,
                CanCrouch = true, DamageMultiplier = 1f,
                BreathSound = "tz.toplushbreath", WhisperSound = "tz.toplushwhisper",
                JumpscareSound = "tz.toplushjumpscare", StalkSound = "tz.toplushstalk",
                ExtraSounds = new[] { "tz.toplushscream" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "03", FootstepSound = "tz.step",
            },

            // Bear: no peek, random patrols.
            new ToyKindRow
            {
                Kind = ToyKind.Bear, Name = "Bear", DisplayName = "Bear", Model = "bear", Tier = ToyTier.Common,
                Hits = 5, ModWalkSpeed = 50f, ModRunSpeed = 400f, CanPeek = false, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = "tz.bearbreath", WhisperSound = "tz.bearwhisper",
                JumpscareSound = "tz.bearjumpscare", StalkSound = "tz.bearstalk",
                ExtraSounds = None, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.bearstep",
            },

            // Mike: the frog jumpscare; can crouch.
            new ToyKindRow
            {
                Kind = ToyKind.Mike, Name = "Mike", DisplayName = "Mike the Cat", Model = "mike", Tier = ToyTier.Special,
                Hits = 8, ModWalkSpeed = 50f, ModRunSpeed = 300f, CanPeek = false, FlashlightStun = false,
                CanCrouch = true, DamageMultiplier = 1f,
                BreathSound = Breath, WhisperSound = Whisper, JumpscareSound = "tz.frogjumpscare",
                StalkSound = Stalk,
                ExtraSounds = new[] { "tz.mikescream", "tz.mikestun" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            // Mosci: no peek, the plushnee sounds.
            new ToyKindRow
            {
                Kind = ToyKind.Mosci, Name = "Mosci", DisplayName = "Mosci", Model = "mosci", Tier = ToyTier.Common,
                Hits = 1, ModWalkSpeed = 100f, ModRunSpeed = 600f, CanPeek = false, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = "tz.plushneebreath", WhisperSound = "tz.plushneewhisper",
                JumpscareSound = "tz.plushneejumpscare", StalkSound = "tz.plushneestalk",
                ExtraSounds = new[] { "tz.moscidash", "tz.moscistun" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02",
                // No footsteps at all.
                FootstepSound = string.Empty,
            },

            // MouseMask: no peek, the frog jumpscare, can crouch.
            new ToyKindRow
            {
                Kind = ToyKind.MouseMask, Name = "MouseMask", DisplayName = "MouseMask", Model = "mousemask",
                Tier = ToyTier.Common, Hits = 5, ModWalkSpeed = 100f, ModRunSpeed = 450f,
                CanPeek = false, FlashlightStun = false, CanCrouch = true, DamageMultiplier = 1f,
                BreathSound = Breath, WhisperSound = Whisper, JumpscareSound = "tz.frogjumpscare",
                StalkSound = Stalk,
                ExtraSounds = new[] { "tz.mousemasksearch" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            // Lionmion: no peek, the shared breath, whisper and jumpscare; wakes and sleeps with its own sounds.
            new ToyKindRow
            {
                Kind = ToyKind.Lionmion, Name = "Lionmion", DisplayName = "Lionmion", Model = "lionmion",
                Tier = ToyTier.Common, Hits = 2, ModWalkSpeed = 50f, ModRunSpeed = 270f,
                CanPeek = false, FlashlightStun = false, CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = Breath, WhisperSound = Whisper, JumpscareSound = Jumpscare,
                StalkSound = Stalk,
                ExtraSounds = new[] { "tz.lionmionwakeup", "tz.lionmionsleep" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            // Spiderplush: can crouch; the plushnee's stalk sound.
            new ToyKindRow
            {
                Kind = ToyKind.Spiderplush, Name = "Spiderplush", DisplayName = "Spiderplush",
                Model = "spiderplush", Tier = ToyTier.Common, Hits = 3, ModWalkSpeed = 100f, ModRunSpeed = 350f,
                CanPeek = false, FlashlightStun = false, CanCrouch = true, DamageMultiplier = 1f,
                BreathSound = "tz.spiderbreath", WhisperSound = "tz.spiderwhisper",
                JumpscareSound = "tz.spiderjumpscare", StalkSound = "tz.plushneestalk",
                ExtraSounds = new[] { "tz.spiderdash" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.step",
            },

            // The Mannequin: the puppet model, with thirteen times the damage. It spawns hidden.
            new ToyKindRow
            {
                Kind = ToyKind.Mannequin, Name = "Mannequin", DisplayName = "The Mannequin",
                Model = "puppet", Tier = ToyTier.Special, Hits = 16,
                ModWalkSpeed = 100f, ModRunSpeed = 600f, CanPeek = false, FlashlightStun = false,
                CanCrouch = false, DamageMultiplier = 13f,
                BreathSound = "tz.mannequinbreath", WhisperSound = "tz.mannequinwhisper",
                JumpscareSound = "tz.mannequinjumpscare", StalkSound = "tz.frogstalk",
                ExtraSounds = new[] { "tz.mannequinpuppet" }, AttackClips = 2,
                PatrolsTowardPlayers = true, EyesBodygroup = string.Empty, SpawnsHidden = true,
                FootstepSound = string.Empty,
            },

            // Pulp: it toddles rather than walks.
            new ToyKindRow
            {
                Kind = ToyKind.Pulp, Name = "Pulp", DisplayName = "Pulp", Model = "pulp",
                Tier = ToyTier.Special, Hits = 12, ModWalkSpeed = 50f, ModRunSpeed = 100f,
                CanPeek = false, FlashlightStun = false, CanCrouch = false, DamageMultiplier = 1f,
                BreathSound = "tz.pulpbreath", WhisperSound = "tz.pulpwhisper", JumpscareSound = "tz.pulpjumpscare",
                StalkSound = "tz.frogstalk",
                ExtraSounds = new[] { "tz.minipulpbreath", "tz.minipulphurt" }, AttackClips = 2,
                PatrolsTowardPlayers = false, EyesBodygroup = "02", FootstepSound = "tz.pulpstep",
            },
        };
}
