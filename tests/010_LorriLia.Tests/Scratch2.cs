using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace LorriLia.Tests
{
    [Collection("toys")]
    public class Scratch2
    {
        private readonly ToySession _s; private readonly ITestOutputHelper _o;
        public Scratch2(ToySession s, ITestOutputHelper o) { _s = s; _o = o; }
        [Theory]
        [InlineData("Mono")] [InlineData("Plushnee")] [InlineData("Toplush")] [InlineData("Bear")] [InlineData("Mike")] [InlineData("Mosci")]
        [InlineData("MouseMask")] [InlineData("Lionmion")] [InlineData("Spiderplush")] [InlineData("Mannequin")] [InlineData("Pulp")]
        public void Explore(string kind)
        {
            var toy = _s.Start(kind);
            var light = ToySession.GiveLight(_s.Player, on: kind == "Bear");
            byte last = 255; int hp = 100; string flags = "";
            for (float t = 0; t < 40; t += 0.1f)
            {
                _s.Session.Run(0.1f);
                if (toy.SkillState != last) { last = toy.SkillState; _o.WriteLine($"{kind} {t:0.0} skill {last} state {toy.State}"); }
                if (_s.Player.health != hp) { hp = _s.Player.health; _o.WriteLine($"{kind} {t:0.0} hp {hp} state {toy.State}"); }
            }
            _o.WriteLine($"{kind} light {light.isBeingUsed}");
            foreach (var l in _s.Log.Lines.Where(l => l.Contains(" " + kind + ":")).Take(12)) _o.WriteLine(l);
            Assert.Fail("x");
        }
    }
}
