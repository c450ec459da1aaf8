/*
 * Describes one spoken Simon Says command and how it is rolled, packed, spelled and voiced. Roll
 * chooses actions and connectors only from those whose narration clips are loaded. BuildUtterance
 * turns a round into the ordered clips to play, and SequenceLength reports how long those clips
 * last with gaps between words. Pack and Unpack fit a round into a small integer and recover it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SimonSays.AI
{
    public struct SimonRound
    {
        public bool SimonSaid;
        public ActionType First;

        public ActionType Second;
        public bool HasSecond;
        public RoundConnector Connector;

        /// <summary>
        /// Order matters only for a two-action round joined by Then.
        /// </summary>
        public bool Ordered => HasSecond && Connector == RoundConnector.Then;

        public bool Names(ActionType action) => First == action || (HasSecond && Second == action);

        /// <summary>
        /// Bit 0 holds SimonSaid, bit 1 HasSecond and bit 2 Then, with First in bits 3–4 and Second
        /// in bits 5–6. Each action is masked to two bits, so only action values 0 to 3 survive a
        /// round trip. For example, a simon-says, two-action Then round starts from 1 | 2 | 4 = 7
        /// before the actions are added.
        /// </summary>
        public int Pack()
        {
            int detectorMask = 0;
            if (SimonSaid) detectorMask |= 1;
            if (HasSecond) detectorMask |= 1 << 1;
            if (Connector == RoundConnector.Then) detectorMask |= 1 << 2;
            detectorMask |= ((int)First & 3) << 3;
            detectorMask |= ((int)Second & 3) << 5;
            return detectorMask;
        }

        /// <summary>
        /// When HasSecond is clear, Second still decodes from bits 5–6, and a clear bit 2 decodes
        /// as And.
        /// </summary>
        public static SimonRound Unpack(int value) => new SimonRound
        {
            SimonSaid = (value & 1) != 0,
            HasSecond = (value & (1 << 1)) != 0,
            Connector = (value & (1 << 2)) != 0 ? RoundConnector.Then : RoundConnector.And,
            First = (ActionType)((value >> 3) & 3),
            Second = (ActionType)((value >> 5) & 3)
        };

        public override string ToString()
        {
            var text = new StringBuilder();
            if (SimonSaid) text.Append("simon says ");
            text.Append(SimonSaysWords.Spell(First));
            if (HasSecond)
            {
                text.Append(Connector == RoundConnector.Then ? " then " : " and ");
                text.Append(SimonSaysWords.Spell(Second));
            }
            return text.ToString();
        }
    }

    public static class SimonSaysWords
    {
        public static string Spell(ActionType a)
        {
            switch (a)
            {
                case ActionType.Jump:       return "jump";
                case ActionType.Crouch:     return "crouch";
                case ActionType.Dance:      return "dance";
                case ActionType.TurnAround: return "turn around";
                // Any other value falls back to the enum's name.
                default:                    return a.ToString();
            }
        }

        private static readonly ActionType[] AllActions =
        {
            ActionType.Jump, ActionType.Crouch, ActionType.Dance, ActionType.TurnAround
        };

        /// <summary>
        /// A plain round excludes TurnAround unless allowTurnAroundInTraps is set, and every action
        /// without a loaded clip is dropped. The method throws if no candidate remains.
        /// </summary>
        public static SimonRound Roll(float simonChance, float twoActionChance, bool allowTurnAroundInTraps)
        {
            bool simonOn = Plugin.SimonSaysWordClip != (UnityEngine.Object)null;

            bool simon = simonOn && UnityEngine.Random.value < simonChance;

            var firsts = new List<ActionType>(AllActions.Length);
            for (int i = 0; i < AllActions.Length; i++)
            {
                if (!simon && !allowTurnAroundInTraps && AllActions[i] == ActionType.TurnAround) continue;
                if ((UnityEngine.Object)Plugin.ActionClip(AllActions[i]) == (UnityEngine.Object)null) continue;
                firsts.Add(AllActions[i]);
            }
            if (firsts.Count == 0 && !simon && simonOn)
            {
                // Every action narration is missing but "simon says" is loaded:
                // degrade to a simon-says-only round rather than throwing.
                simon = true;
                for (int i = 0; i < AllActions.Length; i++)
                    if ((UnityEngine.Object)Plugin.ActionClip(AllActions[i]) != (UnityEngine.Object)null)
                        firsts.Add(AllActions[i]);
            }
            if (firsts.Count == 0)
                throw new InvalidOperationException("[SimonSays] Cannot roll a round because no eligible action clips are loaded.");

            var r = new SimonRound
            {
                SimonSaid = simon,
                First = firsts[UnityEngine.Random.Range(0, firsts.Count)]
            };

            var joiners = new List<RoundConnector>(2);
            if ((UnityEngine.Object)Plugin.AndClip != (UnityEngine.Object)null) joiners.Add(RoundConnector.And);
            if ((UnityEngine.Object)Plugin.ThenClip != (UnityEngine.Object)null) joiners.Add(RoundConnector.Then);

            // A second action needs at least two candidates and at least one loaded connector
            // clip; removing First first guarantees the two actions differ.
            if (firsts.Count > 1 && joiners.Count > 0 && UnityEngine.Random.value < twoActionChance)
            {
                firsts.Remove(r.First);
                r.HasSecond = true;
                r.Second = firsts[UnityEngine.Random.Range(0, firsts.Count)];
                r.Connector = joiners[UnityEngine.Random.Range(0, joiners.Count)];
            }
            return r;
        }

        /// <summary>
        /// Clips are ordered as simon says, first action, connector, second action; any missing
        /// clip throws instead of producing a partial command.
        /// </summary>
        public static List<AudioClip> BuildUtterance(SimonRound round)
        {
            var clips = new List<AudioClip>(4);
            if (round.SimonSaid) AddRequired(clips, Plugin.SimonSaysWordClip, "ss_simon_says");
            AddRequired(clips, Plugin.ActionClip(round.First), "ss_" + Spell(round.First).Replace(" ", "_"));
            if (round.HasSecond)
            {
                bool then = round.Connector == RoundConnector.Then;
                var joiner = then ? Plugin.ThenClip : Plugin.AndClip;
                AddRequired(clips, joiner, then ? "ss_then" : "ss_and");
                AddRequired(clips, Plugin.ActionClip(round.Second), "ss_" + Spell(round.Second).Replace(" ", "_"));
            }
            return clips;
        }

        private static void AddRequired(List<AudioClip> list, AudioClip clip, string assetName)
        {
            if ((UnityEngine.Object)clip == (UnityEngine.Object)null)
                throw new InvalidOperationException("[SimonSays] Cannot build utterance: required clip '" + assetName + "' is missing.");
            list.Add(clip);
        }

        /// <summary>
        /// Adds the clip lengths plus one gap between each pair of clips; three 0.5 s clips with a
        /// 0.1 s gap give 1.5 + 0.2 = 1.7 s. A null entry adds no length but still counts toward
        /// the gaps.
        /// </summary>
        public static float SequenceLength(List<AudioClip> clips, float wordGap)
        {
            if (clips == null || clips.Count == 0) return 0f;
            float total = 0f;
            for (int i = 0; i < clips.Count; i++)
                total += (UnityEngine.Object)clips[i] != (UnityEngine.Object)null ? clips[i].length : 0f;
            total += wordGap * Math.Max(0, clips.Count - 1);
            return total;
        }
    }
}
