using System.Linq;
using EyeMonster.AI;
using GameNetcodeStuff;
using Parts.Tests;
using UnityEngine;
using Xunit;

namespace EyeMonster.Tests
{
    public sealed class EyeSession : PartSession
    {
        public EyeSession() : base(typeof(Plugin)) { }

        /// <summary>A round with one player inside who stands still, placed ahead of the eye.</summary>
        public (EyeMonsterAI Eye, PlayerControllerB Player) Round(float metresAhead)
        {
            Session.PlayersWalk = false;
            Session.StartRound("Experimentation", "facility", 1);
            var eye = (EyeMonsterAI)Assert.Single(Session.Enemies);
            PlayerControllerB player = Session.Players[0];
            Session.Run(0.1f);
            player.transform.position = eye.transform.position + eye.transform.forward * metresAhead;
            return (eye, player);
        }

        /// <summary>Gives the blank prefab the rig its art has: a head with the eye bone and two lids, skinned.</summary>
        public static void GiveRig()
        {
            Transform root = Plugin.EyeMonsterEnemy.enemyPrefab.transform;
            if (root.Find("Head") != null) return;
            Transform Child(Transform parent, string name, Vector3 at)
            {
                Transform t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = at;
                return t;
            }
            Transform head = Child(root, "Head", new Vector3(0f, 1.45f, 0.3f));
            Transform bone = Child(head, "eye", new Vector3(0f, 0f, 0.15f));
            Child(head, "lid_up", Vector3.zero);
            Child(head, "lid_down", Vector3.zero);
            var skin = root.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.bones = new[] { head, bone };
            skin.sharedMesh = new Mesh { bindposes = new[] { head.localToWorldMatrix.inverse, bone.localToWorldMatrix.inverse } };
        }

        /// <summary>The player turns to look straight at the eye, as a user would.</summary>
        public static void Stare(PlayerControllerB player, EyeMonsterAI eye)
        {
            Vector3 flat = eye.transform.position - player.transform.position;
            flat.y = 0f;
            player.transform.rotation = Quaternion.LookRotation(flat);
            Transform cam = player.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(eye.eye.position - cam.position);
        }

        /// <summary>The player turns its back on the eye.</summary>
        public static void LookAway(PlayerControllerB player, EyeMonsterAI eye)
        {
            Vector3 flat = player.transform.position - eye.transform.position;
            flat.y = 0f;
            player.transform.rotation = Quaternion.LookRotation(flat);
            player.gameplayCamera.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Plays the bite clip's damage frame, as the engine's animator does once the attack trigger is set.</summary>
        public static void PlayAttackClip(EyeMonsterAI eye)
        {
            if (eye.creatureAnimator.IsTriggerSet("doAttack"))
            {
                eye.creatureAnimator.ResetTrigger("doAttack");
                eye.creatureAnimator.SendMessage("Anim_AttackDamage");
            }
        }
    }

    [CollectionDefinition("eye")]
    public sealed class EyeCollection : ICollectionFixture<EyeSession> { }
}
