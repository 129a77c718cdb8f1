// Stand-in for the PovGuid plugin, another mod the plugin depends on, which isn't served here: a
// plugin under its GUID that binds the preset health setting, the local player's level, the level
// and biome tables, and the marks that mod puts on creatures. Each answers from what was set: a
// mark is a creature in that mark's set, and a home is the species' biome in RaidLevels.Homes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;

namespace Valheiman.Api
{
    public static class Progression
    {
        /// <summary>
        /// The local player's level.
        /// </summary>
        public static int Level { get; set; }
    }
}

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "PovGuid stand-in", "1.0.0")]
    public sealed class PovPlugin : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("7. Enemy difficulty", "Preset enemy health multiplier", 1f,
            new ConfigDescription("Enemy health multiplier of the chosen difficulty preset.", new AcceptableValueRange<float>(0.1f, 10f)));
    }

    public enum ItemRarity { Common, Magic, Rare, Unique, Legendary }

    public static class EnemyDifficulty
    {
        public static bool IsWild(Character c) => !c.m_tamed;

        /// <summary>
        /// Rebuilds the creature's health from its vanilla health and level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Ensure(Character c) => c.SetupMaxHealth();
    }

    public static class BiomeLevels
    {
        public static int Of(Heightmap.Biome biome) => biome switch
        {
            Heightmap.Biome.Meadows => 1,
            Heightmap.Biome.BlackForest => 10,
            Heightmap.Biome.Swamp => 30,
            Heightmap.Biome.Mountain => 50,
            _ => 70,
        };
    }

    public static class RaidLevels
    {
        /// <summary>
        /// Home biome by prefab; a species not listed lives in the Meadows.
        /// </summary>
        public static readonly Dictionary<string, Heightmap.Biome> Homes = new();
        public static int SpeciesLevel(string prefab) => BiomeLevels.Of(Homes.GetValueOrDefault(prefab));
    }

    public static class CreatureRarity
    {
        public static readonly Dictionary<Character, ItemRarity> Rolled = new();
        public static ItemRarity Of(Character c) => Rolled.GetValueOrDefault(c);
    }

    public static class MinionLife
    {
        public static readonly HashSet<Character> Minions = new();
        public static bool IsActive(Character c) => Minions.Contains(c);
    }

    public static class StarterStaves
    {
        public static readonly HashSet<Character> Sown = new();
        public static bool IsSown(Character c) => Sown.Contains(c);
    }

    public static class RarityMods2
    {
        public static readonly HashSet<Character> Halves = new();
        public static bool IsHalf(Character c) => Halves.Contains(c);
    }

    public static class RarityMods3
    {
        public static readonly HashSet<Character> Minions = new();
        public static bool IsMinion(Character c) => Minions.Contains(c);
    }

    public static class MonolithBoss
    {
        public static readonly HashSet<Character> Minions = new();
        public static bool IsMinion(Character c) => Minions.Contains(c);
    }

    /// <summary>
    /// Sits on a creature of the first swarm.
    /// </summary>
    public sealed class FirstSwarm : UnityEngine.MonoBehaviour
    {
    }
}
