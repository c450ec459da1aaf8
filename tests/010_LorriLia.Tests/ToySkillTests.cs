/*
 * Checks each toy kind's special skill against a player by spawning the kind, optionally giving
 * the player a lit or unlit flashlight, adding a box for some kinds, and waiting up to 30 s for
 * that kind's sign. The sign differs per kind: a played sound, a log line, a SkillState value, or
 * an attachment becoming active. A second test checks the hit box of a thrown MiniPulp.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LorriLia.Tests
{
    [Collection("toys")]
    public class ToySkillTests
    {
        private readonly ToySession _s;
        public ToySkillTests(ToySession s) { _s = s; }

        /// <summary>
        /// The bool says whether the player's flashlight starts switched on.
        /// </summary>
        [Theory]
        [InlineData("Mono", true)]
        [InlineData("Plushnee", false)]
        [InlineData("Bear", true)]
        [InlineData("Mike", true)]
        [InlineData("Mosci", true)]
        [InlineData("MouseMask", false)]
        [InlineData("Lionmion", false)]
        [InlineData("Spiderplush", true)]
        [InlineData("Mannequin", false)]
        [InlineData("Pulp", true)]
        public void EachKindUsesItsSkillOnAWalkingPlayer(string kind, bool lit)
        {
            // The lion sleeps only with nobody near.
            ToyZombieAI toy = _s.Start(kind, players: kind == "Lionmion" ? 0 : 1);
            // Lionmion gets no light at all, so light is null; only the Mannequin check reads it.
            FlashlightItem light = kind == "Lionmion" ? null : ToySession.GiveLight(_s.Player, lit);
            // Spiderplush gets a wide 80 by 80 m slab at y -197.
            if (kind == "Spiderplush") Box(new Vector3(0f, -197f, 0f), new Vector3(80f, 0.5f, 80f));
            // A shelf at the toy's eye height hides every far spot from it.
            if (kind == "Lionmion") Box(new Vector3(0f, -198.45f, 0f), new Vector3(120f, 0.3f, 120f));
            Func<bool> used = kind switch
            {
                "Mono" => () => ToySession.Played(toy, "wav_mono_scream"),
                "Plushnee" => () => _s.Log.Contains("Plushnee: target no player -> Player0 (client 0): noticed (Forced)"),
                "Bear" => () => _s.Log.Contains("Bear: target Player0 (client 0) -> no player: teleported away"),
                "Mike" => () => toy.SkillState == (byte)MikeState.Lunge,
                "Mosci" => () => toy.SkillState == (byte)MosciState.Dash,
                "MouseMask" => () => toy.Visual.Attachment("03__1").gameObject.activeSelf,
                "Lionmion" => () => toy.SkillState == 1 && toy.Visual.Attachment("02__1").gameObject.activeSelf,
                "Spiderplush" => () => toy.SkillState == SpiderplushSkill.Dashing,
                "Mannequin" => () => light.isBeingUsed && toy.SkillState == 1 && toy.IsVisible,
                _ => () => _s.Log.Contains("Pulp: hit landed (bite) on Player0 (client 0): 5 damage"),
            };
            // The sign must be false right after spawning, so a state that is already true cannot
            // pass the test.
            Assert.False(used());
            Assert.True(_s.RunUntil(used, 30f));
        }

        [Fact]
        public void AMiniPulpThrownAtAnAngleGetsAHalfMetreHitBox()
        {
            ToyZombieAI toy = _s.Start("Pulp", players: 0);
            // The MiniPulp is created with a 45 degree yaw, and its box must still measure 0.5 m
            // on x and z.
            MiniPulp mini = MiniPulp.Create((PulpSkill)toy.Skill, toy, 0, toy.transform.position,
                Quaternion.Euler(0f, 45f, 0f));
            Vector3 size = mini.GetComponent<BoxCollider>().size;
            Assert.Equal(0.5f, size.x, 3);
            Assert.Equal(0.5f, size.z, 3);
        }

        /// <summary>
        /// Builds a collider-only box at scale 1, so size is in metres.
        /// </summary>
        private static void Box(Vector3 center, Vector3 size)
        {
            BoxCollider box = new GameObject("Box").AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }
    }
}
