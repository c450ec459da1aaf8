/*
 * Runs the eye's reaction state machine from per-player stare samples and a beam holder. Tick is
 * called once per frame with samples indexed by player id, and it rewrites the Events list at its
 * start. Per-player stare meters climb while a player stares, a close-stare meter triggers an
 * attack and a beam meter triggers a blinded recoil. Hit, ForgetPlayer and Reset adjust the same
 * state between ticks.
 */
using System;
using System.Collections.Generic;

namespace EyeMonster
{
    internal readonly struct EyeReactionEvent
    {
        public EyeReactionEvent(EyeReactionEventKind kind, int playerId)
        {
            Kind = kind;
            PlayerId = playerId;
        }

        public EyeReactionEventKind Kind { get; }

        public int PlayerId { get; }
    }

    internal readonly struct EyeReactionThresholds
    {
        /// <summary>
        /// Clamps to non-negative and forces AttackSeconds ≥ WarnSeconds. For example, (3, 1, -2)
        /// gives warn 3, attack 3 and blind 0.
        /// </summary>
        public EyeReactionThresholds(float warnSeconds, float attackSeconds, float blindSeconds)
        {
            WarnSeconds = Math.Max(0f, warnSeconds);
            AttackSeconds = Math.Max(WarnSeconds, attackSeconds);
            BlindSeconds = Math.Max(0f, blindSeconds);
        }

        public float WarnSeconds { get; }

        public float AttackSeconds { get; }

        public float BlindSeconds { get; }
    }

    internal sealed class EyeReactionBrain
    {
        public const int NoPlayer = -1;

        /// <summary>
        /// Reused buffer: events from one Tick are gone when the next Tick starts.
        /// </summary>
        private readonly List<EyeReactionEvent> _events = new List<EyeReactionEvent>(4);
        /// <summary>
        /// Indexed by player id. It grows to the sample count and never shrinks; slots past the
        /// current samples are treated as Gone and zeroed.
        /// </summary>
        private float[] _stare = Array.Empty<float>();
        private float[] _closeStare = Array.Empty<float>();

        public EyeReaction Reaction { get; private set; }

        public int WarnedPlayerId { get; private set; } = NoPlayer;

        public int RecoilTargetId { get; private set; } = NoPlayer;

        public float RecoilElapsed { get; private set; }

        public float BlindMeter { get; private set; }

        public bool BeamObserved { get; private set; }

        public IReadOnlyList<EyeReactionEvent> Events => _events;

        public float StareMeter(int playerId)
            => playerId < 0 || playerId >= _stare.Length ? 0f : _stare[playerId];

        public float CloseStareMeter(int playerId)
            => playerId < 0 || playerId >= _closeStare.Length ? 0f : _closeStare[playerId];

        public void Tick(
            float dt,
            bool reactionsAllowed,
            EyeStareSample[] stareSamples,
            int beamHolderId,
            EyeReactionThresholds thresholds)
        {
            _events.Clear();
            if (!(dt > 0f))
                dt = 0f;

            // During the recoil nothing else is evaluated. After 1.2 s the recoil ends with the
            // current target, which Hit may have changed meanwhile.
            if (Reaction == EyeReaction.Blinded)
            {
                RecoilElapsed += dt;
                if (RecoilElapsed >= 1.2f)
                {
                    int target = RecoilTargetId;
                    Reaction = EyeReaction.None;
                    RecoilTargetId = NoPlayer;
                    RecoilElapsed = 0f;
                    _events.Add(new EyeReactionEvent(EyeReactionEventKind.RecoilFinished, target));
                }
                return;
            }

            // Clears all meters and the beam but keeps WarnedPlayerId and Reaction. On the next
            // allowed tick the warned player's meter is 0, so WarnEnded fires then.
            if (!reactionsAllowed)
            {
                Array.Clear(_stare, 0, _stare.Length);
                Array.Clear(_closeStare, 0, _closeStare.Length);
                BreakBeam();
                return;
            }

            int sampleCount = stareSamples != null ? stareSamples.Length : 0;
            if (_stare.Length < sampleCount)
            {
                Array.Resize(ref _stare, sampleCount);
                Array.Resize(ref _closeStare, sampleCount);
            }

            if (beamHolderId >= 0)
            {
                // The first tick with a holder only marks the beam as observed with the meter at
                // 0, and accumulation begins on the next one. With BlindSeconds 1 and dt 0.1 the
                // blind comes on about the eleventh tick. Any non-negative holder id continues the
                // count.
                BlindMeter = BeamObserved ? BlindMeter + dt : 0f;
                BeamObserved = true;
                if (BlindMeter >= thresholds.BlindSeconds)
                {
                    ClearMeters();
                    Reaction = EyeReaction.Blinded;
                    RecoilElapsed = 0f;
                    RecoilTargetId = beamHolderId;
                    _events.Add(new EyeReactionEvent(EyeReactionEventKind.Blinded, beamHolderId));
                    return;
                }
            }
            else
            {
                BreakBeam();
            }

            // Meters fall at half the rate they rise, so 1 s of looking away cancels 0.5 s of
            // staring.
            const float decayFactor = 0.5f;
            int closestAttacker = NoPlayer;
            float closestCloseStare = 0f;
            float decay = dt * decayFactor;
            for (int i = 0; i < _stare.Length; i++)
            {
                EyeStareSample sample = i < sampleCount ? stareSamples[i] : EyeStareSample.Gone;
                float stare = _stare[i];
                float closeStare = _closeStare[i];
                // Plain stare is capped at AttackSeconds, while close stare is not. Example with
                // AttackSeconds 2 and dt 0.5: four StaringClose ticks reach 2.0 and trigger an
                // attack. Samples other than the three listed reset both meters.
                switch (sample)
                {
                    case EyeStareSample.StaringClose:
                        stare = Math.Min(thresholds.AttackSeconds, stare + dt);
                        closeStare += dt;
                        break;
                    case EyeStareSample.Staring:
                        stare = Math.Min(thresholds.AttackSeconds, stare + dt);
                        closeStare = Math.Max(0f, closeStare - decay);
                        break;
                    case EyeStareSample.Away:
                        stare = Math.Max(0f, stare - decay);
                        closeStare = Math.Max(0f, closeStare - decay);
                        break;
                    default:
                        stare = 0f;
                        closeStare = 0f;
                        break;
                }

                _stare[i] = stare;
                _closeStare[i] = closeStare;
                // The strict comparison means ties go to the lowest player id.
                if (closeStare >= thresholds.AttackSeconds && closeStare > closestCloseStare)
                {
                    closestAttacker = i;
                    closestCloseStare = closeStare;
                }
            }

            // An attack clears all meters and the warning without emitting WarnEnded.
            if (closestAttacker != NoPlayer)
            {
                ClearMeters();
                Reaction = EyeReaction.None;
                _events.Add(new EyeReactionEvent(EyeReactionEventKind.StareAttack, closestAttacker));
                return;
            }

            // A warning lasts until the warned player's meter decays fully to 0, not merely below
            // WarnSeconds. The same tick can then start a warning for someone else.
            if (WarnedPlayerId != NoPlayer && StareMeter(WarnedPlayerId) <= 0f)
            {
                int endedWarnPlayer = WarnedPlayerId;
                WarnedPlayerId = NoPlayer;
                _events.Add(new EyeReactionEvent(EyeReactionEventKind.WarnEnded, endedWarnPlayer));
            }

            if (WarnedPlayerId == NoPlayer)
            {
                int candidate = NoPlayer;
                float strongest = 0f;
                for (int i = 0; i < _stare.Length; i++)
                {
                    float stare = _stare[i];
                    // Requires a positive meter even when WarnSeconds is 0. The highest meter
                    // wins, with ties going to the lower id.
                    if (stare >= thresholds.WarnSeconds && stare > strongest)
                    {
                        candidate = i;
                        strongest = stare;
                    }
                }

                if (candidate != NoPlayer)
                {
                    WarnedPlayerId = candidate;
                    _events.Add(new EyeReactionEvent(EyeReactionEventKind.WarnStarted, candidate));
                }
            }

            Reaction = WarnedPlayerId == NoPlayer ? EyeReaction.None : EyeReaction.Frustrated;
        }

        /// <summary>
        /// While blinded a hit only retargets the recoil; otherwise it resets
        /// every reaction.
        /// </summary>
        public bool Hit(int attackerId)
        {
            // Returns true when the hit only retargeted the recoil; a negative id keeps the
            // existing target.
            if (Reaction == EyeReaction.Blinded)
            {
                if (attackerId >= 0)
                    RecoilTargetId = attackerId;
                return true;
            }
            // Ends any warning without a WarnEnded event.
            Reset();
            return false;
        }

        /// <summary>
        /// Forget any meter and warning attached to the player's slot.
        /// </summary>
        public void ForgetPlayer(int playerId)
        {
            if (playerId >= 0 && playerId < _stare.Length)
            {
                _stare[playerId] = 0f;
                _closeStare[playerId] = 0f;
            }
            // Clears the warning only if it belongs to this player. A Blinded reaction is left
            // running.
            if (playerId == NoPlayer || WarnedPlayerId != playerId)
                return;

            WarnedPlayerId = NoPlayer;
            if (Reaction == EyeReaction.Frustrated)
                Reaction = EyeReaction.None;
        }

        /// <summary>
        /// Makes the next tick with a beam holder start the blind count from zero.
        /// </summary>
        public void BreakBeam()
        {
            BlindMeter = 0f;
            BeamObserved = false;
        }

        public void Reset()
        {
            ClearMeters();
            Reaction = EyeReaction.None;
            RecoilTargetId = NoPlayer;
            RecoilElapsed = 0f;
        }

        private void ClearMeters()
        {
            Array.Clear(_stare, 0, _stare.Length);
            Array.Clear(_closeStare, 0, _closeStare.Length);
            WarnedPlayerId = NoPlayer;
            BreakBeam();
        }
    }
}
