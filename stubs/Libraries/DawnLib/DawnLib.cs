// Stand-in for the DawnLib library plug-in (com.github.teamxiaolan.dawnlib): namespaced keys
// and tags, moon and interior infos, and DefineEnemy, which puts an enemy into the spawn lists
// of the moons with the weights its builder gives (worked out again for the moon and interior
// of each round), and adds its bestiary node and name keyword to the terminal.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Dawn
{
    public interface INamespaced
    {
        NamespacedKey Key { get; }
    }

    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string @namespace, string key)
        {
            Namespace = @namespace;
            Key = key;
        }
        public string Namespace { get; }
        public string Key { get; }
        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(@namespace, key);
        public static NamespacedKey Vanilla(string key) => From("vanilla", key);
        public bool Equals(NamespacedKey other) => other is not null && Namespace == other.Namespace && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as NamespacedKey);
        public override int GetHashCode() => HashCode.Combine(Namespace, Key);
        public override string ToString() => $"{Namespace}:{Key}";
    }

    public sealed class NamespacedKey<T> : NamespacedKey where T : INamespaced
    {
        private NamespacedKey(string @namespace, string key) : base(@namespace, key) { }
        public static new NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);
        public static new NamespacedKey<T> Vanilla(string key) => From("vanilla", key);
    }

    public static class Tags
    {
        public static readonly NamespacedKey Company = NamespacedKey.Vanilla("company");
        public static readonly NamespacedKey Unimplemented = NamespacedKey.Vanilla("unimplemented");
        public static readonly NamespacedKey Paid = NamespacedKey.Vanilla("paid");
        public static readonly NamespacedKey Hostile = NamespacedKey.Vanilla("hostile");
        public static readonly NamespacedKey Passive = NamespacedKey.Vanilla("passive");
        public static readonly NamespacedKey Killable = NamespacedKey.Vanilla("killable");
        public static readonly NamespacedKey Organic = NamespacedKey.Vanilla("organic");
        public static readonly NamespacedKey Mechanical = NamespacedKey.Vanilla("mechanical");
        public static readonly NamespacedKey Biped = NamespacedKey.Vanilla("biped");
        public static readonly NamespacedKey Quadruped = NamespacedKey.Vanilla("quadruped");
        public static readonly NamespacedKey Medium = NamespacedKey.Vanilla("medium");
        public static readonly NamespacedKey Large = NamespacedKey.Vanilla("large");
        public static readonly NamespacedKey Industrial = NamespacedKey.Vanilla("industrial");
        public static readonly NamespacedKey Factory = NamespacedKey.Vanilla("factory");
        public static readonly NamespacedKey Bunker = NamespacedKey.Vanilla("bunker");
        public static readonly NamespacedKey Gothic = NamespacedKey.Vanilla("gothic");
        public static readonly NamespacedKey Grand = NamespacedKey.Vanilla("grand");
        public static readonly NamespacedKey Ornate = NamespacedKey.Vanilla("ornate");
        public static readonly NamespacedKey Lavish = NamespacedKey.Vanilla("lavish");
        public static readonly NamespacedKey Eerie = NamespacedKey.Vanilla("eerie");
        public static readonly NamespacedKey Cavern = NamespacedKey.Vanilla("cavern");
        public static readonly NamespacedKey Quarry = NamespacedKey.Vanilla("quarry");
        public static readonly NamespacedKey Flooded = NamespacedKey.Vanilla("flooded");
    }

    public static class MoonKeys
    {
        public static readonly NamespacedKey<DawnMoonInfo> Experimentation = NamespacedKey<DawnMoonInfo>.Vanilla("experimentation");
        public static readonly NamespacedKey<DawnMoonInfo> Assurance = NamespacedKey<DawnMoonInfo>.Vanilla("assurance");
        public static readonly NamespacedKey<DawnMoonInfo> Vow = NamespacedKey<DawnMoonInfo>.Vanilla("vow");
        public static readonly NamespacedKey<DawnMoonInfo> Offense = NamespacedKey<DawnMoonInfo>.Vanilla("offense");
        public static readonly NamespacedKey<DawnMoonInfo> March = NamespacedKey<DawnMoonInfo>.Vanilla("march");
        public static readonly NamespacedKey<DawnMoonInfo> Adamance = NamespacedKey<DawnMoonInfo>.Vanilla("adamance");
        public static readonly NamespacedKey<DawnMoonInfo> Rend = NamespacedKey<DawnMoonInfo>.Vanilla("rend");
        public static readonly NamespacedKey<DawnMoonInfo> Dine = NamespacedKey<DawnMoonInfo>.Vanilla("dine");
        public static readonly NamespacedKey<DawnMoonInfo> Titan = NamespacedKey<DawnMoonInfo>.Vanilla("titan");
        public static readonly NamespacedKey<DawnMoonInfo> Artifice = NamespacedKey<DawnMoonInfo>.Vanilla("artifice");
        public static readonly NamespacedKey<DawnMoonInfo> Embrion = NamespacedKey<DawnMoonInfo>.Vanilla("embrion");
        public static readonly NamespacedKey<DawnMoonInfo> Liquidation = NamespacedKey<DawnMoonInfo>.Vanilla("liquidation");
        public static readonly NamespacedKey<DawnMoonInfo> Company = NamespacedKey<DawnMoonInfo>.Vanilla("company");
        public static readonly NamespacedKey<DawnMoonInfo> Test = NamespacedKey<DawnMoonInfo>.Vanilla("test");
    }

    public static class DungeonKeys
    {
        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlow = NamespacedKey<DawnDungeonInfo>.Vanilla("facility");
        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlowThreeExits = NamespacedKey<DawnDungeonInfo>.Vanilla("facility_three_exits");
        public static readonly NamespacedKey<DawnDungeonInfo> FacilityFlowExtraLarge = NamespacedKey<DawnDungeonInfo>.Vanilla("facility_extra_large");
        public static readonly NamespacedKey<DawnDungeonInfo> MansionFlow = NamespacedKey<DawnDungeonInfo>.Vanilla("mansion");
        public static readonly NamespacedKey<DawnDungeonInfo> MineshaftFlow = NamespacedKey<DawnDungeonInfo>.Vanilla("mineshaft");
    }

    public abstract class TaggedInfo<TSelf> : INamespaced where TSelf : INamespaced
    {
        private readonly HashSet<NamespacedKey> _tags;
        protected TaggedInfo(NamespacedKey<TSelf> key, IEnumerable<NamespacedKey> tags) { TypedKey = key; _tags = new HashSet<NamespacedKey>(tags ?? Array.Empty<NamespacedKey>()); }
        public NamespacedKey<TSelf> TypedKey { get; }
        public NamespacedKey Key => TypedKey;
        public bool HasTag(NamespacedKey tag) => _tags.Contains(tag);
        public IEnumerable<NamespacedKey> AllTags() => _tags;
    }

    public sealed class DawnMoonInfo : TaggedInfo<DawnMoonInfo>
    {
        internal DawnMoonInfo(NamespacedKey<DawnMoonInfo> key, SelectableLevel level, IEnumerable<NamespacedKey> tags) : base(key, tags) { Level = level; }
        public SelectableLevel Level { get; }
        public string GetNumberlessPlanetName()
        {
            string name = Level != null ? Level.PlanetName ?? string.Empty : TypedKey.Key;
            int i = 0;
            while (i < name.Length && (char.IsDigit(name[i]) || name[i] == ' ')) i++;
            return name.Substring(i);
        }
        public string GetConfigName() => new string(GetNumberlessPlanetName().Where(char.IsLetterOrDigit).ToArray());
    }

    public sealed class DawnDungeonInfo : TaggedInfo<DawnDungeonInfo>
    {
        internal DawnDungeonInfo(NamespacedKey<DawnDungeonInfo> key, DunGen.Graph.DungeonFlow flow, IEnumerable<NamespacedKey> tags) : base(key, tags) { DungeonFlow = flow; }
        public DunGen.Graph.DungeonFlow DungeonFlow { get; }
    }

    public sealed class SpawnWeightContext
    {
        public SpawnWeightContext(DawnMoonInfo moon, DawnDungeonInfo dungeon) { Moon = moon; Dungeon = dungeon; }
        public SpawnWeightContext(DawnMoonInfo moon, DawnDungeonInfo dungeon, object weather) : this(moon, dungeon) { }
        public DawnMoonInfo Moon { get; }
        public DawnDungeonInfo Dungeon { get; }
    }

    /// <summary>The library's info for a level or an interior, as its weight tables see them.</summary>
    public static class DawnInfoExtensions
    {
        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level) => DawnLib.MoonFor(level);
        public static DawnDungeonInfo GetDawnInfo(this DunGen.Graph.DungeonFlow flow) => DawnLib.DungeonFor(flow);
    }

    public interface IWeighted
    {
        int GetWeight();
    }

    public interface IContextualWeighted<TContext>
    {
        int GetWeight(TContext context);
    }

    public sealed class WeightTableBuilder<TBase, TContext> where TBase : INamespaced
    {
        internal IWeighted Global;
        public WeightTableBuilder<TBase, TContext> SetGlobalWeight(IWeighted weight) { Global = weight; return this; }
        public WeightTableBuilder<TBase, TContext> SetGlobalWeight(int weight) { Global = new FixedWeight(weight); return this; }

        internal int Evaluate(TContext context)
        {
            if (Global is IContextualWeighted<TContext> contextual && context != null) return contextual.GetWeight(context);
            return Global?.GetWeight() ?? 0;
        }

        private sealed class FixedWeight : IWeighted
        {
            private readonly int _weight;
            public FixedWeight(int weight) { _weight = weight; }
            public int GetWeight() => _weight;
        }
    }

    public enum EnemyLocation { Inside, Outside, Daytime }

    public sealed class EnemyInfoBuilder
    {
        internal readonly Dictionary<EnemyLocation, WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>> Locations = new Dictionary<EnemyLocation, WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>>();
        internal string BestiaryText;
        internal string NameKeyword;
        internal readonly List<NamespacedKey> Tags = new List<NamespacedKey>();

        public sealed class EnemyLocationBuilder
        {
            internal readonly WeightTableBuilder<DawnMoonInfo, SpawnWeightContext> Table = new WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>();
            public EnemyLocationBuilder SetWeights(Action<WeightTableBuilder<DawnMoonInfo, SpawnWeightContext>> callback) { callback(Table); return this; }
        }

        private EnemyInfoBuilder Define(EnemyLocation where, Action<EnemyLocationBuilder> callback)
        {
            var location = new EnemyLocationBuilder();
            callback(location);
            Locations[where] = location.Table;
            return this;
        }
        public EnemyInfoBuilder DefineInside(Action<EnemyLocationBuilder> callback) => Define(EnemyLocation.Inside, callback);
        public EnemyInfoBuilder DefineOutside(Action<EnemyLocationBuilder> callback) => Define(EnemyLocation.Outside, callback);
        public EnemyInfoBuilder DefineDaytime(Action<EnemyLocationBuilder> callback) => Define(EnemyLocation.Daytime, callback);
        public EnemyInfoBuilder CreateBestiaryNode(string text) { BestiaryText = text; return this; }
        public EnemyInfoBuilder CreateNameKeyword(string word) { NameKeyword = word; return this; }
        public EnemyInfoBuilder AddTags(params NamespacedKey[] tags) { Tags.AddRange(tags); return this; }
        public EnemyInfoBuilder AddTags(IEnumerable<NamespacedKey> tags) { Tags.AddRange(tags); return this; }
    }

    public sealed class DawnEnemyInfo : TaggedInfo<DawnEnemyInfo>
    {
        internal DawnEnemyInfo(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, EnemyInfoBuilder builder) : base(key, builder.Tags)
        {
            EnemyType = enemyType;
            Builder = builder;
        }
        public EnemyType EnemyType { get; }
        internal EnemyInfoBuilder Builder { get; }
        public TerminalNode BestiaryNode { get; internal set; }
        public TerminalKeyword NameKeyword { get; internal set; }
        public bool HasLocation(EnemyLocation location) => Builder.Locations.ContainsKey(location);

        /// <summary>The weight at the given location for a moon and interior, as the builder's table gives it.</summary>
        public int GetWeight(EnemyLocation location, SpawnWeightContext context)
            => Builder.Locations.TryGetValue(location, out var table) ? Math.Max(0, table.Evaluate(context)) : 0;
    }

    public static class DawnLib
    {
        public const string PLUGIN_GUID = "com.github.teamxiaolan.dawnlib";
        private static readonly Dictionary<NamespacedKey, DawnEnemyInfo> s_Enemies = new Dictionary<NamespacedKey, DawnEnemyInfo>();
        public static IReadOnlyDictionary<NamespacedKey, DawnEnemyInfo> Enemies => s_Enemies;

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }

        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType enemyType, Action<EnemyInfoBuilder> callback)
        {
            var builder = new EnemyInfoBuilder();
            callback?.Invoke(builder);
            var info = new DawnEnemyInfo(key, enemyType, builder);
            s_Enemies[key] = info;
            ApplyToTerminal(info);
            ApplyWeights(RoundManager.Instance);
            return info;
        }

        /// <summary>The moon info for a level: its key from the planet name, tags as the library knows them.</summary>
        public static DawnMoonInfo MoonFor(SelectableLevel level)
        {
            if (level == null) return null;
            string planet = new DawnMoonInfo(NamespacedKey<DawnMoonInfo>.Vanilla("unknown"), level, null).GetConfigName().ToLowerInvariant();
            var key = NamespacedKey<DawnMoonInfo>.Vanilla(planet);
            var tags = new List<NamespacedKey>();
            if (key.Equals(MoonKeys.Company)) tags.Add(Tags.Company);
            if (key.Equals(MoonKeys.Rend) || key.Equals(MoonKeys.Dine) || key.Equals(MoonKeys.Titan) || key.Equals(MoonKeys.Artifice) || key.Equals(MoonKeys.Embrion)) tags.Add(Tags.Paid);
            return new DawnMoonInfo(key, level, tags);
        }

        /// <summary>The interior info for a dungeon flow, keyed by the flow's name.</summary>
        public static DawnDungeonInfo DungeonFor(DunGen.Graph.DungeonFlow flow)
        {
            if (flow == null) return null;
            string name = (flow.name ?? string.Empty).ToLowerInvariant();
            var key = NamespacedKey<DawnDungeonInfo>.Vanilla(name);
            var tags = new List<NamespacedKey>();
            if (key.Equals(DungeonKeys.FacilityFlow)) tags.Add(Tags.Industrial);
            if (key.Equals(DungeonKeys.MansionFlow)) tags.Add(Tags.Gothic);
            if (key.Equals(DungeonKeys.MineshaftFlow)) tags.Add(Tags.Cavern);
            return new DawnDungeonInfo(key, flow, tags);
        }

        internal static void ApplyToTerminal(DawnEnemyInfo info)
        {
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal == null) return;
            if (info.Builder.BestiaryText != null && !terminal.enemyFiles.Contains(info.BestiaryNode))
            {
                info.BestiaryNode ??= ScriptableObject.CreateInstance<TerminalNode>();
                info.BestiaryNode.name = info.EnemyType.enemyName + "File";
                info.BestiaryNode.creatureName = info.EnemyType.enemyName;
                info.BestiaryNode.displayText = info.Builder.BestiaryText;
                info.BestiaryNode.creatureFileID = terminal.enemyFiles.Count;
                terminal.enemyFiles.Add(info.BestiaryNode);
            }
            if (info.Builder.NameKeyword != null && !terminal.terminalNodes.allKeywords.Contains(info.NameKeyword))
            {
                info.NameKeyword ??= ScriptableObject.CreateInstance<TerminalKeyword>();
                info.NameKeyword.name = info.Builder.NameKeyword;
                info.NameKeyword.word = info.Builder.NameKeyword;
                info.NameKeyword.specialKeywordResult = info.BestiaryNode;
                terminal.terminalNodes.allKeywords = terminal.terminalNodes.allKeywords.Append(info.NameKeyword).ToArray();
            }
        }

        /// <summary>Writes every defined enemy's weight for the round's moon and interior into each level's spawn lists.</summary>
        internal static void ApplyWeights(RoundManager round)
        {
            StartOfRound start = StartOfRound.Instance;
            if (start == null) return;
            DunGen.Graph.DungeonFlow flow = round != null && round.dungeonGenerator != null ? round.dungeonGenerator.Generator.DungeonFlow : null;
            DawnDungeonInfo dungeon = DungeonFor(flow);
            foreach (SelectableLevel level in start.levels)
            {
                var context = new SpawnWeightContext(MoonFor(level), dungeon);
                foreach (DawnEnemyInfo info in s_Enemies.Values)
                {
                    Set(level.Enemies, info, EnemyLocation.Inside, context);
                    Set(level.OutsideEnemies, info, EnemyLocation.Outside, context);
                    Set(level.DaytimeEnemies, info, EnemyLocation.Daytime, context);
                }
            }
        }

        private static void Set(List<SpawnableEnemyWithRarity> list, DawnEnemyInfo info, EnemyLocation location, SpawnWeightContext context)
        {
            if (!info.HasLocation(location)) return;
            SpawnableEnemyWithRarity entry = list.FirstOrDefault(e => e.enemyType == info.EnemyType);
            if (entry == null) list.Add(entry = new SpawnableEnemyWithRarity(info.EnemyType, 0));
            entry.rarity = info.GetWeight(location, context);
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
    internal static class LoadNewLevelPatch
    {
        private static void Postfix(RoundManager __instance)
        {
            foreach (DawnEnemyInfo info in DawnLib.Enemies.Values) DawnLib.ApplyToTerminal(info);
            DawnLib.ApplyWeights(__instance);
        }
    }

    [BepInPlugin(DawnLib.PLUGIN_GUID, "DawnLib", "1.0.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony(DawnLib.PLUGIN_GUID).PatchAll(typeof(DawnLibPlugin).Assembly);
            Logger.LogInfo("DawnLib ready: enemy definitions go into the moons' spawn lists and the terminal.");
        }
    }
}

namespace Dawn.Utils
{
    /// <summary>The library's helper namespace that parts import; the moon-name helpers they call stand on DawnMoonInfo.</summary>
    public static class DawnUtils { }
}
