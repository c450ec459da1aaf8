/*
 * Shared fixture for the doll tests. It loads the plugin through PartSession, starts a facility
 * round with exactly one doll, and places players relative to that doll. The log helpers take a
 * mark, which is the log length before an action, and then search or wait only among the lines
 * written after it, so output from earlier rounds cannot satisfy a check. InstallLooseAudio writes
 * silent WAV files into the config folder's plugin tree once per session and hands that root to
 * HushdollLooseAudio.Load. Rig adds a bone chain under a doll's body. HushdollCollection lets
 * every test in the "hushdoll" collection share one instance.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace SyroLix.Tests
{
    public sealed class HushdollSession : PartSession
    {
        public HushdollSession() : base(typeof(Plugin)) { }

        /// <summary>A round inside with standing players; the doll spawns 14 m ahead of the first, facing it.</summary>
        public (CreepyDollAI Doll, PlayerControllerB Player) Round(float metresAhead = 12f, bool watching = true, int players = 1)
        {
            // Walking is switched off before the round starts, so the placement below is not
            // undone by players moving.
            Session.PlayersWalk = false;
            Session.StartRound("Experimentation", "facility", players);
            // Assert.Single fails unless the round spawned exactly one enemy, and the cast fails
            // unless that enemy is a CreepyDollAI.
            var doll = (CreepyDollAI)Assert.Single(Session.Enemies);
            // With players = 0 there is no one to place, and the returned player is null.
            PlayerControllerB player = players > 0 ? Session.Players[0] : null;
            if (player != null)
            {
                // Puts the player metresAhead along the doll's forward axis, for example 12 m in
                // front of it with the default.
                player.transform.position = doll.transform.position + doll.transform.forward * metresAhead;
                // watching = true turns the player toward the doll; false passes away = true, so
                // the player turns its back on it.
                Face(player, doll.transform.position, !watching);
            }
            return (doll, player);
        }

        /// <summary>The player turns to look at a point, or turns its back on it.</summary>
        public static void Face(PlayerControllerB player, Vector3 point, bool away = false)
        {
            // Height is dropped so the player only turns about the up axis and never tilts toward
            // a point above or below.
            Vector3 flat = point - player.transform.position;
            flat.y = 0f;
            player.transform.rotation = Quaternion.LookRotation(away ? -flat : flat);
        }

        /// <summary>
        /// Take Mark before an action and pass it to Logged, WaitFor or Transitions. Transitions
        /// keeps, from each line containing "[encounter] ", the text after that 12-character tag up
        /// to the first colon.
        /// </summary>
        public int Mark => Log.Lines.Length;
        public bool Logged(int mark, string text) => Log.Lines.Skip(mark).Any(l => l.Contains(text));
        /// <summary>
        /// Runs the session until a matching line appears after the mark, or until the seconds run
        /// out, and returns RunUntil's result.
        /// </summary>
        public bool WaitFor(int mark, string text, float seconds) => RunUntil(() => Logged(mark, text), seconds);

        /// <summary>The encounter transitions logged since the mark, as "From -> To".</summary>
        public string[] Transitions(int mark) => Log.Lines.Skip(mark).Where(l => l.Contains("[encounter] "))
            .Select(l => l.Substring(l.IndexOf("[encounter] ") + 12).Split(':')[0]).ToArray();

        /// <summary>
        /// Set on the first install, so later calls on the shared fixture neither rewrite the files
        /// nor reload them.
        /// </summary>
        private bool _audio;

        /// <summary>Installs a blank copy of every loose sound the doll looks for, as a user's plugin folder holds them.</summary>
        public void InstallLooseAudio()
        {
            if (_audio) return;
            _audio = true;
            // The files go under plugin/assets/Hushdoll in ConfigDir, while Load is handed only
            // the plugin root.
            string root = Path.Combine(ConfigDir, "plugin"), dir = Path.Combine(root, "assets", "Hushdoll");
            // Six base sounds, plus ten cues prefixed with "cues/". Names containing a slash land
            // in subfolders, which CreateDirectory makes for each file.
            var files = new[] { "hushdoll_stalk_hum", "hushdoll_rush_ratchet", "hushdoll_lope_clatter", "songs/hushdoll_siren_1", "steps/hushdoll_step_01", "steps/hushdoll_hand_01" }
                .Concat(new[] { "drop_impact", "rise_creak", "stun_hit", "notice_stinger", "claw_whoosh", "claw_impact", "hush_contact", "catch_contact", "servo_whine_loop", "tic_spark" }.Select(c => "cues/" + c));
            foreach (string f in files)
            {
                string path = Path.Combine(dir, f + ".wav");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A 44-byte WAV header followed by 88200 zero bytes. At 44100 Hz, one channel and
                // 16 bits, that is 44100 × 2 bytes, one second of silence.
                var wav = new byte[44 + 88200];
                "RIFF"u8.ToArray().CopyTo(wav, 0);
                // Offset 22 holds the channel count, 24 the sample rate and 34 the bits per
                // sample. All other header bytes stay zero apart from the "RIFF" tag.
                System.BitConverter.GetBytes((short)1).CopyTo(wav, 22);
                System.BitConverter.GetBytes(44100).CopyTo(wav, 24);
                System.BitConverter.GetBytes((short)16).CopyTo(wav, 34);
                File.WriteAllBytes(path, wav);
            }
            // Called only after every file has been written, so Load sees the whole set.
            HushdollLooseAudio.Load(root);
        }

        /// <summary>Gives the blank body the spine, neck and head bones its art has.</summary>
        public static Transform Rig(CreepyDollAI doll)
        {
            Transform at = doll.transform;
            // Each bone is parented to the previous one with an unrotated local offset, so heights
            // add up in the doll's local space. Spine sits at 1.6, Chest at 2.4, Neck at 3.2 and
            // Head at 3.5.
            foreach ((string name, float y) in new[] { ("Spine", 1.6f), ("Chest", 0.8f), ("Neck", 0.8f), ("Head", 0.3f) })
            {
                Transform bone = new GameObject(name).transform;
                bone.SetParent(at, false);
                bone.localPosition = new Vector3(0f, y, 0f);
                at = bone;
            }
            // Returns the last link, the Head bone.
            return at;
        }
    }

    /// <summary>
    /// Tests marked [Collection("hushdoll")] receive this one shared HushdollSession instead of a
    /// fresh session per test class.
    /// </summary>
    [CollectionDefinition("hushdoll")]
    public sealed class HushdollCollection : ICollectionFixture<HushdollSession> { }
}
