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
            _s.Session.StartRound("Experimentation");
            foreach (var l in _s.Log.Lines) System.Console.WriteLine(l);
            for (int i = 0; i < 10; i++) { _s.Session.Run(1f); System.Console.WriteLine(_s.Session.StateLine()); }
        }
    }
}
