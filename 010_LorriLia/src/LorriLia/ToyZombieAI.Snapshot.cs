/*
 * Runs the host's per-tick senses and carries the toy's networked snapshot. HostComputeFacts fills
 * per-slot arrays (targetable, sight, distance, facing angle, player facts), and
 * HostFlashlightSwitches, HostNotice and HostChooseTarget read them. So those three rely on
 * HostComputeFacts having run first, and HostChooseTarget also relies on HostNotice. Every Host*
 * setter works only on a spawned server: it copies _snapshot.Value, changes one field and writes
 * the whole struct back. OnSnapshotChanged binds a late-arriving kind, or runs CatchUp, which
 * passes each new value through ApplyOne into _applied. ApplyOne drives visuals, collider, scan
 * node, loop sound and the state, skill and target events, and the query properties all read
 * _applied.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using Random = UnityEngine.Random;

namespace LorriLia
{
    public partial class ToyZombieAI : EnemyAI
    {
        /// <summary>
        /// Reads the applied snapshot rather than the network variable, so it matches what visuals
        /// and events were last given.
        /// </summary>
        internal ToyState State => (ToyState)_applied.State;

        internal byte SkillState => _applied.SkillState;

        /// <summary>
        /// Indexed by player slot (playerClientId), not by position in allPlayerScripts; ClearFacts
        /// resets an entry to positive infinity.
        /// </summary>
        readonly float[] _distance = new float[MaxPlayerSlots];

        readonly ServerOwnershipGuard _ownership = new ServerOwnershipGuard();

        readonly List<GameObject> _children = new List<GameObject>();

        readonly List<(AudioSource, bool)> _unrouted = new List<(AudioSource, bool)>();

        string _footstepSound = string.Empty;

        float _peekLean = 1f;

        /// <summary>
        /// Zeroed by HostComputeFacts, together with _alertMultiplier, whenever the slot's player
        /// may not be targeted.
        /// </summary>
        readonly float[] _alertUntil = new float[MaxPlayerSlots];

        readonly float[] _alertMultiplier = new float[MaxPlayerSlots];

        readonly ToyReviveClock _reviveClock = new ToyReviveClock();

        Rigidbody[] _bodyParts = Array.Empty<Rigidbody>();

        Vector3[] _bodyRestPositions = Array.Empty<Vector3>();

        Quaternion[] _bodyRestRotations = Array.Empty<Quaternion>();

        float _lastFlinchAt = float.NegativeInfinity;

        int _seenClipFrame = -1;

        readonly ToyPlayerFacts[] _facts = new ToyPlayerFacts[MaxPlayerSlots];

        readonly bool[] _targetable = new bool[MaxPlayerSlots];

        readonly bool[] _lineOfSight = new bool[MaxPlayerSlots];

        readonly float[] _facingAngle = new float[MaxPlayerSlots];

        /// <summary>
        /// Set to the current time by HostResetFacts and for untargetable players; otherwise
        /// FlashlightWatch.SwitchedOnThisTick receives it by ref each tick.
        /// </summary>
        readonly float[] _handledSwitchAt = new float[MaxPlayerSlots];

        readonly ToyNotice[] _notice = new ToyNotice[MaxPlayerSlots];

        readonly bool[] _noticed = new bool[MaxPlayerSlots];

        /// <summary>
        /// Stamped by RememberTarget each time the target is chosen or, while peeking, still
        /// noticed.
        /// </summary>
        float _targetNoticedAt = float.NegativeInfinity;

        /// <summary>
        /// One struct holds state, skill state, target slot, marked mask, flag bits, bodygroups,
        /// clip, loop sound and kind; only the server writes it and every peer reads it.
        /// </summary>
        readonly NetworkVariable<ToySnapshot> _snapshot = new NetworkVariable<ToySnapshot>(ToySnapshot.Initial, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Last value handed to ApplyOne; CatchUp compares it with _snapshot.Value to decide
        /// whether anything is left to apply.
        /// </summary>
        ToySnapshot _applied = ToySnapshot.Initial;

        static readonly float[] ExecutionClipLengths = new float[12];

        static readonly bool[] ExecutionClipRead = new bool[12];

        static readonly ToyHitGaps HitGaps = new ToyHitGaps(MaxPlayerSlots);

        static int _hitGapSweptFrame = -1;

        static readonly float[][] AttackMeleeSeconds = new float[12][];

        static readonly float[][] AttackClipLengths = new float[12][];

        /// <summary>
        /// Cached delegate that tests the line between the swing points for _swingVictim, skipping
        /// colliders under the toy's own transform.
        /// </summary>
        static readonly Func<ToyZombieAI, bool> SwingSightClear = toy =>
        {
            toy.SwingPoints(toy._swingVictim, out Vector3 from, out Vector3 to);
            return HostLineOfSight(from, to, toy.transform);
        };

        static readonly Func<ToyZombieAI, bool> ExecutionVictimTargetable = toy => toy.HostMayTarget(toy._executionVictim);

        static readonly bool[] AliveKinds = new bool[12];

        static readonly HashSet<string> FaultedSites = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Animator state hashes are computed once for the whole type.
        /// </summary>
        static readonly int StalkLeftHash = ToyZombieVisual.StateHash("stalk_l");

        static readonly int StalkRightHash = ToyZombieVisual.StateHash("stalk_r");

        static readonly int StalkLeftReverseHash = ToyZombieVisual.StateHash("stalk_l_reverse");

        static readonly int StalkRightReverseHash = ToyZombieVisual.StateHash("stalk_r_reverse");

        /// <summary>
        /// Stores each draw in _lastReviveRoll as well as returning it, widened from float to
        /// double.
        /// </summary>
        static readonly Func<double> ReviveDraw = () => _lastReviveRoll = Random.value;

        static readonly int StunClipHash = ToyZombieVisual.StateHash("stun");

        /// <summary>
        /// Buffers shared by every toy; each NonAlloc call fills at most the array's length, so
        /// extra hits beyond eight are not seen.
        /// </summary>
        static readonly Vector3[] PathCorners = new Vector3[32];

        static readonly RaycastHit[] DashHits = new RaycastHit[8];

        static readonly RaycastHit[] SightHits = new RaycastHit[8];

        /// <summary>
        /// Calls the base targeting check with the three flags fixed as written here.
        /// </summary>
        static readonly Func<EnemyAI, PlayerControllerB, bool> VanillaTargetable = (toy, player) => toy.PlayerIsTargetable(player, false, false, true);

        /// <summary>
        /// Whether nothing but the ignored hierarchy stands between two points. Without a round there is nothing to block.
        /// </summary>
        internal static bool HostLineOfSight(Vector3 from, Vector3 to, Transform ignoreRoot)
        {
            // With no round there is no layer mask to cast against, so the line counts as clear.
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
            {
                return true;
            }

            Vector3 offset = to - from;
            float length = offset.magnitude;
            // Points closer than 0.0001 count as clear; this also keeps the later division by
            // length away from zero.
            if (length <= 0.0001f)
            {
                return true;
            }

            // Dividing by length gives a unit direction, and casting exactly that far means
            // colliders beyond the target point are ignored; triggers never block.
            int hits = Physics.RaycastNonAlloc(from, offset / length, SightHits, length, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = SightHits[i].collider;
                if (collider == null)
                {
                    continue;
                }
                // A hit under ignoreRoot is skipped and the loop checks the rest; with a null
                // ignoreRoot the first hit with a collider blocks.
                if (ignoreRoot == null || !collider.transform.IsChildOf(ignoreRoot))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Raises the switched-on event for each targetable player whose flashlight came on this
        /// tick while they are in sight, within SightRange and facing closer than the stun angle,
        /// then may stun the toy.
        /// </summary>
        void HostFlashlightSwitches(PlayerControllerB[] players)
        {
            if (players == null)
            {
                return;
            }

            ToyZombieConfig config = Plugin.ModConfig;
            float sightRange = config.SightRange.Value;
            float stunRange = config.FlashlightStunRange.Value;
            float stunAngle = config.FlashlightStunAngle.Value;
            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                // The slot comes from playerClientId, so it is checked against MaxPlayerSlots
                // separately from the loop index.
                int slot = SlotOf(players[i]);
                if (slot < 0 || slot >= MaxPlayerSlots || !_targetable[slot] || !_facts[slot].SwitchedOnThisTick)
                {
                    continue;
                }

                PlayerControllerB player = players[i];
                bool sight = _lineOfSight[slot];
                float distance = _distance[slot];
                float facing = _facingAngle[slot];
                // The angle test uses >=, so with a stun angle of 30 a facing of 29.9 passes and
                // exactly 30 is skipped.
                if (!sight || distance > sightRange || facing >= stunAngle)
                {
                    continue;
                }

                // The event is raised even when the stun checks below fail.
                RaiseFlashlightSwitchedOn(player);
                // The stun needs all three: the sense logic (given the stun range and angle),
                // HostMayBeStunned for this player, and the toy not dashing and in a stunnable
                // state.
                if (ToySensesLogic.FlashlightStuns(FlashlightStunAllowed(), distance, facing, sight, true, stunRange, stunAngle) && HostMayBeStunned(player) && FlashlightStunAllowed())
                {
                    HostStun(player, config.StunSeconds.Value);
                }
            }
        }

        /// <summary>
        /// Clears every notice first, so a null player list leaves every slot unnoticed; then it
        /// rates each targetable slot from the facts and config bands.
        /// </summary>
        void HostNotice(PlayerControllerB[] players)
        {
            ClearNotices();
            if (players == null)
            {
                return;
            }

            ToyZombieConfig config = Plugin.ModConfig;
            ToyNoticeLimits limits = new ToyNoticeLimits(config.SightRange.Value, config.CloseRange.Value, config.CrouchBandSpeed.Value, config.CrouchBandRange.Value, config.WalkBandSpeed.Value, config.WalkBandRange.Value, config.SprintBandSpeed.Value, config.SprintBandRange.Value);
            ToyState state = State;
            bool stunnedOrFleeing = state == ToyState.Stunned || state == ToyState.Fleeing;

            PlayerControllerB stunner = _fleeStunner;
            // Drops the remembered flee stunner when it is gone or StillFleeStunner rejects its
            // stored client id and current status.
            if (stunner == null || !ToySensesLogic.StillFleeStunner(_fleeStunnerClientId, stunner.actualClientId, stunner.isPlayerControlled, stunner.isPlayerDead))
            {
                _fleeStunner = null;
            }

            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                PlayerControllerB player = players[i];
                int slot = SlotOf(player);
                if (slot < 0 || slot >= MaxPlayerSlots || !_targetable[slot])
                {
                    continue;
                }

                ToyPlayerFacts facts = _facts[slot];
                bool ignored = HostIgnores(player);
                // A forced notice is only asked for when the player is not ignored.
                bool forced = !ignored && HostForcesNotice(player);
                // Compared by reference with the stunner after the check above, so a dropped
                // stunner matches nobody.
                ToyNotice notice = ToySensesLogic.Notice(ignored, forced, IsAlertedTo(player), _distance[slot], _lineOfSight[slot], stunnedOrFleeing, ReferenceEquals(player, _fleeStunner), facts.FlashlightOn, IsMarked(player), facts.Speed, in limits);
                _notice[slot] = notice;
                // The bool is what HostChooseTarget reads; the full notice is kept for the fleeing
                // Close test.
                _noticed[slot] = ToySensesLogic.IsNoticed(notice);
            }
        }

        /// <summary>
        /// Only acts in Roaming, Investigating, Chasing, Fleeing and Peeking; any other state
        /// leaves the target alone.
        /// </summary>
        void HostChooseTarget()
        {
            ToyState state = State;
            if (state != ToyState.Roaming && state != ToyState.Investigating && state != ToyState.Chasing && state != ToyState.Fleeing && state != ToyState.Peeking)
            {
                return;
            }

            PlayerControllerB current = Target;
            int currentSlot = SlotOf(current);
            // A peeking toy never switches target; it only refreshes the last known position while
            // its current target stays noticed.
            if (state == ToyState.Peeking)
            {
                if (currentSlot >= 0 && currentSlot < MaxPlayerSlots && _noticed[currentSlot])
                {
                    RememberTarget(current);
                }
                return;
            }

            // Outside Chasing, a stunned toy does not pick targets.
            if (state != ToyState.Chasing && EnemyStun.IsStunned(this))
            {
                return;
            }

            // Returns a slot or a negative value for none; the current slot and TargetSwitchMargin
            // are passed in with the noticed flags and distances.
            int chosen = ToySensesLogic.ChooseTarget(MaxPlayerSlots, _noticed, _distance, currentSlot, TargetSwitchMargin);
            // A fleeing toy only turns on a player whose notice is Close.
            if (chosen < 0 || (state == ToyState.Fleeing && _notice[chosen] != ToyNotice.Close))
            {
                return;
            }

            PlayerControllerB player = VictimRpc.FromSlot(chosen);
            if (player == null)
            {
                return;
            }

            HostSetTarget(player, DebugLogs ? $"noticed ({_notice[chosen]})" : null);
            RememberTarget(player);

            // State is read again rather than reusing the earlier value, so a state changed by the
            // calls above is seen.
            state = State;
            bool startChase = (state == ToyState.Roaming || state == ToyState.Investigating || state == ToyState.Fleeing) && !EnemyStun.IsStunned(this);
            if (startChase)
            {
                HostSetState(ToyState.Chasing);
                // If the state did not become Chasing, the toy is not sent after the player.
                if (State != ToyState.Chasing)
                {
                    return;
                }
                HostMoveTo(player.transform.position, HostGait(ToyGait.Run, player));
            }

            // Marks are rewritten only when a chase has just started or the target changed, not on
            // every tick of an ongoing chase.
            if (State == ToyState.Chasing && (startChase || player != current))
            {
                HostMarkOnly(player);
            }
        }

        void HostMarkOnly(PlayerControllerB player)
        {
            // Returns early when the mask holds exactly this player's bit: for slot 2 a mask of 4
            // returns, while a mask of 5 is cleared and rebuilt to 4.
            if (_applied.MarkedMask == 1u << SlotOf(player))
            {
                return;
            }

            HostClearMarks();
            HostSetMarked(player, true);
        }

        /// <summary>
        /// Leaves every notice at its default value and every noticed flag false.
        /// </summary>
        void ClearNotices()
        {
            Array.Clear(_notice, 0, MaxPlayerSlots);
            Array.Clear(_noticed, 0, MaxPlayerSlots);
        }

        void RememberTarget(PlayerControllerB target)
        {
            _targetNoticedAt = Time.time;
            _lastKnownPosition = target.transform.position;
            _hasLastKnown = true;
        }

        /// <summary>
        /// Not while dashing, and only in Roaming, Investigating, Chasing or Peeking.
        /// </summary>
        bool FlashlightStunAllowed()
        {
            ToyState state = State;
            return !_dashing && (state == ToyState.Roaming || state == ToyState.Investigating || state == ToyState.Chasing || state == ToyState.Peeking);
        }

        /// <summary>
        /// Compares squared distances with range squared, so no square roots are taken; with range
        /// 5 the bound is 25, a player at exactly 5 m qualifies, and on a tie the later player in
        /// the list wins because of &lt;=. Returns null when nobody counted is in range.
        /// </summary>
        static PlayerControllerB NearestCountedPlayer(Vector3 position, float range)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return null;
            }

            PlayerControllerB nearest = null;
            float best = range * range;
            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                PlayerControllerB player = players[i];
                if (!IsCounted(player))
                {
                    continue;
                }

                float sqrDistance = (player.transform.position - position).sqrMagnitude;
                if (sqrDistance <= best)
                {
                    best = sqrDistance;
                    nearest = player;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Clears every slot and stamps each switch time with now.
        /// </summary>
        void HostResetFacts()
        {
            float now = Time.time;
            for (int slot = 0; slot < MaxPlayerSlots; slot++)
            {
                ClearFacts(slot);
                _handledSwitchAt[slot] = now;
            }
        }

        /// <summary>
        /// Clears every slot, then refills only players that may be targeted; others keep the
        /// cleared values and lose alerts and marks.
        /// </summary>
        void HostComputeFacts()
        {
            for (int slot = 0; slot < MaxPlayerSlots; slot++)
            {
                ClearFacts(slot);
            }

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB[] players = round != null ? round.allPlayerScripts : null;
            if (players == null)
            {
                return;
            }

            Vector3 eye = EyePosition;
            for (int i = 0; i < players.Length && i < MaxPlayerSlots; i++)
            {
                PlayerControllerB player = players[i];
                int slot = SlotOf(player);
                if (slot < 0 || slot >= MaxPlayerSlots)
                {
                    continue;
                }

                if (!HostMayTarget(player))
                {
                    _handledSwitchAt[slot] = Time.time;
                    _alertUntil[slot] = 0f;
                    _alertMultiplier[slot] = 0f;
                    if (IsMarked(player))
                    {
                        HostSetMarked(player, false);
                    }
                    continue;
                }

                _targetable[slot] = true;
                PlayerEye(player, out Vector3 playerEye, out Vector3 playerForward);
                // Sight runs eye to eye and skips the toy's own hierarchy, so the toy's colliders
                // never block its view.
                bool sight = HostLineOfSight(eye, playerEye, transform);
                float distance = Vector3.Distance(eye, playerEye);
                // Angle between the player's forward vector and the direction from the player's
                // eye to the toy's eye: 0 means looking straight at the toy, and 180 means the toy
                // is directly behind.
                float facing = Vector3.Angle(playerForward, eye - playerEye);
                _lineOfSight[slot] = sight;
                _distance[slot] = distance;
                _facingAngle[slot] = facing;
                float speed = PlayerMotion.Speed(player);
                _facts[slot] = new ToyPlayerFacts(speed, PlayerMotion.IsStandingStill(player), FlashlightWatch.IsOn(player), FlashlightWatch.IsLighting(player, sight, distance, facing), FlashlightWatch.IsLookingAt(sight, facing), FlashlightWatch.SwitchedOnThisTick(player, ref _handledSwitchAt[slot]));
            }
        }

        /// <summary>
        /// Infinite distance and a 180 degree facing make a cleared slot fail every range and angle
        /// test, e.g. distance &gt; sightRange in HostFlashlightSwitches.
        /// </summary>
        void ClearFacts(int slot)
        {
            _facts[slot] = default;
            _targetable[slot] = false;
            _lineOfSight[slot] = false;
            _distance[slot] = float.PositiveInfinity;
            _facingAngle[slot] = 180f;
        }

        internal bool IsDead => State == ToyState.Dead;

        /// <summary>
        /// Flag bits: 1 visible, 2 solid, 4 light, 8 scannable; HostSet* and ApplyPresentation use
        /// the same values.
        /// </summary>
        internal bool IsVisible => _applied.HasFlag(1);

        internal bool IsSolid => _applied.HasFlag(2);

        internal bool IsScannable => _applied.HasFlag(8);

        internal bool IsLightOn => _applied.HasFlag(4);

        /// <summary>
        /// A negative target slot means no target.
        /// </summary>
        internal PlayerControllerB Target => _applied.TargetSlot >= 0 ? VictimRpc.FromSlot(_applied.TargetSlot) : null;

        internal bool IsMarked(PlayerControllerB player)
        {
            int slot = SlotOf(player);
            // One bit per slot in a 32-bit mask: slot 3 is bit 8.
            return slot >= 0 && slot < MaxPlayerSlots && (_applied.MarkedMask & (1u << slot)) != 0;
        }

        /// <summary>
        /// Which option a body group is showing right now.
        /// </summary>
        internal int BodygroupChoice(string group)
        {
            // Without a visual, or for an unknown group, the answer is choice 0.
            int slot = _visual != null ? _visual.BodygroupIndex(group) : -1;
            return slot < 0 ? 0 : ToyZombieVisual.BodygroupChoice(_applied.Bodygroups, slot);
        }

        internal void HostSetState(ToyState state)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            // Setting the same state again writes nothing, so no state event follows.
            if (snapshot.State == (byte)state)
            {
                return;
            }
            // Leaving Dead clears the skill state. If the toy is bound, it also puts the breath
            // loop back, since HostSetLoopSound refuses a loop while the toy is Dead.
            if (snapshot.State == (byte)ToyState.Dead)
            {
                snapshot.SkillState = 0;
            }
            if (snapshot.State == (byte)ToyState.Dead && _bound)
            {
                snapshot.LoopSoundHash = ToyZombieSounds.Hash(_row.BreathSound);
            }

            snapshot.State = (byte)state;
            _snapshot.Value = snapshot;
        }

        internal void HostSetSkillState(byte skillState)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            // Writes even when the value is unchanged; the log fires only on a real change.
            ToySnapshot snapshot = _snapshot.Value;
            if (DebugLogs && snapshot.SkillState != skillState)
            {
                HostLog($"skill state {snapshot.SkillState} -> {skillState}");
            }
            snapshot.SkillState = skillState;
            _snapshot.Value = snapshot;
        }

        internal void HostSetTarget(PlayerControllerB player, string reason)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            int slot = SlotOf(player);
            // A null player gives slot -1, which passes and clears the target.
            if (player != null && (slot < 0 || slot > sbyte.MaxValue))
            {
                // The target travels on the toy's snapshot in one signed byte, which leaves only 128 usable slots.
                Plugin.ErrorOnce("target-slot", $"[Toy Zombie] A target in player slot {slot} cannot be sent; the target is unchanged.");
                return;
            }
            // The base-class targetPlayer field is set as well as the snapshot slot.
            targetPlayer = player;
            ToySnapshot snapshot = _snapshot.Value;
            if (DebugLogs && snapshot.TargetSlot != slot)
            {
                // Logs the old target then the new one, with the caller's reason.
                HostLog($"target {LogName(VictimRpc.FromSlot(snapshot.TargetSlot))} -> {LogName(player)}: {reason}");
            }
            snapshot.TargetSlot = (sbyte)slot;
            _snapshot.Value = snapshot;
        }

        internal void HostSetMarked(PlayerControllerB player, bool marked)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            int slot = SlotOf(player);
            if (slot < 0 || slot >= MaxPlayerSlots)
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            uint bit = 1u << slot;
            // Sets or clears only this slot's bit: marking slot 3 ORs in 8, unmarking ANDs with
            // its complement.
            snapshot.MarkedMask = marked ? snapshot.MarkedMask | bit : snapshot.MarkedMask & ~bit;
            _snapshot.Value = snapshot;
        }

        internal void HostClearMarks()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            snapshot.MarkedMask = 0;
            _snapshot.Value = snapshot;
        }

        internal void HostPlayClip(string state, float speed = 1f, float fade = 0.1f)
        {
            if (!IsServer || !IsSpawned || string.IsNullOrEmpty(state))
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            // The serial is bumped on every call, so playing the clip already shown still differs
            // from _applied and makes ApplyPresentation cross-fade it again.
            snapshot.ClipHash = ToyZombieVisual.StateHash(state);
            snapshot.ClipSpeed = speed;
            snapshot.ClipFade = fade;
            snapshot.ClipSerial++;
            _snapshot.Value = snapshot;
        }

        /// <summary>
        /// Changes only the speed, so applying it calls SetSpeed on the running clip instead of
        /// restarting it.
        /// </summary>
        internal void HostSetClipSpeed(float speed)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            snapshot.ClipSpeed = speed;
            _snapshot.Value = snapshot;
        }

        internal void HostSetLoopSound(string script)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }
            ToySnapshot snapshot = _snapshot.Value;
            int hash = ToyZombieSounds.Hash(script);
            // While the toy is Dead only silence is accepted (hash 0). Any other loop is dropped
            // and not queued for later.
            if (hash != 0 && snapshot.State == (byte)ToyState.Dead)
            {
                return;
            }
            // Hash 0 written here silences the loop even while Dead.
            snapshot.LoopSoundHash = hash;
            _snapshot.Value = snapshot;
        }

        /// <summary>
        /// Only a bound toy has a row to take the breath sound from.
        /// </summary>
        internal void HostRestartBreath()
        {
            if (_bound)
            {
                HostSetLoopSound(_row.BreathSound);
            }
        }

        internal void HostHandBackBreath(string script)
        {
            // Restores breath only if the loop still playing is the given script's; a loop set by
            // someone else since then is left alone. Reads _snapshot.Value, not _applied.
            if (IsServer && _snapshot.Value.LoopSoundHash == ToyZombieSounds.Hash(script))
            {
                HostRestartBreath();
            }
        }

        internal void HostSetBodygroup(string group, int choice)
        {
            if (!IsServer || !IsSpawned || _visual == null)
            {
                return;
            }

            int bodygroup = _visual.BodygroupIndex(group);
            // Unknown groups or choices outside 0 to 15 are logged once per kind, group and
            // choice, then dropped.
            if (bodygroup < 0 || choice < 0 || choice > 15)
            {
                Plugin.ErrorOnce($"bodygroup:{_kind}:{group}:{choice}", $"[Toy Zombie] The {_kind} visual has no bodygroup '{group}' choice {choice}.");
                return;
            }
            ToySnapshot snapshot = _snapshot.Value;
            snapshot.Bodygroups = ToyZombieVisual.WithBodygroup(snapshot.Bodygroups, bodygroup, choice);
            _snapshot.Value = snapshot;
        }

        internal void HostSetLight(bool on)
        {
            HostSetFlag(4, on);
        }

        internal void HostSetVisible(bool visible)
        {
            HostSetFlag(1, visible);
        }

        internal void HostSetSolid(bool solid)
        {
            HostSetFlag(2, solid);
        }

        internal void HostSetScannable(bool scannable)
        {
            HostSetFlag(8, scannable);
        }

        /// <summary>
        /// Sets the agent's speed unless the flinch hold keeps it, and stops the agent on its navmesh at zero speed.
        /// </summary>
        internal void HostSetMoveSpeed(float metresPerSecond)
        {
            if (!IsServer || !IsSpawned || agent == null)
            {
                return;
            }

            // When the flinch hold keeps its own speed, neither the speed nor the stopped flag
            // changes.
            if (_flinchHold.Keep(metresPerSecond))
            {
                return;
            }

            agent.speed = metresPerSecond;
            if (agent.isActiveAndEnabled && agent.isOnNavMesh)
            {
                // The stop flag is only touched on an enabled agent standing on the navmesh;
                // otherwise only the speed is set.
                agent.isStopped = metresPerSecond <= 0f;
            }
        }

        /// <summary>
        /// Shared by the four flag setters; the bit values match the IsVisible, IsSolid, IsLightOn
        /// and IsScannable reads.
        /// </summary>
        void HostSetFlag(byte flag, bool on)
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ToySnapshot snapshot = _snapshot.Value;
            snapshot.SetFlag(flag, on);
            _snapshot.Value = snapshot;
        }

        static int SlotOf(PlayerControllerB player)
        {
            // The slot is playerClientId; null gives -1, which every caller treats as no slot.
            return player != null ? (int)player.playerClientId : -1;
        }

        void OnSnapshotChanged(ToySnapshot previous, ToySnapshot current)
        {
            // Before binding, a kind of 255 means no kind has arrived yet, so the change waits.
            if (!_bound)
            {
                if (current.Kind == 255)
                {
                    return;
                }

                Plugin.WarningOnce("late-kind", "[Toy Zombie] A toy received its kind after it spawned on this machine; it binds now.");

                if (Bind(in current))
                {
                    GoLive();
                }

                return;
            }

            // A change made while CatchUp is running is left to its loop rather than starting a
            // nested one.
            if (!_applying)
            {
                CatchUp();
            }
        }

        /// <summary>
        /// Applies snapshots until the applied one matches the current value, so a change made from inside a handler is
        /// picked up by the next pass.
        /// </summary>
        void CatchUp()
        {
            // The flag blocks re-entry from OnSnapshotChanged; the finally clears it on return, on
            // the pass limit and on exceptions.
            _applying = true;
            try
            {
                for (int pass = 0; !_applied.Equals(_snapshot.Value); pass++)
                {
                    // Stops after MaxApplyPasses passes, leaving the rest for the next change
                    // notification.
                    if (pass == MaxApplyPasses)
                    {
                        Plugin.ErrorOnce("apply-loop", $"[Toy Zombie] A part kept changing a toy's snapshot from its own hooks for {MaxApplyPasses} passes; the rest is applied at the next change.");
                        return;
                    }

                    ToySnapshot snapshot = _snapshot.Value;
                    ApplyOne(in snapshot);
                }
            }
            finally
            {
                _applying = false;
            }
        }

        void ApplyOne(in ToySnapshot current)
        {
            // A kind mismatch is only logged; the other fields are still applied.
            if (current.Kind != (byte)_kind)
            {
                Plugin.ErrorOnce("kind-changed", "[Toy Zombie] A toy's kind changed after it was bound; it keeps its first kind.");
            }

            ToySnapshot before = _applied;
            // _applied is updated before presentation and events, so handlers already read the new
            // values.
            _applied = current;
            ApplyPresentation(in before, in current, false);
            // Until the toy is live only presentation is applied and no events are raised.
            if (!_live)
            {
                return;
            }

            // Leaving Dead for any other state counts as a reset, and it is raised before the
            // state change itself.
            if (before.State == (byte)ToyState.Dead && current.State != (byte)ToyState.Dead)
            {
                RaiseReset();
            }
            if (before.State != current.State)
            {
                RaiseStateChanged((ToyState)before.State, (ToyState)current.State);
            }
            if (before.SkillState != current.SkillState)
            {
                RaiseSkillStateChanged(before.SkillState, current.SkillState);
            }
            // Target events fire only on the server, and the lost target is reported before the
            // gained one.
            if (IsServer && before.TargetSlot != current.TargetSlot)
            {
                PlayerControllerB lost = before.TargetSlot < 0 ? null : VictimRpc.FromSlot(before.TargetSlot);
                PlayerControllerB gained = current.TargetSlot < 0 ? null : VictimRpc.FromSlot(current.TargetSlot);
                if (lost != null)
                {
                    RaiseTargetLost(lost);
                }
                if (gained != null)
                {
                    RaiseTargetGained(gained);
                }
            }
            RefreshWhisper();
        }

        /// <summary>
        /// With full set every part is applied regardless of the previous value, and the clip
        /// starts with no fade. Exceptions are reported through Fault and do not stop ApplyOne's
        /// events.
        /// </summary>
        void ApplyPresentation(in ToySnapshot before, in ToySnapshot current, bool full)
        {
            try
            {
                if (full || before.Flags != current.Flags)
                {
                    if (_visual != null)
                    {
                        _visual.SetVisible(current.HasFlag(1));
                        _visual.SetLight(current.HasFlag(4));
                    }
                    if (_collisionBox != null)
                    {
                        _collisionBox.enabled = current.HasFlag(2);
                    }

                    bool scannable = current.HasFlag(8);
                    if (_scanNode != null)
                    {
                        _scanNode.gameObject.SetActive(scannable);
                    }
                    if (_mapDot != null)
                    {
                        _mapDot.SetActive(scannable);
                    }
                }

                if (_visual != null && (full || before.Bodygroups != current.Bodygroups))
                {
                    _visual.ApplyBodygroups(current.Bodygroups);
                }

                if (_visual != null)
                {
                    if (full || before.ClipHash != current.ClipHash || before.ClipSerial != current.ClipSerial)
                    {
                        // A new hash or a bumped serial restarts the clip; otherwise only a speed
                        // change is passed on.
                        _visual.CrossFade(current.ClipHash, full ? 0f : current.ClipFade, current.ClipSpeed);
                    }
                    else if (!before.ClipSpeed.Equals(current.ClipSpeed))
                    {
                        _visual.SetSpeed(current.ClipSpeed);
                    }
                }

                bool dead = current.State == (byte)ToyState.Dead;
                // A new loop hash starts playing only while the toy is alive. Entering Dead stops
                // the loop, and leaving Dead restarts the kept loop.
                if (full || before.LoopSoundHash != current.LoopSoundHash)
                {
                    // The loop is told to play only while alive, so a hash set during Dead is
                    // stored but kept silent.
                    ToyZombieSounds.SetLoop(this, current.LoopSoundHash, !dead);
                }
                else if (dead && before.State != (byte)ToyState.Dead)
                {
                    ToyZombieSounds.StopLoop(this);
                }
                else if (!dead && current.State != (byte)ToyState.Dead && before.State == (byte)ToyState.Dead)
                {
                    ToyZombieSounds.RestartLoop(this);
                }
            }
            catch (Exception e)
            {
                Fault("ApplySnapshot", e);
            }
        }
    }
}
