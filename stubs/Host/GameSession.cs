// The start's game side: it builds what the game would have (the network host, the round
// singletons, the terminal, the moons and interiors, the players), loads the plug-ins through the
// loader stand-in, lands on a moon, spawns the registered enemies by their weights and runs the
// frame loop. Tests drive the same class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Host
{
    public sealed class GameSession
    {
        public const float FrameSeconds = 0.02f;
        public static readonly string[] MoonNames = { "Experimentation", "Assurance", "Vow", "Offense", "March", "Adamance", "Rend", "Dine", "Titan", "Artifice", "Embrion", "Liquidation", "Company", "Test" };
        public static readonly string[] InteriorNames = { "facility", "mansion", "mineshaft" };
        private static readonly Dictionary<string, int> InteriorTypes = new Dictionary<string, int> { ["facility"] = 0, ["mansion"] = 1, ["mineshaft"] = 4 };

        private readonly Vector3[] _pathStarts;
        private readonly Vector3[] _pathEnds;
        private DoorLock _roomDoor;
        private Light _roomLight;
        private bool _roomDoorOpen, _roomLightSteady = true;

        private GameSession(IList<PluginInfo> loaded) { Loaded = loaded; }

        public IList<PluginInfo> Loaded { get; }
        public List<PlayerControllerB> Players { get; } = new List<PlayerControllerB>();
        public List<EnemyAI> Enemies { get; } = new List<EnemyAI>();
        public SelectableLevel Level { get; private set; }
        public Terminal Terminal { get; private set; }
        /// <summary>When false, players stand still instead of walking their path.</summary>
        public bool PlayersWalk { get; set; } = true;
        /// <summary>When true, the players walk up to the nearest enemy instead of across.</summary>
        public bool PlayersApproach { get; set; }

        /// <summary>The repository's root: the folder that holds Games.slnx.</summary>
        public static string FindRoot()
        {
            for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, "Games.slnx"))) return d.FullName;
            }
            return Directory.GetCurrentDirectory();
        }

        /// <summary>The built DLL of each part folder (001_… to 016_…) that has one.</summary>
        public static Dictionary<string, string> FindBuiltParts(string root)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in Directory.GetDirectories(root).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d{3}_")).OrderBy(d => d, StringComparer.Ordinal))
            {
                string csproj = Directory.GetFiles(dir, "*.csproj").FirstOrDefault();
                if (csproj == null) continue;
                Match m = Regex.Match(File.ReadAllText(csproj), "<AssemblyName>([^<]+)</AssemblyName>");
                string asm = m.Success ? m.Groups[1].Value : Path.GetFileNameWithoutExtension(csproj);
                // The usual output folder, or the one beside the start's when built with --artifacts-path.
                string dll = Path.Combine(dir, "bin", "Debug", "net10.0", asm + ".dll");
                string artifact = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", Path.GetFileName(csproj).Replace(".csproj", string.Empty), "debug", asm + ".dll"));
                if (File.Exists(artifact)) parts[Path.GetFileName(dir)] = artifact;
                else if (File.Exists(dll)) parts[Path.GetFileName(dir)] = dll;
            }
            return parts;
        }

        /// <summary>The library stand-ins that ship beside the start (DawnLib and the others).</summary>
        public static IEnumerable<string> LibraryDlls()
        {
            string[] engine = { "UnityEngine", "Assembly-CSharp", "BepInEx", "0Harmony", "Host" };
            return Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .Where(f => !engine.Contains(Path.GetFileNameWithoutExtension(f)) && !Path.GetFileName(f).StartsWith("Mono.") && !Path.GetFileName(f).StartsWith("System.") && !Path.GetFileName(f).StartsWith("Microsoft.") && !Path.GetFileName(f).StartsWith("xunit"))
                .OrderBy(f => f, StringComparer.Ordinal);
        }

        /// <summary>Loads the library stand-ins and the given part DLLs through the chainloader, with this config folder.</summary>
        public static GameSession Load(IEnumerable<string> partDlls, string configDir)
        {
            Chainloader.Initialize(configDir);
            NetworkManager.Singleton.StartHost();
            IList<PluginInfo> loaded = Chainloader.LoadPlugins(LibraryDlls().Concat(partDlls));
            return new GameSession(loaded);
        }

        /// <summary>Unloads the last round, builds the round's world and lands on the moon: nodes, players, the terminal and the spawn lists.</summary>
        public void StartRound(string moon = "Experimentation", string interior = "facility", int players = 2, int seed = 1234, bool outsideFirst = false, bool inRoom = false)
        {
            EngineLoop.UnloadScene();
            Players.Clear();
            Enemies.Clear();
            UnityEngine.Random.InitState(seed);
            GameObject systems = new GameObject("Systems");
            GameNetworkManager gnm = systems.AddComponent<GameNetworkManager>();
            StartOfRound start = systems.AddComponent<StartOfRound>();
            RoundManager round = systems.AddComponent<RoundManager>();
            systems.AddComponent<TimeOfDay>();
            systems.AddComponent<HUDManager>();
            // The game's diegetic mixer, with its Master group that creature sounds are routed to.
            UnityEngine.Audio.AudioMixer mixer = systems.AddComponent<SoundManager>().diageticMixer = new UnityEngine.Audio.AudioMixer { name = "Diagetic" };
            mixer.groups.Add(new UnityEngine.Audio.AudioMixerGroup { name = "Master", audioMixer = mixer });
            systems.AddComponent<IngamePlayerSettings>();
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            round.playersManager = start;
            // The session's objects start (StartOfRound.Start is the session start) before the ship lands.
            EngineLoop.Step(0f);

            start.levels = MoonNames.Select((n, i) =>
            {
                SelectableLevel l = ScriptableObject.CreateInstance<SelectableLevel>();
                l.name = n + "Level"; l.PlanetName = n; l.levelID = i; l.sceneName = n;
                // The game's own Masked is listed (no weight here: the start spawns none; a part may).
                l.Enemies.Add(new SpawnableEnemyWithRarity(Masked, 0));
                return l;
            }).ToArray();
            Level = start.levels.FirstOrDefault(l => string.Equals(l.PlanetName, moon, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown moon '{moon}'. Moons: {string.Join(", ", MoonNames)}");
            if (!InteriorTypes.TryGetValue(interior.ToLowerInvariant(), out int dungeonType)) throw new ArgumentException($"Unknown interior '{interior}'. Interiors: {string.Join(", ", InteriorNames)}");
            round.currentDungeonType = dungeonType;
            round.dungeonGenerator = new GameObject("DungeonGenerator").AddComponent<DunGen.RuntimeDungeon>();
            DunGen.Graph.DungeonFlow flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            flow.name = interior.ToLowerInvariant();
            round.dungeonGenerator.Generator.DungeonFlow = flow;

            // Inside: a ring of nodes 200 m below the surface; outside: a wider ring on the surface.
            round.insideAINodes = Ring("AINode", new Vector3(0f, -200f, 0f), 24f, 12);
            round.outsideAINodes = Ring("OutsideAINode", Vector3.zero, 60f, 12);
            BuildInterior();
            // The ship: its bounds on the surface, behind the outside players.
            BoxCollider ship = new GameObject("ShipBounds") { layer = LayerMask.NameToLayer("Ignore Raycast") }.AddComponent<BoxCollider>();
            ship.isTrigger = true;
            ship.transform.position = new Vector3(0f, 2f, -30f);
            ship.size = new Vector3(12f, 6f, 20f);
            start.shipBounds = ship;
            start.shipInnerRoomBounds = ship;
            // The ship itself, landed on the surface around its bounds.
            start.elevatorTransform = new GameObject("HangarShip").transform;
            start.elevatorTransform.position = new Vector3(0f, 0f, -30f);
            // The facility's main entrance on the surface, ahead of the outside players.
            var outsideEntrance = new GameObject("MainEntranceOutside").AddComponent<EntranceTeleport>();
            outsideEntrance.transform.position = new Vector3(0f, 0f, 45f);
            outsideEntrance.isEntranceToBuilding = true;
            // Its hangar door, open, on the side that faces the outside players.
            HangarShipDoor door = new GameObject("HangarShipDoor").AddComponent<HangarShipDoor>();
            door.transform.position = new Vector3(0f, 0f, -20f);
            door.shipDoorsAnimator = door.gameObject.AddComponent<Animator>();
            door.outsideDoorPoint = new GameObject("OutsideDoorPoint").transform;
            door.outsideDoorPoint.SetParent(door.transform, false);
            door.outsideDoorPoint.localPosition = new Vector3(0f, 0f, 2f);
            door.outsideDoorPoint.rotation = Quaternion.LookRotation(Vector3.back);
            door.insideDoorPoint = new GameObject("InsideDoorPoint").transform;
            door.insideDoorPoint.SetParent(door.transform, false);
            door.insideDoorPoint.localPosition = new Vector3(0f, 0f, -2f);

            var playerObjects = new List<GameObject>();
            for (int i = 0; i < players; i++)
            {
                bool inside = (i % 2 == 0) != outsideFirst;
                Vector3 at = (inside ? new Vector3(0f, -200f, inRoom ? 40f : 0f) : new Vector3(0f, 0f, 0f)) + new Vector3(i * 1.5f, 0f, 0f);
                PlayerControllerB p = MakePlayer(i, at, inside);
                Players.Add(p);
                playerObjects.Add(p.gameObject);
                start.ClientPlayerList[(ulong)i] = i;
            }
            start.allPlayerScripts = Players.ToArray();
            start.allPlayerObjects = playerObjects.ToArray();
            start.localPlayerController = Players.FirstOrDefault();
            gnm.localPlayerController = Players.FirstOrDefault();
            // The local player's camera holds the listener and the HUD's low-pass filter on it, open.
            if (Players.Count > 0)
            {
                start.audioListener = Players[0].gameplayCamera.gameObject.AddComponent<AudioListener>();
                HUDManager.Instance.audioListenerLowPass = Players[0].gameplayCamera.gameObject.AddComponent<AudioLowPassFilter>();
                HUDManager.Instance.audioListenerLowPass.cutoffFrequency = 20000f;
            }
            start.livingPlayers = players;
            start.connectedPlayersAmount = players - 1;
            if (players > 1) GiveFlashlight(Players[1]);

            round.LoadNewLevel(seed, Level);
            TimeOfDay.Instance.currentLevel = Level;
            // The level is generated and the ship lands before the first enemies come.
            round.FinishGeneratingLevel();
            start.OnShipLandedMiscEvents();
            SpawnEnemies(round);
        }

        /// <summary>
        /// The interior's one room, beyond the node ring at (0, -200, 40) with its doorway east onto a
        /// hallway, a piece of scrap on its floor, the main entrance at (0, -200, -5), a light switch on the room's wall,
        /// a powered light under its ceiling and a shut door in its doorway.
        /// </summary>
        private void BuildInterior()
        {
            Vector3 room = new Vector3(0f, -200f, 40f);
            var dungeon = new GameObject("Dungeon").AddComponent<DunGen.Dungeon>();
            RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon = dungeon;
            var tile = new GameObject("Room").AddComponent<DunGen.Tile>();
            tile.transform.SetParent(dungeon.transform);
            tile.Bounds = new Bounds(room + Vector3.up * 2f, new Vector3(10f, 4f, 10f));
            var doorway = new GameObject("Doorway").AddComponent<DunGen.Doorway>();
            doorway.transform.position = room + new Vector3(5f, 0f, 0f);
            tile.UsedDoorways.Add(doorway);
            foreach (var (offset, size) in new[]
            {
                (new Vector3(0f, 2f, -5f), new Vector3(10f, 4f, 0.2f)), (new Vector3(0f, 2f, 5f), new Vector3(10f, 4f, 0.2f)),
                (new Vector3(-5f, 2f, 0f), new Vector3(0.2f, 4f, 10f)), (new Vector3(5f, 2f, -3.25f), new Vector3(0.2f, 4f, 3.5f)),
                (new Vector3(5f, 2f, 3.25f), new Vector3(0.2f, 4f, 3.5f)),
                // A hallway, 3 m wide and 20 m long, running east from 5 m beyond the doorway.
                (new Vector3(20f, 2f, -1.5f), new Vector3(20f, 4f, 0.2f)), (new Vector3(20f, 2f, 1.5f), new Vector3(20f, 4f, 0.2f)),
                // Floors and ceilings of the room and the hallway, 4 m apart: thin, as the game's one-sided level surfaces.
                (new Vector3(0f, -0.01f, 0f), new Vector3(10f, 0.02f, 10f)), (new Vector3(0f, 4.01f, 0f), new Vector3(10f, 0.02f, 10f)),
                (new Vector3(20f, -0.01f, 0f), new Vector3(20f, 0.02f, 3f)), (new Vector3(20f, 4.01f, 0f), new Vector3(20f, 0.02f, 3f)),
            })
            {
                var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") };
                wall.transform.position = room + offset;
                wall.AddComponent<BoxCollider>().size = size;
            }
            // A piece of scrap lying on the room's floor, as the level's scrap spawn leaves it.
            var scrap = new GameObject("Scrap") { layer = LayerMask.NameToLayer("Props") };
            scrap.transform.position = room + new Vector3(-3f, 0f, -3f);
            var shape = scrap.AddComponent<BoxCollider>();
            shape.center = new Vector3(0f, 0.15f, 0f);
            shape.size = new Vector3(0.4f, 0.3f, 0.4f);
            NetworkObject scrapObject = scrap.AddComponent<NetworkObject>();
            var item = scrap.AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = "Scrap";
            item.itemProperties.isScrap = true;
            item.scrapValue = 40;
            item.propColliders = new Collider[] { shape };
            item.fallTime = 1f;
            item.hasHitGround = true;
            scrapObject.Spawn();
            var entrance = new GameObject("MainEntrance").AddComponent<EntranceTeleport>();
            entrance.transform.position = new Vector3(0f, -200f, -5f);
            var lightSwitch = new GameObject("LightSwitch").AddComponent<InteractTrigger>();
            lightSwitch.transform.position = room + new Vector3(4.8f, 1.2f, -4f);
            lightSwitch.hoverIcon = Sprite.Create(null, default, default);
            // The room's powered light under its ceiling, on.
            var lamp = new GameObject("PoweredLight") { tag = "PoweredLight" };
            lamp.transform.position = room + new Vector3(0f, 3.8f, 0f);
            _roomLight = lamp.AddComponent<Light>();
            _roomLightSteady = true;
            lamp.AddComponent<Animator>().SetBool("on", true);
            // The doorway's door, shut: its lock, its animated trigger and the trigger volume that fills the doorway.
            var door = new GameObject("Door") { layer = LayerMask.NameToLayer("InteractableObject") };
            door.transform.position = doorway.transform.position;
            var doorVolume = door.AddComponent<BoxCollider>();
            doorVolume.isTrigger = true;
            doorVolume.center = new Vector3(0f, 2f, 0f);
            doorVolume.size = new Vector3(0.5f, 4f, 3f);
            NetworkObject doorObject = door.AddComponent<NetworkObject>();
            door.AddComponent<AnimatedObjectTrigger>().triggerAnimator = door.AddComponent<Animator>();
            DoorLock doorLock = _roomDoor = door.AddComponent<DoorLock>();
            _roomDoorOpen = false;
            doorLock.doorTrigger = door.AddComponent<InteractTrigger>();
            doorLock.doorTrigger.hoverIcon = lightSwitch.hoverIcon;
            doorObject.Spawn();
        }

        /// <summary>The game's own Masked enemy type, loaded once with the game.</summary>
        private static EnemyType Masked => s_Masked ??= MaskedType();
        private static EnemyType s_Masked;

        private static EnemyType MaskedType()
        {
            EngineLoop.CreatingAssets = true;
            var prefab = new GameObject("MaskedPlayerEnemy", typeof(NetworkObject), typeof(UnityEngine.AI.NavMeshAgent), typeof(MaskedPlayerEnemy));
            EngineLoop.CreatingAssets = false;
            EnemyType masked = ScriptableObject.CreateInstance<EnemyType>();
            masked.name = masked.enemyName = "Masked";
            masked.enemyPrefab = prefab;
            return masked;
        }

        /// <summary>A flashlight in the player's hand, switched on, its beam along the player's look.</summary>
        private static void GiveFlashlight(PlayerControllerB player)
        {
            var go = new GameObject("Flashlight") { layer = LayerMask.NameToLayer("Props") };
            go.transform.SetParent(player.gameplayCamera.transform, false);
            NetworkObject networkObject = go.AddComponent<NetworkObject>();
            FlashlightItem light = go.AddComponent<FlashlightItem>();
            light.itemProperties = ScriptableObject.CreateInstance<Item>();
            light.itemProperties.itemName = "Flashlight";
            light.flashlightBulb = go.AddComponent<Light>();
            light.flashlightBulb.type = LightType.Spot;
            light.isHeld = true;
            light.playerHeldBy = player;
            light.isInFactory = player.isInsideFactory;
            networkObject.Spawn();
            player.ItemSlots[0] = player.currentlyHeldObjectServer = player.currentlyHeldObject = light;
            player.isHoldingObject = true;
            light.ItemActivate(true);
        }

        private static GameObject[] Ring(string tag, Vector3 center, float radius, int count)
        {
            var nodes = new GameObject[count];
            for (int i = 0; i < count; i++)
            {
                float a = i * Mathf.PI * 2f / count;
                nodes[i] = new GameObject($"{tag}{i}") { tag = tag };
                nodes[i].transform.position = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            }
            return nodes;
        }

        private PlayerControllerB MakePlayer(int index, Vector3 at, bool inside)
        {
            GameObject go = new GameObject($"Player{index}") { tag = "Player", layer = LayerMask.NameToLayer("Player") };
            go.transform.position = at;
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f);
            body.radius = 0.4f;
            body.height = 2f;
            go.AddComponent<CharacterController>().center = new Vector3(0f, 1f, 0f);
            NetworkObject no = go.AddComponent<NetworkObject>();
            PlayerControllerB p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)index;
            p.actualClientId = (ulong)index;
            p.playerUsername = $"Player{index}";
            p.isInsideFactory = inside;
            // Player0 is the host's own player; the others belong to (absent) clients.
            p.isHostPlayerObject = index == 0;
            p.thisController = go.GetComponent<CharacterController>();
            p.thisPlayerBody = go.transform;
            GameObject container = new GameObject("CameraContainer");
            container.transform.SetParent(go.transform, false);
            container.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            p.cameraContainerTransform = container.transform;
            GameObject eye = new GameObject("PlayerEye");
            eye.transform.SetParent(container.transform, false);
            p.gameplayCamera = eye.AddComponent<Camera>();
            p.playerEye = eye.transform;
            p.playerGlobalHead = eye.transform;
            no.SpawnAsPlayerObject((ulong)index);
            return p;
        }

        /// <summary>Spawns one group of each enemy whose weight on this moon is above 0, inside or outside as its list says.</summary>
        private void SpawnEnemies(RoundManager round)
        {
            int n = 0;
            void Spawn(IEnumerable<SpawnableEnemyWithRarity> list, bool outside)
            {
                // Each enemy comes in the group size its type sets, side by side.
                foreach (SpawnableEnemyWithRarity e in list.Where(e => e.enemyType != null && e.rarity > 0).SelectMany(e => Enumerable.Repeat(e, Mathf.Max(1, (int)e.enemyType.spawnInGroupsOf))))
                {
                    Vector3 basePos = outside ? Vector3.zero : new Vector3(0f, -200f, 0f);
                    Vector3 at = basePos + new Vector3(-4f + 4f * (n % 3), 0f, 14f + 3f * (n / 3));
                    n++;
                    NetworkObjectReference r = round.SpawnEnemyGameObject(at, 180f, n, e.enemyType);
                    if (r.TryGet(out NetworkObject no) && no.GetComponent<EnemyAI>() is EnemyAI ai)
                    {
                        ai.isOutside = outside;
                        e.enemyType.numberSpawned++;
                        Enemies.Add(ai);
                        Console.WriteLine($"[Round] Spawned {e.enemyType.enemyName} (weight {e.rarity}) {(outside ? "outside" : "inside")} at {at}");
                    }
                }
            }
            if (Level.spawnEnemiesAndScrap)
            {
                Spawn(Level.Enemies, false);
                Spawn(Level.OutsideEnemies, true);
                Spawn(Level.DaytimeEnemies, true);
            }
            if (n == 0) Console.WriteLine($"[Round] No enemy has a weight above 0 on {Level.PlanetName}.");
        }

        /// <summary>Runs the frame loop for the given time; players walk back and forth on their line.</summary>
        public void Run(float seconds, Action<float> eachSecond = null)
        {
            int frames = Mathf.RoundToInt(seconds / FrameSeconds);
            int perSecond = Mathf.RoundToInt(1f / FrameSeconds);
            for (int f = 1; f <= frames; f++)
            {
                if (PlayersWalk) WalkPlayers();
                EngineLoop.Step(FrameSeconds);
                WatchRoom();
                if (f % perSecond == 0) eachSecond?.Invoke(Time.time);
            }
        }

        /// <summary>Prints what a player in the room sees change: its door opening or shutting, its light faltering or steady again.</summary>
        private void WatchRoom()
        {
            if (_roomDoor != null && _roomDoor.isDoorOpened != _roomDoorOpen)
            {
                _roomDoorOpen = _roomDoor.isDoorOpened;
                Console.WriteLine($"[Round] t={Time.time:F1}s: the room's door {(_roomDoorOpen ? "opens" : "shuts")}");
            }
            bool steady = _roomLight != null && _roomLight.enabled && _roomLight.intensity == 1f;
            if (_roomLight != null && steady != _roomLightSteady)
            {
                _roomLightSteady = steady;
                Console.WriteLine($"[Round] t={Time.time:F1}s: the room's light {(steady ? "is steady again" : "falters")}");
            }
        }

        private void WalkPlayers()
        {
            foreach (PlayerControllerB p in Players)
            {
                if (p == null || p.isPlayerDead || p.inSpecialInteractAnimation || p.disableMoveInput) continue;
                Vector3 pos = p.transform.position;
                EnemyAI near = PlayersApproach ? Enemies.Where(e => e != null && !e.isEnemyDead).OrderBy(e => Vector3.Distance(e.transform.position, pos)).FirstOrDefault() : null;
                if (near != null)
                {
                    // A walk up to the nearest enemy, stopping 2 m short, facing it.
                    Vector3 to = Vector3.ProjectOnPlane(near.transform.position - pos, Vector3.up);
                    if (to.magnitude > 2f) p.transform.position = pos + to.normalized * (1.5f * FrameSeconds);
                    p.transform.rotation = Quaternion.LookRotation(to);
                    p.isWalking = true;
                    continue;
                }
                // A slow walk across 6 m and back, facing the way the enemies come from.
                float x = Mathf.PingPong(Time.time * 0.5f, 6f) - 3f;
                p.transform.position = new Vector3(x + p.playerClientId * 1.5f, pos.y, pos.z);
                p.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                p.isWalking = true;
            }
        }

        /// <summary>Ends the round as the ship leaves: the dead players are revived for the next one.</summary>
        public void EndRound()
        {
            if (StartOfRound.Instance == null) return;
            StartOfRound.Instance.ReviveDeadPlayers();
            Console.WriteLine("[Round] Round over: dead players revived");
        }

        /// <summary>One line of state: each enemy's behaviour state and position, each player's health, the local player's muffled hearing.</summary>
        public string StateLine()
        {
            string enemies = string.Join(" | ", Enemies.Select(e => e == null ? "(gone)" : $"{e.enemyType?.enemyName ?? e.name} state={e.currentBehaviourStateIndex}{(e.isEnemyDead ? " dead" : string.Empty)} pos={e.transform.position}"));
            string players = string.Join(" | ", Players.Select(p => $"{p.playerUsername} hp={p.health}{(p.isPlayerDead ? $" dead ({p.causeOfDeath})" : string.Empty)}"));
            // The local player's hearing, when a filter has lowered it below open.
            AudioLowPassFilter ears = HUDManager.Instance != null ? HUDManager.Instance.audioListenerLowPass : null;
            string muffled = ears != null && ears.enabled && ears.cutoffFrequency < 20000f ? $" || listener cutoff {ears.cutoffFrequency:F0} Hz" : string.Empty;
            return $"[t={Time.time:F0}s] {(enemies.Length > 0 ? enemies : "no enemies")} || {players}{muffled}";
        }
    }
}
