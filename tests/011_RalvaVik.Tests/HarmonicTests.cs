/*
 * Loads the Harmonic plugin through a PartSession fixture, starts rounds and checks its behaviour.
 * Registration and spawn weights are checked, along with audio ranges and the roaming playlist.
 * The tests also cover the breathing light and bone scale, the alarm that draws indoor enemies and
 * other Harmonics, and death after enough hits. Config tests feed old-format files to
 * HarmonicConfig and read back the migrated values. Rule tests call the static modulation, breath
 * and gather helpers directly with worked numbers. The run and config classes share one
 * HarmonicSession through the "harmonic" collection, so config changes are set back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Dawn;
using GameNetcodeStuff;
using Parts.Tests;
using RalvaVik.AI;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace RalvaVik.Tests
{
    public sealed class HarmonicSession : PartSession
    {
        /// <summary>
        /// The base session is given the plugin type, which tells it which plugin to load.
        /// </summary>
        public HarmonicSession() : base(typeof(Plugin)) { }
    }

    /// <summary>
    /// xUnit creates one HarmonicSession for every class marked with this collection and runs those
    /// classes one after another.
    /// </summary>
    [CollectionDefinition("harmonic")]
    public sealed class HarmonicCollection : ICollectionFixture<HarmonicSession> { }

    /// <summary>An indoor enemy that records the noises it hears.</summary>
    public sealed class Listener : EnemyAI
    {
        /// <summary>
        /// Stays null until a noise arrives; afterwards it holds only the latest noise position and
        /// ignores loudness.
        /// </summary>
        public Vector3? Heard;
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) => Heard = noisePosition;
    }

    [Collection("harmonic")]
    public class HarmonicRunTests
    {
        private readonly HarmonicSession _s;
        public HarmonicRunTests(HarmonicSession s) { _s = s; }

        /// <summary>
        /// Starts a round on Experimentation with no players and requires exactly one spawned
        /// enemy, which must be a HarmonicAI.
        /// </summary>
        private HarmonicAI Start()
        {
            _s.Session.StartRound("Experimentation", players: 0);
            return Assert.IsType<HarmonicAI>(Assert.Single(_s.Session.Enemies));
        }

        [Fact]
        public void LoadsRegistersInsideWithAudioRanges()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.harmonic"));
            Assert.True(_s.Log.Contains("Registered as 'Harmonic'"));
            HarmonicAI ai = Start();
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "harmonic");
            // Rarity is 4 on Experimentation and 7 on Titan's mineshaft, and the outside list is
            // empty, so the Harmonic spawns indoors only.
            Assert.Equal(4, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Harmonic").rarity);
            Assert.Empty(_s.Session.Level.OutsideEnemies);
            Assert.True(_s.Log.Contains("Audio loaded. idle=2, alarm=True, pop=True, hits=3."));
            // Music must reach between 8 and 65 m, and effects between 8 and 42 m.
            Assert.InRange(ai.musicSource.maxDistance, 8f, 65f);
            Assert.InRange(ai.sfxSource.maxDistance, 8f, 42f);
            _s.Session.StartRound("Titan", "mineshaft", 0);
            Assert.Equal(7, _s.Session.Level.Enemies.Single(e => e.enemyType.enemyName == "Harmonic").rarity);
        }

        [Fact]
        public void PlaysItsPlaylistWhileRoamingAndBreathesOnItsOwn()
        {
            // An alarm chance of 0 keeps the Harmonic roaming for the whole test; the value is set
            // back to 0.08 at the end.
            Plugin.ModConfig.AlarmChance.Value = 0f;
            HarmonicAI ai = Start();
            // Authored horn and pipe bones, there before the Harmonic collects them.
            Transform horn = new GameObject("HornLeft").transform, pipe = new GameObject("Pipe0").transform, bone = new GameObject("Segment").transform;
            horn.SetParent(ai.transform, false);
            pipe.SetParent(ai.transform, false);
            bone.SetParent(pipe, false);
            // The authored scales of 2 and 3 make the breathing visible as a change relative to
            // the bone's own size.
            horn.localScale = Vector3.one * 2f;
            bone.localScale = Vector3.one * 3f;
            Vector3 start = ai.transform.position;
            Assert.True(_s.RunUntil(() => ai.musicSource.isPlaying, 1f));
            string first = ai.musicSource.clip.name;
            Assert.True(_s.RunUntil(() => ai.musicSource.clip.name != first, 3f));
            Assert.Equal((int)HarmonicBehaviourState.Roaming, ai.currentBehaviourStateIndex);
            Assert.True(Vector3.Distance(start, ai.transform.position) > 1f);
            // Samples light intensity and horn scale over 100 steps of 0.05 s, which is 5
            // simulated seconds.
            float low = float.MaxValue, high = 0f, hornLow = float.MaxValue, hornHigh = 0f;
            for (int i = 0; i < 100; i++)
            {
                _s.Session.Run(0.05f);
                low = Mathf.Min(low, ai.spillLight.intensity);
                high = Mathf.Max(high, ai.spillLight.intensity);
                hornLow = Mathf.Min(hornLow, horn.localScale.x);
                hornHigh = Mathf.Max(hornHigh, horn.localScale.x);
                // The pipe segment only breathes along z, staying between its authored 3 and 3.4.
                Assert.InRange(bone.localScale.z, 3f, 3.4f);
            }
            Assert.True(high - low > 4f);
            Assert.InRange(hornLow, 2f, 2.05f);
            // The horn swings from about 2 to 2.25–2.3, in line with a breath scale factor of up
            // to 1.15 applied to the authored 2.
            Assert.InRange(hornHigh, 2.25f, 2.3f);
            // The glow is on the Harmonic's own material, not on the prefab's that others share.
            Material own = ai.GetComponent<Renderer>().sharedMaterial, shared = Plugin.EnemyType.enemyPrefab.GetComponent<Renderer>().sharedMaterial;
            Assert.NotEqual(shared.GetColor("_EmissiveColor"), own.GetColor("_EmissiveColor"));
            Plugin.ModConfig.AlarmChance.Value = 0.08f;
        }

        [Fact]
        public void AlarmDrawsIndoorEnemiesAndSummonsOtherHarmonics()
        {
            // Forces the alarm and sets effects volume to 0.3; both are reset in finally.
            Plugin.ModConfig.AlarmChance.Value = 1f;
            Plugin.ModConfig.SfxVolume.Value = 0.3f;
            try
            {
                HarmonicAI caller = Start();
                // Listeners are placed 10 m and 45 m along +x; only the nearer one must hear the
                // alarm.
                Listener listener = AddListener(caller, 10f), beyond = AddListener(caller, 45f);
                // A second Harmonic spawns 12 m along -x so the test can watch it answer the
                // summons.
                NetworkObjectReference second = RoundManager.Instance.SpawnEnemyGameObject(caller.transform.position + new Vector3(-12f, 0f, 0f), 0f, 0, Plugin.EnemyType);
                second.TryGet(out NetworkObject secondObject);
                HarmonicAI follower = secondObject.GetComponent<HarmonicAI>();
                follower.alarmClip = null;

                Assert.True(_s.RunUntil(() => caller.currentBehaviourStateIndex == (int)HarmonicBehaviourState.Alarm, 4f));
                // During the alarm, music volume follows the 0.3 effects volume and must stay
                // between 0.234 (0.3 × 0.78) and 0.3; its range becomes SfxMaxDistance.
                Assert.InRange(caller.musicSource.volume, 0.3f * 0.78f, 0.3f);
                Assert.Equal(Plugin.ModConfig.SfxMaxDistance.Value, caller.musicSource.maxDistance);
                Assert.True(_s.RunUntil(() => listener.Heard.HasValue, 2f));
                Assert.Null(beyond.Heard);
                Vector3 summon = listener.Heard.Value;
                // The summoning noise is sent from within 2 m of the caller, and the follower must
                // head to within 6 m of it inside 3 s.
                Assert.True(Vector3.Distance(summon, caller.transform.position) < 2f);
                Assert.True(_s.RunUntil(() => Vector3.Distance(follower.agent.destination, summon) < 6f, 3f));
            }
            finally
            {
                Plugin.ModConfig.AlarmChance.Value = 0.08f;
                Plugin.ModConfig.SfxVolume.Value = 1f;
            }
        }

        /// <summary>
        /// Puts a Listener the given distance along +x from the caller and adds it to
        /// RoundManager.SpawnedEnemies, so code that walks the spawned enemy list finds it.
        /// </summary>
        private static Listener AddListener(HarmonicAI caller, float distance)
        {
            GameObject other = new GameObject("Listener");
            other.transform.position = caller.transform.position + new Vector3(distance, 0f, 0f);
            Listener listener = other.AddComponent<Listener>();
            RoundManager.Instance.SpawnedEnemies.Add(listener);
            return listener;
        }

        [Fact]
        public void HitsHurtItUntilItPops()
        {
            HarmonicAI ai = Start();
            _s.Session.Run(0.2f);
            // Hits of 1 damage each, as many as the configured Health, must kill it exactly.
            for (int i = 0; i < Plugin.ModConfig.Health.Value; i++)
            {
                ai.HitEnemy(1, _s.Session.Players.FirstOrDefault(), true);
            }
            Assert.True(ai.isEnemyDead);
            Assert.Equal((int)HarmonicBehaviourState.Dead, ai.currentBehaviourStateIndex);
            Assert.False(ai.musicSource.isPlaying);
            // At least one one-shot per hit plus the death sound, and the last one must be
            // "death".
            Assert.True(ai.sfxSource.oneShotCount >= Plugin.ModConfig.Health.Value + 1);
            Assert.Equal("death", ai.sfxSource.lastOneShot.name);
            Assert.False(ai.agent.enabled);
        }
    }

    [Collection("harmonic")]
    public class HarmonicConfigTests
    {
        private readonly HarmonicSession _s;
        public HarmonicConfigTests(HarmonicSession s) { _s = s; }

        [Fact]
        public void MigratesPreReleaseKeysAndNumberedSections()
        {
            string legacy = Path.Combine(_s.ConfigDir, "legacy.cfg");
            // The legacy file uses old sections and keys. SpawnWeight 36 must turn into a
            // multiplier of 2, IdleMusicVolume becomes MusicVolume, and Health, AlarmChance and
            // AttractionRadius keep their values.
            File.WriteAllText(legacy, "[Spawning]\nSpawnWeight = 36\n\n[Stats]\nHealth = 7\n\n[Audio]\nAlarmChance = 0.5\nIdleMusicVolume = 0.3\n\n[Alarm]\nAttractionRadius = 40\n");
            var config = new HarmonicConfig(new ConfigFile(legacy, false));
            Assert.Equal(2f, config.SpawnWeightMultiplier.Value);
            Assert.Equal(7, config.Health.Value);
            Assert.Equal(0.5f, config.AlarmChance.Value);
            Assert.Equal(40f, config.AlarmAttractionRadius.Value);
            Assert.Equal(0.3f, config.MusicVolume.Value);

            string numbered = Path.Combine(_s.ConfigDir, "numbered.cfg");
            // A numbered section such as "[10 - Spawning]" is still read, and the file is
            // rewritten with a plain "[Spawning]" header.
            File.WriteAllText(numbered, "[10 - Spawning]\nSpawnWeightMultiplier = 3\n");
            Assert.Equal(3f, new HarmonicConfig(new ConfigFile(numbered, false)).SpawnWeightMultiplier.Value);
            Assert.Contains("[Spawning]", File.ReadAllText(numbered));
        }
    }

    /// <summary>
    /// These tests call static helpers only and need no session, so the class belongs to no
    /// collection.
    /// </summary>
    public class HarmonicRulesTests
    {
        [Fact]
        public void BreathCyclesShortenWithWarningAndAlarm()
        {
            // The cycle is 4.2 s at rest and 2.0 s when the first argument reaches 1; with the
            // flag set it is 1.05 s, a quarter of 4.2.
            Assert.Equal(4.2f, HarmonicModulation.CycleSeconds(0f, false), 3);
            Assert.Equal(2.0f, HarmonicModulation.CycleSeconds(1f, false), 3);
            Assert.Equal(1.05f, HarmonicModulation.CycleSeconds(0f, true), 3);
            // 0.9 + 0.5 / 2.5 = 1.1 wraps to 0.1. A NaN step leaves the phase at 0.3.
            Assert.Equal(0.1f, HarmonicModulation.AdvancePhase(0.9f, 0.5f, 2.5f), 3);
            Assert.Equal(0.3f, HarmonicModulation.AdvancePhase(0.3f, float.NaN, 2f), 3);
            Assert.Equal(1f, HarmonicBreath.ScaleFactor(0f), 3);
            Assert.Equal(1.15f, HarmonicBreath.ScaleFactor(0.5f), 3);
            // At rest the music multiplier is 0.64, and the spill light ranges from 2 lumens at
            // 0,0 to 34 at 1,1.
            Assert.Equal(0.64f, HarmonicModulation.MusicVolumeMultiplier(0f, 0f, false), 3);
            Assert.Equal(2f, HarmonicModulation.SpillLightLumens(0f, 0f), 3);
            Assert.Equal(34f, HarmonicModulation.SpillLightLumens(1f, 1f), 3);
        }

        [Fact]
        public void GatherArrivesOnTheGroundPlaneAndReissuesEveryEightSeconds()
        {
            // The Vector2 direction maps to x and z: 0.5 × 4 adds 2 to x, and the centre's y of 5
            // is kept, giving (3, 5, 1).
            Vector3 point = HarmonicGather.CandidatePoint(new Vector3(1f, 5f, 1f), new Vector2(0.5f, 0f), 4f);
            Assert.Equal(new Vector3(3f, 5f, 1f), point);
            // Arrival ignores height: a position 25 m below the point and 1.5 m off in z still
            // counts. The last two arguments decide the reissue, which happens at 8 s and not at
            // 7.9 s.
            Assert.Equal(GatherReissue.Arrived, HarmonicGather.Evaluate(new Vector3(3f, -20f, 2.5f), point, 0f, 100f));
            Assert.Equal(GatherReissue.None, HarmonicGather.Evaluate(new Vector3(10f, 5f, 1f), point, 0f, 7.9f));
            Assert.Equal(GatherReissue.Interval, HarmonicGather.Evaluate(new Vector3(10f, 5f, 1f), point, 0f, 8f));
            // The point differs from the centre only by 5 m in y, which is beyond the radius of 4,
            // and the test expects false: here height does count.
            Assert.False(HarmonicGather.IsInsideArea(point, new Vector3(3f, 10f, 1f), 4f));
        }
    }
}
