// The host's part: Valheim and BepInEx can't run here, so this does what they would and no more.
// Host loads the PovGuid stand-in and then the plugin as the loader does (component added, which
// runs Awake; registered in Chainloader.PluginInfos; then Start), sets up a few prefabs and the
// local player, and spawns creatures. Main takes a player level and prefab names, spawns each
// near the player, and prints its health before and after and what one hit each way lands; a
// SECTION/KEY=VALUE between them changes a text setting for the creatures after it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using PassiveTree;
using UnityEngine;
using Valheiman.Api;
using Biome = Heightmap.Biome;

public static class Host
{
    public static void Load(int level)
    {
        List<GameObject> plugins = new();
        foreach (Assembly assembly in new[] { typeof(PovPlugin).Assembly, Assembly.Load("Plugin") })
            foreach (Type type in assembly.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() is { } meta)
                {
                    GameObject holder = new(meta.GUID);
                    Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)holder.AddComponent(type) };
                    plugins.Add(holder);
                }
        foreach (GameObject holder in plugins) holder.SendMessage("Start");

        new GameObject("_NetScene").AddComponent<ZNetScene>();
        Prefab("Greyling", 20f, Biome.Meadows);
        Prefab("Boar", 10f, Biome.Meadows);
        Prefab("Eikthyr", 500f, Biome.Meadows, boss: true);
        Prefab("Neck", 5f, Biome.BlackForest, typeof(Character));
        Prefab("Greydwarf", 40f, Biome.BlackForest);
        Prefab("Skeleton", 60f, Biome.BlackForest);
        Prefab("Greydwarf_Elite", 150f, Biome.BlackForest);
        Prefab("Troll", 600f, Biome.BlackForest);
        Prefab("gd_king", 2500f, Biome.BlackForest, boss: true);
        Prefab("Draugr", 100f, Biome.Swamp);
        Prefab("Wolf", 80f, Biome.Mountain, typeof(Character));
        Prefab("Goblin", 175f, Biome.Plains);

        Player.m_localPlayer = AddPlayer(default);
        Progression.Level = level;
    }

    /// <summary>
    /// A living player with 1000 health at this position.
    /// </summary>
    public static Player AddPlayer(Vector3 position)
    {
        GameObject holder = new("Player");
        holder.transform.position = position;
        holder.AddComponent<ZNetView>();
        Player player = holder.AddComponent<Player>();
        player.m_health = 1000f;
        player.SetupMaxHealth();
        return player;
    }

    private static void Prefab(string name, float health, Biome home, Type type = null, bool boss = false)
    {
        GameObject prefab = new(name);
        prefab.AddComponent<ZNetView>();
        Character character = (Character)prefab.AddComponent(type ?? typeof(Humanoid));
        character.m_health = health;
        character.m_boss = boss;
        prefab.AddComponent<MonsterAI>();
        RaidLevels.Homes[name] = home;
        ZNetScene.instance.m_prefabs.Add(prefab);
    }

    /// <summary>
    /// Spawns the prefab this many metres from the local player, as the game's spawners do: a
    /// copy of the prefab, its level set when it has stars, then Start.
    /// </summary>
    public static Character Spawn(string prefab, float distance, int level = 1)
    {
        GameObject spawned = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab));
        spawned.transform.position = new Vector3(distance, 0f, 0f);
        Character creature = spawned.GetComponent<Character>();
        if (level > 1) creature.SetLevel(level);
        creature.Start();
        return creature;
    }

    /// <summary>
    /// Sends a hit of this much slash damage and returns what it took off the target's health.
    /// </summary>
    public static float Hit(Character target, Character attacker, float damage)
    {
        float before = target.GetHealth();
        target.RPC_Damage(0L, new HitData { m_damage = { m_slash = damage }, m_attacker = attacker });
        return before - target.GetHealth();
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int level))
        {
            Console.WriteLine("usage: example PLAYER_LEVEL PREFAB|SECTION/KEY=VALUE...");
            return 2;
        }
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Host.Load(level);
        ConfigFile config = Chainloader.PluginInfos["calvetro.obviza"].Instance.Config;
        config.Bind("General", "Log health adjustments", false).Value = true;
        Player player = Player.m_localPlayer;
        for (int i = 1; i < args.Length; i++)
        {
            // SECTION/KEY=VALUE changes a text setting while the game runs, as an edit of the config would.
            if (args[i].Split('=', 2) is [var name, var value] && name.Split('/') is [var section, var key])
            {
                if (config.TryGetEntry(section, key, out ConfigEntry<string> entry)) entry.Value = value;
                else Console.WriteLine($"{name}: not a text setting");
            }
            else if (ZNetScene.instance.GetPrefab(args[i]) is not { } prefab)
                Console.WriteLine($"{args[i]}: not a prefab here");
            else
            {
                float vanilla = prefab.GetComponent<Character>().m_health;
                Character creature = Host.Spawn(args[i], 10f);
                Console.WriteLine($"{args[i]}: health {vanilla:0.#} before, {creature.GetMaxHealth():0.#} after");
                Console.WriteLine($"  the player hits it for 100: {Host.Hit(creature, player, 100f):0.#} lands, {creature.GetHealth():0.#}/{creature.GetMaxHealth():0.#} left");
                Console.WriteLine($"  it hits the player for 20: {Host.Hit(player, creature, 20f):0.#} lands, {player.GetHealth():0.#}/{player.GetMaxHealth():0.#} left");
            }
        }
        return 0;
    }
}
