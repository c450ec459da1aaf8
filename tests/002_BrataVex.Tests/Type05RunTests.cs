using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BrataVex.World;
using Dawn;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests
{
    [Collection("type05")]
    public class Type05RunTests
    {
        private readonly Type05Session _s;
        public Type05RunTests(Type05Session s) { _s = s; }

        private Type05AI Round(string moon = "Experimentation", string interior = "facility", float wakeMinutes = 0f, bool director = true, int bodies = 3)
        {
            // Each round starts from the defaults, with its own settings.
            foreach (BepInEx.Configuration.ConfigEntryBase entry in Chainloader.PluginInfos["zenririx.lethalcompany.type05"].Instance.Config.Values)
                entry.BoxedValue = entry.DefaultValue;
            Type05Config config = Plugin.ModConfig;
            config.DirectorEnabled.Value = director;
            _s.Session.PlayersWalk = true;
            config.DormantBodiesMediumRisk.Value = bodies;
            config.Destructible.Value = false;
            config.Enabled.Value = true;
            config.SpawnWeightMultiplier.Value = 1f;
            config.MoonWeightOverrides.Value = string.Empty;
            config.WakeDelayMinMinutes.Value = wakeMinutes;
            config.WakeDelayMaxMinutes.Value = wakeMinutes;
            _s.Session.StartRound(moon, interior);
            return _s.Session.Enemies.OfType<Type05AI>().SingleOrDefault();
        }

        private int Weight() => _s.Session.Level.Enemies.Single(e => e.enemyType == Plugin.Type05EnemyType).rarity;

        private PlayerControllerB Player => _s.Session.Players[0];

        // Player 0 stands far off and shoots at the robot's core from 6 m.
        private void Shoot(Type05AI ai, int force)
        {
            Transform eye = Player.gameplayCamera.transform;
            Player.transform.position = ai.transform.position + ai.transform.forward * 6f;
            eye.rotation = Quaternion.LookRotation(ai.transform.position - eye.position);
            ai.HitEnemy(force, Player, true, 1);
        }

        private Type05AI AwakeAlone(int bodies, bool director = false)
        {
            Type05AI ai = Round(director: director, bodies: bodies);
            _s.Session.PlayersWalk = false;
            Player.transform.position = new Vector3(60f, -200f, 60f);
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Walking, 8f));
            return ai;
        }

        [Fact]
        public void PlateThenReactorShutDownRebootOrDie()
        {
            Type05AI ai = AwakeAlone(1);
            Shoot(ai, 6);
            Assert.Equal(0f, ai.State.PlateHealth);
            Assert.Equal(16f, ai.State.ReactorHealth);
            Shoot(ai, 16);
            Assert.Equal(Type05Phase.Shutdown, ai.State.Phase);
            // With no other body to move to, it reboots after the recovery time, reactor full and bare.
            Assert.False(_s.RunUntil(() => ai.State.Phase != Type05Phase.Shutdown, 7f));
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Waking, 2f));
            Assert.Equal(16f, ai.State.ReactorHealth);
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Walking, 8f));
            // Destructible, a spent reactor is its death.
            Plugin.ModConfig.Destructible.Value = true;
            Shoot(ai, 16);
            Assert.Equal(Type05Phase.Dying, ai.State.Phase);
            Assert.True(_s.RunUntil(() => ai.isEnemyDead, 10f));
        }

        [Fact]
        public void ASpentBodyHandsTheMindToTheNearestSleeper()
        {
            Type05AI ai = AwakeAlone(3);
            int from = ai.State.BodyIndex;
            // Fresh from a kill, the body is bloodied and drips; the sleepers bear an older coat.
            string Drip() => _s.Log.Lines.LastOrDefault(l => l.Contains($"blood-drip robot={ai.NetworkObjectId} ")) ?? "";
            HarmonyLib.AccessTools.FieldRefAccess<Type05AI, int>("_catchSerial")(ai) = 1;
            ai.CreditBloodKill();
            for (int i = 0; i < 3; i++)
                if (i != from) HarmonyLib.AccessTools.FieldRefAccess<Type05AI, Type05BodyLedger>("_ledger")(ai).SetBlood(i, 2);
            Assert.True(_s.RunUntil(() => Drip().EndsWith("start"), 1f));
            Shoot(ai, 6);
            Shoot(ai, 16);
            Assert.True(_s.RunUntil(() => ai.State.BodyIndex != from, 3f));
            Assert.Equal(1, ai.State.TransferGeneration);
            Assert.True(Type05Body.TryGet(from, out Type05Body left));
            Assert.Equal(Type05BodyMode.Shutdown, left.State.Mode);
            Assert.Equal(1, left.State.BloodLevel);
            // The new body wakes with its own full plate and reactor and its own coat, dry.
            Assert.Equal(Type05Phase.Waking, ai.State.Phase);
            Assert.Equal(6f, ai.State.PlateHealth);
            Assert.Equal(2, ai.State.BloodLevel);
            Assert.False(_s.RunUntil(() => Drip().EndsWith("start"), 1f));
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Walking, 8f));
        }

        [Fact]
        public void ATeleportedVictimIsLetGo()
        {
            Type05AI ai = Round();
            _s.Session.PlayersWalk = false;
            Assert.True(_s.RunUntil(() => Player.disableMoveInput, 40f));
            Player.TeleportPlayer(new Vector3(40f, -200f, 40f));
            Assert.True(_s.Log.Contains("reason teleport"));
            Assert.False(Player.disableMoveInput);
            Assert.Null(Player.inAnimationWithEnemy);
        }

        [Fact]
        public void TheDirectorSendsItAfterAPlayerItHasNotMetAndHitsAngerIt()
        {
            Type05AI ai = AwakeAlone(3, director: true);
            Assert.True(_s.RunUntil(() => ai.State.SensePhase == Type05SensePhase.Searching, 20f));
            Assert.True(_s.Log.Contains("director order begin"));
            Shoot(ai, 6);
            Shoot(ai, 10);
            Assert.True(_s.Log.Contains("personality impact"));
            Assert.True(_s.RunUntil(() => _s.Log.Contains("personality temper"), 2f));
        }

        [Fact]
        public void AHeldDoorRefusesEveryOpen()
        {
            Type05AI ai = Round(wakeMinutes: 10f);
            var go = new GameObject("Door");
            go.AddComponent<Unity.Netcode.NetworkObject>();
            AnimatedObjectTrigger picture = go.AddComponent<AnimatedObjectTrigger>();
            DoorLock door = go.AddComponent<DoorLock>();
            // The door's Awake patch gives every door its weld hold.
            Type05WeldHold hold = go.GetComponent<Type05WeldHold>();
            Assert.NotNull(hold);
            hold.SetSealOwner(ai);
            door.OpenDoorAsEnemy();
            picture.TriggerAnimation(Player);
            picture.TriggerAnimationNonPlayer(overrideBool: true);
            picture.SetBoolOnClientOnly(true);
            picture.UpdateAnimServerRpc(true);
            Assert.False(door.isDoorOpened);
            Assert.False(picture.boolValue);
            hold.ClearSealOwner(ai);
            door.OpenDoorAsEnemy();
            Assert.True(door.isDoorOpened);
        }

        [Fact]
        public void HearsAPlayerTalking()
        {
            Type05AI ai = AwakeAlone(1);
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Working, 30f));
            var comms = new GameObject("Voice").AddComponent<Dissonance.DissonanceComms>();
            var voice = new Dissonance.VoicePlayerState(comms.LocalPlayerName) { IsSpeaking = true };
            comms.Players.Add(voice);
            StartOfRound.Instance.voiceChatModule = comms;
            Player.transform.position = ai.transform.position - ai.transform.forward * 10f;
            Assert.True(_s.RunUntil(() => ai.State.SensePhase != Type05SensePhase.None, 3f));
        }

        [Fact]
        public void HearsLandingsDropsShovelsShotsBlastsAndFlashlights()
        {
            // Each of the round's noises 6 m off reaches the robot's hearing, and it goes to see.
            Type05AI ai = AwakeAlone(1);
            int mark = _s.Log.Lines.Length;
            Player.transform.position = ai.transform.position + ai.transform.right * 6f;
            T Held<T>() where T : GrabbableObject
            {
                T item = new GameObject(typeof(T).Name).AddComponent<T>();
                item.transform.SetParent(Player.transform, false);
                item.playerHeldBy = Player;
                item.itemProperties = ScriptableObject.CreateInstance<Item>();
                item.itemProperties.dropSFX = new AudioClip();
                return item;
            }
            Player.PlayHitGroundAudio(true);
            Player.SetObjectAsNoLongerHeld(Held<GrabbableObject>());
            Held<Shovel>().HitShovelServerRpc(0);
            Held<ShotgunItem>().ShootGun(Player.transform.position, Vector3.forward);
            Landmine.SpawnExplosion(ai.transform.position - ai.transform.right * 6f, damageRange: 2f);
            Held<FlashlightItem>().ItemActivate(true);
            _s.Session.Run(0.2f);
            string[] heard = _s.Log.Lines.Skip(mark).Where(l => l.Contains("sense noise")).ToArray();
            foreach (string source in new[] { "HardLanding", "DroppedItem", "ShovelHit", "Shotgun", "Explosion", "Flashlight" })
                Assert.Contains(heard, l => l.Contains($" {source} slot"));
            Assert.NotEqual(Type05SensePhase.None, ai.State.SensePhase);
        }

        [Fact]
        public void APlayerOrANoiseNearASleeperWakesIt()
        {
            // A player standing quietly by a sleeping body wakes that body.
            Type05AI ai = AwakeAlone(3);
            Assert.True(Type05Body.TryGet(0, out Type05Body sleeper));
            Player.transform.position = sleeper.transform.position + sleeper.transform.forward * 2f;
            Assert.True(_s.RunUntil(() => ai.State.BodyIndex == 0, 1f));
            // A footstep behind a sleeping body, too far to be noticed but heard, moves the mind there.
            ai = AwakeAlone(3);
            Assert.True(Type05Body.TryGet(2, out sleeper));
            Player.transform.position = sleeper.transform.position - sleeper.transform.forward * 5f;
            Player.PlayFootstepSound();
            Assert.True(_s.RunUntil(() => ai.State.BodyIndex == 2, 0.5f));
        }

        [Fact]
        public void AChaseOrASearchPassesToTheSleeperAhead()
        {
            // The player, heard once, keeps 8 m ahead of the robot on the way to a sleeping body.
            Type05AI ai = null;
            Vector3 to = default;
            bool Flee()
            {
                Player.transform.position = ai.transform.position + (to - ai.transform.position).normalized * 8f;
                return Vector3.Distance(Player.transform.position, to) < 3f;
            }
            void Wake()
            {
                ai = AwakeAlone(3);
                Assert.True(Type05Body.TryGet(0, out Type05Body sleeper));
                to = sleeper.transform.position;
                Flee();
                Player.PlayFootstepSound();
            }
            // Once the chase is long enough, the body nearer the player takes the hunt.
            Wake();
            Assert.True(_s.RunUntil(() => { Flee(); return ai.State.BodyIndex == 0; }, 20f));
            // With no chase hand-over, the player who runs out of the building near the body is awaited there.
            Wake();
            Plugin.ModConfig.TransferDelay.Value = 60f;
            Assert.True(_s.RunUntil(Flee, 20f));
            Player.isInsideFactory = false;
            Player.transform.position = Vector3.zero;
            Assert.True(_s.RunUntil(() => ai.State.BodyIndex == 0, 1f));
        }

        [Fact]
        public void SlapsAPlayerFacingAwayAndReachesUnderCoverLow()
        {
            // Throws hurt no one here: a hunted player who keeps facing away is sooner or later slapped.
            Type05AI ai = Round();
            _s.Session.PlayersWalk = false;
            Plugin.ModConfig.ThrowDamage.Value = 0;
            Plugin.ModConfig.FatalAttacks.Value = false;
            Assert.True(_s.RunUntil(() =>
            {
                Player.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(Player.transform.position - ai.transform.position, Vector3.up));
                return Player.health < 100;
            }, 120f));
            Assert.Equal(100 - Plugin.ModConfig.SlapDamage.Value, Player.health);
            Assert.Contains((Type05Clip)ai.State.Clip, new[] { Type05Clip.SlapLeft, Type05Clip.SlapRight });
            // Hidden 5 m off under a low cover, the player is reached for from the cover's edge.
            Assert.True(_s.RunUntil(() => ai.State.Phase != Type05Phase.Attacking, 3f));
            Vector3 hide = ai.transform.position + ai.transform.forward * 5f;
            Player.transform.position = hide;
            BoxCollider cover = new GameObject("Table") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>();
            cover.transform.position = hide + Vector3.up;
            cover.size = new Vector3(1.5f, 0.1f, 1.5f);
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Attacking, 10f));
            Assert.Equal(Type05Clip.GrabLow, (Type05Clip)ai.State.Clip);
            Assert.True(Vector3.Distance(ai.transform.position, hide) > 1.2f);
        }

        [Fact]
        public void SearchesFirstWhereItSawThePlayerHide()
        {
            // Seen crouching, then chased 8 m off and gone out of the building, the player is
            // looked for first where it hid.
            Type05AI ai = AwakeAlone(1, director: true);
            Vector3 hid = new Vector3(22.5f, -200f, 0f), gone = new Vector3(22.5f, -200f, 8f);
            Player.transform.position = hid;
            Player.isCrouching = true;
            Assert.True(_s.RunUntil(() => ai.State.SensePhase == Type05SensePhase.Hunting, 40f));
            Player.isCrouching = false;
            Assert.True(_s.RunUntil(() => (Player.transform.position = Vector3.MoveTowards(Player.transform.position, gone, 0.06f)) == gone, 5f));
            Player.isInsideFactory = false;
            Player.transform.position = Vector3.zero;
            Assert.True(_s.RunUntil(() => ai.State.SensePhase == Type05SensePhase.Searching, 5f));
            Assert.True(_s.RunUntil(() => Vector3.Distance(ai.transform.position, hid) < 1.5f, 30f));
        }

        [Fact]
        public void WeldsAPlayerInARoomWherePressesBreakTheWeldOrItCutsItOpen()
        {
            // Player 1, seen in a cell whose one doorway has a door, is welded in with the robot
            // while player 0 is outside the building.
            PlayerControllerB prisoner = null;
            DoorLock Sealed(int integrity)
            {
                AwakeAlone(1, director: true);
                Plugin.ModConfig.WeldIntegrity.Value = integrity;
                Player.isInsideFactory = false;
                Player.transform.position = Vector3.zero;
                prisoner = _s.Session.Players[1];
                prisoner.isInsideFactory = true;
                prisoner.transform.position = new Vector3(2.5f, -200f, -47.5f);
                DoorLock cell = GameObject.Find("CellDoor").GetComponent<DoorLock>();
                Assert.True(_s.RunUntil(() => cell.GetComponent<Type05WeldHold>().WeldShown, 60f));
                cell.OpenDoorAsEnemy();
                Assert.False(cell.isDoorOpened);
                return cell;
            }
            // Pressed twice by player 0 from the hall, a weld of 50 breaks and the door opens.
            DoorLock door = Sealed(50);
            Player.isInsideFactory = true;
            Player.transform.position = new Vector3(1.5f, -200f, -39.5f);
            _s.Session.Run(0.02f);
            InteractTrigger weld = door.GetComponentInChildren<InteractTrigger>();
            weld.Interact(Player.transform);
            Assert.EndsWith("(1 left)", weld.hoverTip);
            _s.Session.Run(0.3f);
            weld.Interact(Player.transform);
            Assert.True(door.isDoorOpened);
            // Once the prisoner has left and 45 s passed unseen, the robot cuts its own weld open.
            door = Sealed(200);
            prisoner.isInsideFactory = false;
            prisoner.transform.position = Vector3.zero;
            Assert.True(_s.RunUntil(() => door.isDoorOpened, 100f));
        }

        [Fact]
        public void RegistersWritesItsConfigAndWeighsMoons()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.type05"));
            Assert.Contains(DawnLib.Enemies.Keys, k => k.ToString() == "zenririx_monsters:type05");
            string[] cfg = File.ReadAllLines(Path.Combine(_s.ConfigDir, "zenririx.lethalcompany.type05.cfg"));
            Assert.Equal(11, cfg.Count(l => l.StartsWith("[")));
            Assert.Equal(78, cfg.Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            Round();
            Assert.Contains(_s.Session.Terminal.terminalNodes.allKeywords, k => k.word == "type05");
            Assert.Equal(1, Weight());
            Round("Titan", "mansion");
            Assert.Equal(14, Weight());
            Plugin.ModConfig.SpawnWeightMultiplier.Value = 2f;
            Plugin.ModConfig.MoonWeightOverrides.Value = "Titan:4";
            _s.Session.StartRound("Titan", "facility");
            Assert.Equal(8, Weight());
            Plugin.ModConfig.Enabled.Value = false;
            _s.Session.StartRound("Titan", "facility");
            Assert.Equal(0, Weight());
            Assert.Empty(_s.Session.Enemies);
        }

        [Fact]
        public void PlacesDormantBodiesAndWakesOneInsteadOfAVent()
        {
            Type05AI ai = Round(wakeMinutes: 10f);
            // A medium-risk moon places three bodies, each on a reserved spot; the spawn parks the mind in one.
            Assert.True(Type05Body.TryGet(2, out _));
            Assert.Equal(Type05Phase.Dormant, ai.State.Phase);
            Assert.True(Type05Body.TryGet(ai.State.BodyIndex, out Type05Body held));
            Assert.Equal(Type05BodyMode.Active, held.State.Mode);
            Assert.True(_s.Log.Contains("result=ok tile='Room"));

            // A vent roll for the robot is taken by the wake: nothing climbs out of the vent.
            RoundManager round = RoundManager.Instance;
            EnemyVent vent = new GameObject("Vent").AddComponent<EnemyVent>();
            vent.transform.position = new Vector3(20f, -200f, 0f);
            Assert.True(round.AssignRandomEnemyToVent(vent, 1f));
            round.SpawnEnemyFromVent(vent);
            Assert.Single(Object.FindObjectsOfType<Type05AI>());

            // The ship leaving and the next day's revive clear the bodies.
            StartOfRound.Instance.ShipLeave();
            round.bakedNavMesh = false;
            StartOfRound.Instance.ReviveDeadPlayers();
            Assert.False(Type05Body.TryGet(0, out _));
        }

        [Fact]
        public void WakesWalksToWorkAndHearsFootsteps()
        {
            Type05AI ai = Round(director: false);
            _s.Session.PlayersWalk = false;
            Player.transform.position = new Vector3(40f, -200f, 40f);
            Vector3 start = ai.transform.position;
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Waking, 1f));
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Walking, 6f));
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Working, 30f));
            Assert.True(Vector3.Distance(start, ai.transform.position) > 3f);
            // Its steps are cues stamped on the walk clip, played on a voice of its own.
            Assert.Contains(ai.GetComponentsInChildren<AudioSource>(), a => a.clip != null && a.clip.name == "t5_step_01");

            // A player's footsteps within hearing give it a clue to investigate.
            Player.transform.position = ai.transform.position + ai.transform.right * 8f;
            Player.transform.rotation = Quaternion.LookRotation(ai.transform.right);
            Assert.True(_s.RunUntil(() => { Player.PlayFootstepSound(); return ai.State.SensePhase != Type05SensePhase.None; }, 3f));
        }

        [Fact]
        public void SeesHuntsFrightensThrowsAndExecutes()
        {
            Type05AI ai = Round();
            _s.Session.PlayersWalk = false;
            Assert.True(_s.RunUntil(() => ai.State.SensePhase == Type05SensePhase.Hunting, 20f));
            Player.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(ai.transform.position - Player.transform.position, Vector3.up));
            Assert.True(_s.RunUntil(() => StartOfRound.Instance.fearLevel > 0f, 5f));
            Assert.True(_s.RunUntil(() => ai.State.Phase == Type05Phase.Attacking, 15f));
            // The victim is held: input locked and in the robot's animation.
            Assert.True(_s.RunUntil(() => Player.disableMoveInput, 3f));
            Assert.Same(ai, Player.inAnimationWithEnemy);
            Assert.True(_s.RunUntil(() => Player.health < 100, 5f));
            Assert.Equal(65, Player.health);
            // Hurt below the execution share, it is caught again and executed: with the gore
            // add-on present, its head is crushed.
            Assert.True(_s.RunUntil(() => Player.isPlayerDead, 30f));
            Assert.Equal(CauseOfDeath.Crushing, Player.causeOfDeath);
            Assert.Same(Player, ZENRIRIXCompany.Experience.BloodFX.BloodFXGibApi.Crushed);
            // Its coat takes the kill, and its steps leave bloody prints and drops.
            Assert.Equal(1, ai.State.BloodLevel);
            Assert.True(_s.RunUntil(() => _s.Log.Contains("frame="), 60f));
            Assert.True(_s.Log.Contains("blood-drip robot="));
        }
    }
}
