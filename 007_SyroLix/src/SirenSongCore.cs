using System;
using System.Runtime.CompilerServices;

namespace SyroLix
{
    /// <summary>
    /// Which song a running performance plays, and whether one is running at all. It holds no object
    /// reference, so it round-trips through the synchronized byte.
    /// </summary>
    internal readonly struct SirenSongReplica : IEquatable<SirenSongReplica>
    {
        /// <summary>
        /// False between performances; Index and Serial are still packed and compared, so a stopped
        /// song can differ from another stopped song.
        /// </summary>
        internal readonly bool Playing;
        /// <summary>
        /// Only three bits survive packing, so 0 to 7 round-trips; the schedule only ever stores
        /// values below SongCount.
        /// </summary>
        internal readonly byte Index;
        /// <summary>
        /// Toggled on every started performance so a listener can tell a repeat of the same index
        /// from the one already applied.
        /// </summary>
        internal readonly bool Serial;

        internal SirenSongReplica(bool playing, byte index, bool serial)
        {
            Playing = playing;
            Index = index;
            Serial = serial;
        }

        public bool Equals(SirenSongReplica other) =>
            Playing == other.Playing && Index == other.Index && Serial == other.Serial;

        public override bool Equals(object obj) => obj is SirenSongReplica song && Equals(song);

        /// <summary>
        /// Bit 0 holds Playing, bits 1 to 8 hold Index and bit 8 holds Serial; an Index of 128 or
        /// more overlaps the Serial bit, which only weakens the hash and never equality.
        /// </summary>
        public override int GetHashCode() => Playing.GetHashCode() | (Index << 1) | (Serial ? 0x100 : 0);
    }

    /// <summary>
    /// Host schedule for the singing: when to open a pause, and which song to play once it ends.
    /// </summary>
    internal static class HushdollSirenSong
    {
        /// <summary>Number of bundled recordings.</summary>
        internal const int SongCount = 5;

        /// <summary>The low bits of the synchronized byte, where the doll's state lives.</summary>
        internal const byte StateMask = 0x7;

        // The bits above the state carry the performance, so both ride the same synchronized byte.
        private const int PlayingBit = 1 << 3;
        /// <summary>
        /// The index sits in bits 4 to 6 directly above PlayingBit, leaving bit 7 for the serial;
        /// the whole layout fills exactly one byte.
        /// </summary>
        private const int IndexShift = 4;
        private const int IndexMask = 0x7 << IndexShift;
        private const int SerialBit = 1 << 7;

        /// <summary>
        /// Whether a song may be in progress at all: only while roaming or searching, and never during
        /// an execution.
        /// </summary>
        internal static bool GateOpen(EncounterState state, bool executionActive) =>
            !executionActive && (state == EncounterState.Roam || state == EncounterState.Search);

        /// <summary>
        /// What a listener must do for this doll: stop when the doll is absent, fade out when no song
        /// plays or the gate is shut, and play otherwise.
        /// </summary>
        internal static SirenSongAction Resolve(
            bool present, EncounterState state, bool executionActive, bool songPlaying)
        {
            if (!present)
            {
                return SirenSongAction.Stop;
            }
            if (!songPlaying || !GateOpen(state, executionActive))
            {
                return SirenSongAction.FadeOut;
            }
            return SirenSongAction.Play;
        }

        internal static byte Pack(EncounterState state, SirenSongReplica song)
        {
            // The state is cut to three bits first so an enum value above 7 cannot spill into the
            // song bits.
            int value = (byte)state & StateMask;
            if (song.Playing)
            {
                value |= PlayingBit;
            }
            // An index above 7 is masked down rather than rejected, e.g. 9 packs as 1.
            value |= (song.Index << IndexShift) & IndexMask;
            if (song.Serial)
            {
                value |= SerialBit;
            }
            return (byte)value;
        }

        internal static EncounterState UnpackState(byte packed) => (EncounterState)(packed & StateMask);

        internal static SirenSongReplica UnpackSong(byte packed) => new SirenSongReplica(
            (packed & PlayingBit) != 0,
            (byte)((packed & IndexMask) >> IndexShift),
            (packed & SerialBit) != 0);

        /// <summary>
        /// The pause length for a draw in [0, 1]: 4 to 10 seconds.
        /// </summary>
        internal static float PauseSeconds(float draw)
        {
            const float low = 4f;
            const float high = 10f;
            // The negated test also sends NaN to the shortest pause.
            if (!(draw > 0f))
            {
                return low;
            }
            if (draw >= 1f)
            {
                return high;
            }
            // A draw of 0.5 gives 4 + 6 * 0.5 = 7 seconds.
            return low + ((high - low) * draw);
        }

        /// <summary>
        /// Which recording plays next, picked among the available ones only. Returns -1 when nothing is
        /// available.
        /// </summary>
        internal static int PickIndex(float draw, int availableMask)
        {
            // Only the lowest SongCount bits are counted; higher bits in the mask are ignored.
            int available = 0;
            for (int i = 0; i < SongCount; i++)
            {
                if ((availableMask & (1 << i)) != 0)
                {
                    available++;
                }
            }
            if (available == 0)
            {
                return -1;
            }
            // NaN and non-positive draws pick the first available song; a draw of 1 or more picks
            // the last. With 3 available, 0.5 gives slot 1.
            int chosen = draw >= 1f ? available - 1 : draw > 0f ? (int)(draw * available) : 0;
            // Guards float rounding where draw * available lands exactly on available.
            if (chosen >= available)
            {
                chosen = available - 1;
            }
            // Walks the set bits in ascending order and returns the chosen-th one, e.g. mask
            // 0b10110 with chosen 1 returns 2.
            for (int i = 0; i < SongCount; i++)
            {
                if ((availableMask & (1 << i)) == 0)
                {
                    continue;
                }
                if (chosen == 0)
                {
                    return i;
                }
                chosen--;
            }
            return -1;
        }
    }

    /// <summary>
    /// The host's pause/song rhythm as a machine, isolated from Unity time so its transitions can be
    /// tested without it.
    /// </summary>
    internal struct SirenSongSchedule
    {
        private bool _playing;
        private byte _index;
        private bool _serial;

        /// <summary>Whether the gate was open the previous tick.</summary>
        private bool _gateWasOpen;
        private bool _pauseRunning;
        private float _songEndTime;
        private float _rollTime;

        internal SirenSongReplica Replica => new SirenSongReplica(_playing, _index, _serial);

        /// <summary>What to do next, or <see cref="SirenSongRequest.None"/> while nothing is due.</summary>
        internal SirenSongRequest Advance(bool gateOpen, float now)
        {
            if (!gateOpen)
            {
                // Clears the flag, so the next play is a fresh one.
                _playing = false;
                _pauseRunning = false;
                _gateWasOpen = false;
                return SirenSongRequest.None;
            }
            // Forces a fresh pause draw even if one was running when the gate shut.
            if (!_gateWasOpen)
            {
                // The gate just opened: the first pause is still to be drawn.
                _gateWasOpen = true;
                _pauseRunning = false;
            }
            if (_playing)
            {
                if (now < _songEndTime)
                {
                    return SirenSongRequest.None;
                }
                // A finished song always leads into a new pause, never straight into another roll.
                _playing = false;
                _pauseRunning = false;
            }
            if (!_pauseRunning)
            {
                return SirenSongRequest.Pause;
            }
            return now >= _rollTime ? SirenSongRequest.Roll : SirenSongRequest.None;
        }

        /// <summary>Opens a pause of the freshly drawn length.</summary>
        internal void StartPause(float now, float seconds)
        {
            _pauseRunning = true;
            _rollTime = now + seconds;
        }

        /// <summary>
        /// Closes the pause with a roll. The pause is closed even when no recording could be started,
        /// so the next tick opens a fresh pause instead of rolling again.
        /// </summary>
        internal void Begin(int index, float now, float songSeconds)
        {
            _pauseRunning = false;
            if (index < 0 || index >= HushdollSirenSong.SongCount || !(songSeconds > 0f))
            {
                return;
            }
            _playing = true;
            _index = (byte)index;
            // Flipping on each start keeps two consecutive performances of the same index unequal.
            _serial = !_serial;
            _songEndTime = now + songSeconds;
        }

        /// <summary>
        /// Drops the schedule but keeps the serial, so the next performance still differs from the
        /// last one. The serial is compared for equality only, never for ordering.
        /// </summary>
        internal void Clear()
        {
            bool serial = _serial;
            // Resets every field, including the gate flag, so the next open gate draws a new
            // pause.
            this = default;
            _serial = serial;
        }
    }

    /// <summary>
    /// One listener's playback, as a machine. Volume never snaps to zero; it fades out over 0.5
    /// seconds.
    /// </summary>
    internal struct SirenSongListener
    {
        private bool _applied;
        private SirenSongReplica _appliedSong;
        private float _level;

        internal float Level => _level;

        internal SirenSongVoiceCommand Step(
            SirenSongReplica song, SirenSongAction action, bool sounding, float deltaSeconds)
        {
            if (action == SirenSongAction.Stop)
            {
                // Forgets the applied song, so a returning doll starts her current song afresh.
                this = default;
                return SirenSongVoiceCommand.Release;
            }
            if (!song.Playing)
            {
                // A performance is applied once; re-applying the same one every tick would restart
                // the clip.
                _applied = false;
            }
            else if (action == SirenSongAction.Play && (!_applied || !_appliedSong.Equals(song)))
            {
                _applied = true;
                _appliedSong = song;
                _level = 1f;
                return SirenSongVoiceCommand.Start;
            }
            if (!sounding)
            {
                return SirenSongVoiceCommand.Idle;
            }
            // Once a fade has begun the level keeps falling even if the action returns to Play,
            // since only a new replica resets it to 1.
            if (action == SirenSongAction.FadeOut || _level < 1f)
            {
                // Linear fade: a 0.1 second tick drops the level by 0.2, so a full level takes 0.5
                // seconds.
                _level = Math.Max(0f, _level - (deltaSeconds / 0.5f));
            }
            return _level > 0f ? SirenSongVoiceCommand.Sound : SirenSongVoiceCommand.Release;
        }

        internal void Clear() => this = default;
    }
}
