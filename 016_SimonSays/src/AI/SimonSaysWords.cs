/*
 * Rolls a random Simon Says round from the voice clips the plugin has loaded, turns that round
 * into the ordered clips to speak, and measures how long they take. Roll only picks actions,
 * connectors and the "simon says" prefix whose clips exist, so BuildUtterance, which throws on any
 * null clip, can voice every round Roll returns. SimonTargetSlotLogic holds pure helpers for the
 * targeted player slot: a presentation moves from Waiting to Live when a valid slot arrives, and
 * from Live to Ended when the slot is lost. Once Ended, it never changes again.
 */
#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SimonSays.AI
{
    public static class SimonSaysWords
    {
        /// <summary>
        /// Besides display text, this spelling builds the asset name in error messages, so
        /// TurnAround becomes "turn around" and then "ss_turn_around". Any other enum value falls
        /// back to its enum name.
        /// </summary>
        public static string Spell(ActionType a) => a switch
        {
            ActionType.Jump => "jump",
            ActionType.Crouch => "crouch",
            ActionType.Dance => "dance",
            ActionType.TurnAround => "turn around",
            _ => a.ToString()
        };

        /// <summary>
        /// Candidate lists are filled in this order, and Roll then picks from them by random index.
        /// </summary>
        static readonly ActionType[] AllActions = new[]
        {
            ActionType.Jump, ActionType.Crouch, ActionType.Dance, ActionType.TurnAround,
        };

        /// <summary>
        /// Both chances are compared against UnityEngine.Random.value, so a chance of 0 or less
        /// never triggers. Throws InvalidOperationException when no usable action clip is loaded.
        /// </summary>
        public static SimonRound Roll(float simonChance, float twoActionChance, bool allowTurnAroundInTraps)
        {
            // A Simon round is possible only when the prefix clip exists, so BuildUtterance never
            // asks for a missing "simon says" clip.
            var simonClipLoaded = Plugin.SimonSaysWordClip != null;
            var simon = simonClipLoaded && UnityEngine.Random.value < simonChance;

            var candidates = new List<ActionType>(AllActions.Length);
            for (int i = 0; i < AllActions.Length; i++)
            {
                // A round without "simon says" is a trap, and TurnAround is kept out of traps
                // unless allowTurnAroundInTraps is true.
                if (!simon && !allowTurnAroundInTraps && AllActions[i] == ActionType.TurnAround)
                    continue;
                // Actions with no loaded clip are never offered.
                if (Plugin.ActionClip(AllActions[i]) != null)
                    candidates.Add(AllActions[i]);
            }
            // If filtering left no action but the "simon says" clip is available,
            // fall back to a Simon command with the unfiltered list.
            if (candidates.Count == 0 && !simon && simonClipLoaded)
            {
                // Example: only the TurnAround clip is loaded, the roll gave a trap and traps may
                // not turn around. The filter leaves nothing, so the round becomes a Simon round
                // using TurnAround.
                simon = true;
                for (int i = 0; i < AllActions.Length; i++)
                {
                    if (Plugin.ActionClip(AllActions[i]) != null)
                        candidates.Add(AllActions[i]);
                }
            }
            // This is reached when no action clip is loaded at all, or when only TurnAround is
            // loaded, traps exclude it and there is no Simon clip.
            if (candidates.Count == 0)
                throw new InvalidOperationException("[SimonSays] Cannot roll a round because no eligible action clips are loaded.");

            // Range(int, int) excludes its upper bound, so every candidate index is equally
            // likely.
            var round = new SimonRound
            {
                SimonSaid = simon,
                First = candidates[UnityEngine.Random.Range(0, candidates.Count)]
            };

            // Only connectors whose clip exists are offered, so a two-action round is always
            // speakable.
            var connectors = new List<RoundConnector>(2);
            if (Plugin.AndClip != null) connectors.Add(RoundConnector.And);
            if (Plugin.ThenClip != null) connectors.Add(RoundConnector.Then);

            // A second action needs at least two candidates and one connector. Removing First from
            // the local list guarantees the second action differs from the first.
            if (candidates.Count > 1 && connectors.Count > 0 && UnityEngine.Random.value < twoActionChance)
            {
                candidates.Remove(round.First);
                round.HasSecond = true;
                round.Second = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                round.Connector = connectors[UnityEngine.Random.Range(0, connectors.Count)];
            }

            return round;
        }

        /// <summary>
        /// Clips in the exact order they will be spoken.
        /// </summary>
        public static List<AudioClip> BuildUtterance(SimonRound round)
        {
            // Capacity 4 is the longest utterance: prefix, first action, connector, second action.
            var order = new List<AudioClip>(4);
            if (round.SimonSaid)
                AddRequired(order, Plugin.SimonSaysWordClip, "ss_simon_says");

            // The asset name is used only for the error message if the clip is missing.
            AddRequired(order, Plugin.ActionClip(round.First), "ss_" + Spell(round.First).Replace(" ", "_"));

            if (round.HasSecond)
            {
                // Only Then selects ThenClip; every other connector value speaks AndClip.
                var cClip = round.Connector == RoundConnector.Then ? Plugin.ThenClip : Plugin.AndClip;
                var cName = round.Connector == RoundConnector.Then ? "ss_then" : "ss_and";
                AddRequired(order, cClip, cName);
                AddRequired(order, Plugin.ActionClip(round.Second), "ss_" + Spell(round.Second).Replace(" ", "_"));
            }
            return order;
        }

        /// <summary>
        /// Adds the clip or throws, naming assetName, so a round is never voiced with a word
        /// silently dropped.
        /// </summary>
        static void AddRequired(List<AudioClip> list, AudioClip? clip, string assetName)
        {
            // Fail loudly here: a missing clip is a defect and must be visible.
            if (clip == null)
                throw new InvalidOperationException($"[SimonSays] Cannot build utterance: required clip '{assetName}' is missing.");
            list.Add(clip);
        }

        /// <summary>
        /// Example: clips of 0.6, 0.5 and 0.7 seconds with a 0.1 gap give 1.8 plus two gaps, 2.0
        /// seconds. A null entry adds no length but still counts toward the gaps.
        /// </summary>
        public static float SequenceLength(List<AudioClip> clips, float wordGap)
        {
            if (clips == null || clips.Count == 0) return 0f;
            float total = 0f;
            for (int i = 0; i < clips.Count; i++)
                total += clips[i] != null ? clips[i].length : 0f;
            total += wordGap * Math.Max(0, clips.Count - 1);
            return total;
        }
    }

    internal static class SimonTargetSlotLogic
    {
        /// <summary>
        /// Sentinel for "no valid slot", returned by Resolve for any out-of-range index.
        /// </summary>
        internal const int NoSlot = -1;

        /// <summary>
        /// Waiting comes before any valid slot, Live is while a slot is shown, and Ended is
        /// terminal.
        /// </summary>
        internal enum PresentationPhase
        {
            Waiting,
            Live,
            Ended,
        }

        internal enum Presenter
        {
            None,
            Observer,
            FocusEffect,
        }

        /// <summary>
        /// Only FocusStart keeps a target slot in HostSlotAfter; every other event clears it.
        /// </summary>
        internal enum HostEvent
        {
            FocusStart,
            FocusEnd,
            TargetLost,
            Abort,
            SimonDeath,
            Vanish,
            /// <summary>The target's client never reported a round.</summary>
            NoResponse,
        }

        /// <summary>
        /// Immutable value compared by Phase and Slot, so equal states can be detected and skipped.
        /// </summary>
        internal readonly struct Presentation : IEquatable<Presentation>
        {
            internal Presentation(PresentationPhase phase, int slot)
            {
                Phase = phase;
                Slot = slot;
            }

            internal bool Presents => Phase == PresentationPhase.Live;

            public bool Equals(Presentation other)
                => Phase == other.Phase && Slot == other.Slot;

            public override bool Equals(object? obj)
                => obj is Presentation other && Equals(other);

            /// <summary>
            /// Phase is multiplied by a prime before the XOR so that, for example, Waiting with
            /// slot 1 and Live with slot 0 hash differently.
            /// </summary>
            public override int GetHashCode()
                => ((int)Phase * 397) ^ Slot;

            internal readonly PresentationPhase Phase;
            internal readonly int Slot;
        }

        internal static readonly Presentation Initial
            = new Presentation(PresentationPhase.Waiting, NoSlot);

        internal static readonly Presentation Ended
            = new Presentation(PresentationPhase.Ended, NoSlot);

        /// <summary>
        /// Example: with 4 players, slots 0 to 3 pass through, while 4 or -1 return NoSlot.
        /// </summary>
        internal static int Resolve(int slot, int playerCount)
        {
            return slot >= 0 && slot < playerCount
                ? slot
                : NoSlot;
        }

        internal static int HostSlotAfter(HostEvent hostEvent, int targetSlot, int playerCount)
        {
            return hostEvent == HostEvent.FocusStart
                ? Resolve(targetSlot, playerCount)
                : NoSlot;
        }

        /// <summary>
        /// Traced with 4 players: Waiting with slot 2 becomes Live(2); Live(2) with slot 3 becomes
        /// Live(3); Live(2) with slot 7 becomes Ended; Waiting with slot 7 stays Waiting.
        /// </summary>
        internal static Presentation OnSlot(Presentation current, int slot, int playerCount)
        {
            if (current.Phase == PresentationPhase.Ended)
                return current;

            var resolved = Resolve(slot, playerCount);
            if (resolved != NoSlot)
                return new Presentation(PresentationPhase.Live, resolved);
            if (current.Phase == PresentationPhase.Live)
                return Ended;

            return current;
        }

        /// <summary>
        /// The player whose slot is the target gets FocusEffect, everyone else gets Observer, and
        /// nothing is shown unless the phase is Live.
        /// </summary>
        internal static Presenter ChoosePresenter(Presentation presentation, int localSlot)
        {
            if (!presentation.Presents)
                return Presenter.None;
            return presentation.Slot == localSlot
                ? Presenter.FocusEffect
                : Presenter.Observer;
        }

        /// <summary>
        /// False whenever there is no target slot, even if both client ids happen to match.
        /// </summary>
        internal static bool SenderOwnsTarget(
            int targetSlot,
            ulong senderClientId,
            ulong targetSlotOwnerClientId)
        {
            return targetSlot != NoSlot && senderClientId == targetSlotOwnerClientId;
        }
    }
}
