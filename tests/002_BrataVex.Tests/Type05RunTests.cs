using System.Linq;
using BepInEx.Bootstrap;
using BrataVex;
using Dawn;
using GameNetcodeStuff;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests
{
    [Collection("type05")]
    public class Type05RunTests
    {
        private readonly Type05Session _s;
        public Type05RunTests(Type05Session s) { _s = s; }

        [Fact]
        public void LoadsRegistersAndSpawnsFromABody()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.type05"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:type05");
            Plugin.ModConfig.WakeDelayMinMinutes.Value = 0f;
            Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0f;
            _s.Session.StartRound("Experimentation");
            var ai = (Type05AI)_s.Session.Enemies[0];
            for (int i = 0; i < 40; i++) { _s.Session.Run(1f); System.Console.WriteLine(_s.Session.StateLine() + " phase=" + ai.State.Phase + " sense=" + ai.State.SensePhase); }
            System.IO.File.WriteAllLines("/tmp/t002/run.log", _s.Log.Lines);
        }
    }
}
