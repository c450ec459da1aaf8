using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace SelroDor.Tests
{
    [Collection("crestfowl")]
    public class Scratch
    {
        private readonly CrestfowlSession _s; private readonly ITestOutputHelper _o;
        public Scratch(CrestfowlSession s, ITestOutputHelper o) { _s = s; _o = o; }
        [Fact]
        public void Debug()
        {
            var (bird, player) = _s.Round(1, -2.6f);
            Assert.True(_s.RunUntil(() => bird.State == CrestfowlState.Ridden, 0.1f, KeyCode.E));
            for (int i = 0; i < 20; i++)
            {
                Input.Press(KeyCode.W);
                _s.Session.Run(0.02f);
                _o.WriteLine($"{i} st={bird.State} pos={bird.transform.position} spd={bird.PresentedSpeed} rider={bird.rideLock.Rider} local={bird.rideLock.IsLocalRider} move={IngamePlayerSettings.Instance.playerInput.actions.FindAction("Move").ReadValue<Vector2>()}");
            }
            _o.WriteLine(string.Join("\n", _s.Lines.TakeLast(10)));
        }
    }
}
