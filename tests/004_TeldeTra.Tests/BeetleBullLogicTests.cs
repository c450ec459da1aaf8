/*
 * Unit-tests the Beetle Bull's pure helpers without a running round. It covers moon override
 * parsing, spawn weight scaling, ground tags to step sets, clip picking without repeats, and the
 * jaw's voice envelope and motion curve.
 */
using System.Collections.Generic;
using ObnoTec.Shared;
using TeldeTra.AI;
using UnityEngine;
using Xunit;

namespace TeldeTra.Tests
{
    public class BeetleBullLogicTests
    {
        [Fact]
        public void MoonOverridesMatchByAnyNameClampAndSkipBadTokens()
        {
            var warnings = new List<string>();
            // The override string mixes ";" and "," separators, ":" and "=" pairs, a key with a
            // namespace, a token with no value, a token that is not a number and a token with an
            // extra field.
            var overrides = new MoonWeightOverrides(() => "Experimentation:8; lethal_company:vow=120, Rend, Dine:x, a:b:3", warnings.Add, "Beetle Bull");
            // The key matches in any case against any of the four names, so "Experimentation:8"
            // applies to the namespaced lookup.
            Assert.Equal(8, overrides.Resolve("lethal_company:experimentation", "experimentation", "Experimentation", "Experimentation", 12));
            // The value 120 comes back as 100.
            Assert.Equal(100, overrides.Resolve("LETHAL_COMPANY:VOW", "vow", "Vow", "Vow", 25));
            // A moon with no override returns the default passed in, here 25.
            Assert.Equal(25, overrides.Resolve("lethal_company:assurance", "assurance", "Assurance", "Assurance", 25));
            // The input as a whole produces four warnings.
            Assert.Equal(4, warnings.Count);
        }

        [Fact]
        public void WeightScaleClampsToOneHundredAndKeepsZeroAtZero()
        {
            // A base of 0, or a multiplier of 0, always gives 0.
            Assert.Equal(0, SpawnWeightTable.Scale(0, 1f, 5f));
            Assert.Equal(0, SpawnWeightTable.Scale(12, 1f, 0f));
            // 3 × 0.1 = 0.3, yet the result is 1, so a weight that starts positive does not drop
            // to 0.
            Assert.Equal(1, SpawnWeightTable.Scale(3, 1f, 0.1f));
            // A multiplier of 9 on 15 gives 75, the same as 15 × 5.
            Assert.Equal(75, SpawnWeightTable.Scale(15, 1f, 9f));
            // 25 at the same high multiplier is held at 100.
            Assert.Equal(100, SpawnWeightTable.Scale(25, 1f, 5f));
            // 5 × 0.5 = 2.5 comes out as 2.
            Assert.Equal(2, SpawnWeightTable.Scale(5, 0.5f, 1f));
        }

        [Fact]
        public void GroundTagsPickTheirStepSetAndClipsDoNotRepeat()
        {
            Assert.Equal(BullSurface.Grass, TeldeTra.BeetleBullSounds.SurfaceFromTag("Tree"));
            Assert.Equal(BullSurface.Rock, TeldeTra.BeetleBullSounds.SurfaceFromTag("Untagged"));
            Assert.Equal(BullSurface.Metal, TeldeTra.BeetleBullSounds.SurfaceFromTag("Catwalk"));
            Assert.Equal(BullSurface.Water, TeldeTra.BeetleBullSounds.SurfaceFromTag("Puddle"));
            // A null tag falls back to Dirt.
            Assert.Equal(BullSurface.Dirt, TeldeTra.BeetleBullSounds.SurfaceFromTag(null));
            AudioClip[] clips = { AudioClip.Create("a", 1, 1, 1, false), AudioClip.Create("b", 1, 1, 1, false) };
            AudioClip previous = null;
            for (int i = 0; i < 20; i++)
            {
                // Takes a copy of the previous clip before the call updates previous through ref.
                AudioClip last = previous;
                // With two clips, twenty picks in a row never repeat the clip picked just before.
                Assert.NotSame(last, TeldeTra.BeetleBullSounds.PickRandom(clips, ref previous));
            }
            // An empty clip array yields null.
            Assert.Null(TeldeTra.BeetleBullSounds.PickRandom(new AudioClip[0], ref previous));
        }

        [Fact]
        public void JawFollowsTheVoiceEnvelope()
        {
            // 60 frames a second at 600 Hz: a loud frame, a quiet one (-20 dB) and silence.
            var samples = new float[30];
            // 10 samples per frame at 600 Hz mono: 0.5 for the first frame, 0.05 for the second,
            // and zero for the third.
            for (int i = 0; i < 10; i++) { samples[i] = 0.5f; samples[10 + i] = 0.05f; }
            float[] envelope = JawEnvelope.Build(samples, 1, 600);
            // Levels are relative to the loudest frame, so 0.05 / 0.5 = 0.1.
            Assert.Equal(new[] { 1f, 0.1f, 0f }, envelope);
            Assert.True(JawEnvelope.HasSignal(envelope));
            Assert.False(JawEnvelope.HasSignal(new float[3]));
            Assert.Equal(1f, JawEnvelope.Openness(JawEnvelope.Level(envelope, 0f), 30f));
            // At 1/60 s the second frame is read. A 0.1 level is −20 dB, and over a 30 dB range
            // that gives (30 − 20) / 30 = 1/3.
            Assert.Equal(1f / 3f, JawEnvelope.Openness(JawEnvelope.Level(envelope, 1f / 60f), 30f), 4);
            // A time past the last frame reads 0.
            Assert.Equal(0f, JawEnvelope.Level(envelope, 1f));

            // The call opens no faster than its rise time and closes no faster than its fall time.
            float open = BeetleBullJawCurve.EnvelopeOpenness(0f, envelope, 0f, 0.06f, JawCue.Call);
            // Starting closed at full level, one 0.06 s step opens the jaw only halfway, to 0.5.
            Assert.Equal(0.5f, open, 4);
            // The call angle for half openness is 13 degrees.
            Assert.Equal(13f, BeetleBullJawCurve.EnvelopeAngle(JawCue.Call, open), 3);
            // During silence at 2/60 s, one 0.06 s step lowers the jaw from 0.5 to 0.26.
            Assert.Equal(0.26f, BeetleBullJawCurve.EnvelopeOpenness(open, envelope, 2f / 60f, 0.06f, JawCue.Call), 4);
            // The call angle is 0 both at the start (0 s) and at the end (0.6 s of 0.6 s).
            Assert.Equal(0f, BeetleBullJawCurve.CallAngle(0f, 0.6f));
            Assert.Equal(0f, BeetleBullJawCurve.CallAngle(0.6f, 0.6f));
            Assert.Equal(0.875f, BeetleBullJawCurve.ChatterSeconds(0.9f));
        }
    }
}
