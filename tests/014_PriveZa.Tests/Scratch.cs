using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using PriveZa.AI;

namespace PriveZa.Tests
{
    [Collection("passenger")]
    public class Scratch
    {
        private readonly PassengerSession _s;
        public Scratch(PassengerSession s) { _s = s; }

        [Fact]
        public void Explore()
        {
            Plugin.ModConfig.WallPhasingEnabled.Value = false;
            _s.Session.StartRound("Experimentation", players: 2);
            var ghost = (PoltergeistAI)_s.Session.Enemies.Single();
            var f = typeof(PoltergeistAI).GetField("_flightAppliedAltitude", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var t = typeof(PoltergeistAI).GetField("_transit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            for (int i = 0; i < 120; i++)
            {
                _s.Session.Run(0.5f);
                object nv = t.GetValue(ghost); object tv = nv.GetType().GetProperty("Value").GetValue(nv); object mode = tv.GetType().GetField("Mode").GetValue(tv);
                if (i == 60) { Plugin.ModConfig.DebugLogs.Value = true; ghost.HitEnemy(1, _s.Session.Players[0], true); File.WriteAllLines("/tmp/scratch014-log.txt", _s.Log.Lines.Where(l => l.Contains("urt"))); Plugin.ModConfig.DebugLogs.Value = false; }
                File.AppendAllText("/tmp/scratch014.txt", $"{i*0.5f} state={ghost.currentBehaviourStateIndex} alt={f.GetValue(ghost)} eye={ghost.eye.localPosition.y} mode={mode}\n");
            }
            Plugin.ModConfig.WallPhasingEnabled.Value = true;
        }
    }
}
