/*
 * Checks how a spawned creature's maximum health and the damage it deals and takes are adjusted.
 * The inputs are creature class, stars, rolled rarity, config and the level of the strongest
 * living player nearby. Other tests cover creatures left at prefab values because of a mark or
 * taming, bosses scaled at once versus others waiting for a player, a stored level that survives
 * level changes, settings that apply to later spawns, and one log line per adjustment. Each test
 * sets Progression.Level or config through Set, then drives Host to spawn creatures and land hits.
 */
using PassiveTree;
using UnityEngine;
using Valheiman.Api;
using Xunit;

public class SpawnTests : Game
{
    /// <summary>
    /// Health scales by rarity on top of the Common value: Greydwarf at level 30 has 127.5, so
    /// Magic gives 127.5 × 1.2 = 153, Rare × 1.4 = 178.5 and Legendary × 1.6 = 204. A 20-point
    /// player hit lands as 20 up to level 30, 25 at level 50 and 30 at level 70.
    /// </summary>
    [Theory]
    [InlineData("Skeleton", 1, ItemRarity.Common, 30, 156.15, 20)] // heavier than the lightest ordinary: longer fight
    [InlineData("Neck", 1, ItemRarity.Common, 30, 42.5, 20)] // fodder
    [InlineData("Greydwarf_Elite", 1, ItemRarity.Common, 30, 382.5, 20)] // elite
    [InlineData("Troll", 1, ItemRarity.Common, 30, 958.1, 20)] // giant; guard under its cap
    [InlineData("Greydwarf", 3, ItemRarity.Common, 30, 191.6, 20)] // two stars
    [InlineData("Greydwarf", 1, ItemRarity.Magic, 30, 153, 20)]
    [InlineData("Greydwarf", 1, ItemRarity.Rare, 30, 178.5, 20)]
    [InlineData("Greydwarf", 1, ItemRarity.Legendary, 30, 204, 20)]
    [InlineData("Greydwarf", 30, ItemRarity.Legendary, 70, 5460, 30)] // time and damage at their caps
    [InlineData("Greydwarf", 1, ItemRarity.Common, 50, 847.5, 25)] // one damage step
    public void Spawned_creature_is_scaled_by_class_stars_rarity_and_level(string prefab, int stars, ItemRarity rarity, int level, double health, double landed)
    {
        Progression.Level = level;
        Character creature = Host.Spawn(prefab, 10f, stars);
        // The rarity is written before Start runs, so the health computed there includes it.
        CreatureRarity.Rolled[creature] = rarity;
        creature.Start();
        // Compared to one decimal place, because the expected values are rounded.
        Assert.Equal(health, creature.GetMaxHealth(), 1);
        Assert.Equal(landed, Host.Hit(Player.m_localPlayer, creature, 20f), 1);
    }

    /// <summary>
    /// Each mark leaves the creature at its prefab's health, and a 10-point hit from it reaches the
    /// player unchanged.
    /// </summary>
    [Theory]
    [InlineData("Greyling", "")] // Meadows home
    [InlineData("Greydwarf", "tamed")]
    [InlineData("Greydwarf", "pt.halls.run")]
    [InlineData("Greydwarf", "pt.minion.stage")]
    [InlineData("Greydwarf", "MinionLife")]
    [InlineData("Greydwarf", "StarterStaves")]
    [InlineData("Greydwarf", "RarityMods2")]
    [InlineData("Greydwarf", "RarityMods3")]
    [InlineData("Greydwarf", "MonolithBoss")]
    [InlineData("Greydwarf", "FirstSwarm")]
    public void Ineligible_creature_is_left_or_restored(string prefab, string mark)
    {
        Character creature = Host.Spawn(prefab, 10f);
        ZDO zdo = creature.m_nview.GetZDO();
        switch (mark)
        {
            case "tamed": creature.m_tamed = true; break;
            // ZDO keys are hashed with GetStableHashCode, and even a stored 0 for the minion stage
            // counts as a mark.
            case "pt.halls.run": zdo.Set(mark.GetStableHashCode(), "run"); break;
            case "pt.minion.stage": zdo.Set(mark.GetStableHashCode(), 0); break;
            case "MinionLife": MinionLife.Minions.Add(creature); break;
            case "StarterStaves": StarterStaves.Sown.Add(creature); break;
            case "RarityMods2": RarityMods2.Halves.Add(creature); break;
            case "RarityMods3": RarityMods3.Minions.Add(creature); break;
            case "MonolithBoss": MonolithBoss.Minions.Add(creature); break;
            case "FirstSwarm": creature.gameObject.AddComponent<FirstSwarm>(); break;
        }
        creature.Start();
        // The prefab's own m_health is the reference, so any scaling at all fails this check.
        Assert.Equal(ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>().m_health, creature.GetMaxHealth());
        Assert.Equal(10f, Host.Hit(creature, Player.m_localPlayer, 10f));
    }

    [Fact]
    public void Boss_scales_at_once_others_wait_for_a_player_and_a_stored_level_is_reapplied()
    {
        // With a multiplier of 3 the boss has 7500 health right after spawning, while its hits on
        // the player and the player's hits on it stay unscaled.
        Set("General", "Boss health multiplier", 3f);
        Character boss = Host.Spawn("gd_king", 500f);
        Assert.Equal(7500f, boss.GetMaxHealth());
        Assert.Equal(100f, Host.Hit(boss, Player.m_localPlayer, 100f));
        Assert.Equal(20f, Host.Hit(Player.m_localPlayer, boss, 20f));

        // Spawned 150 units away, the Greydwarf keeps its base 40 until it is moved near the
        // player and targeted, and then it scales to 127.5.
        Character far = Host.Spawn("Greydwarf", 150f);
        Assert.Equal(40f, far.GetMaxHealth());
        far.transform.position = new Vector3(10f, 0f, 0f);
        Target(far);
        Assert.Equal(127.5f, far.GetMaxHealth());

        Character stored = Host.Spawn("Greydwarf", 10f);
        // Start runs again after the level is raised to 70, yet health stays at 127.5, so the
        // level used at first scaling is reused.
        Progression.Level = 70;
        stored.Start();
        Assert.Equal(127.5f, stored.GetMaxHealth());
    }

    [Theory]
    [InlineData("", 1365)]
    [InlineData("dead", 127.5)]
    [InlineData("teleporting", 127.5)]
    [InlineData("far", 127.5)]
    public void Strongest_living_nearby_player_sets_the_level(string state, float health)
    {
        // A second player 5 units away is raised to level 70 by making it local while Update runs,
        // and the real local player is then set back to level 30.
        Player local = Player.m_localPlayer, other = Host.AddPlayer(new Vector3(0f, 0f, 5f));
        Player.m_localPlayer = other;
        Progression.Level = 70;
        other.Update();
        Player.m_localPlayer = local;
        Progression.Level = 30;
        if (state == "dead") Host.Hit(other, null, 1000f);
        other.m_teleporting = state == "teleporting";
        if (state == "far") other.transform.position = new Vector3(500f, 0f, 0f);
        // A healthy nearby level-70 player gives 1365, while a dead, teleporting or distant one
        // falls back to the level-30 value of 127.5.
        Assert.Equal(health, Host.Spawn("Greydwarf", 10f).GetMaxHealth());
    }

    [Theory]
    [InlineData("Classes", "Ordinary prefabs", "Skeleton", "Skeleton", 156.15, 127.5)]
    [InlineData("Classes", "Excluded prefabs", "Greydwarf", "Greydwarf", 127.5, 40)]
    [InlineData("General", "Player damage per second", "30:34", "Greydwarf", 127.5, 255)]
    [InlineData("General", "Player damage per second", "level:dps", "Greydwarf", 127.5, 40)]
    public void Changed_setting_applies_to_the_next_creature(string section, string key, string value, string prefab, double before, double after)
    {
        // Listing Skeleton as Ordinary drops it to 127.5, and excluding Greydwarf returns it to
        // 40. The pair 30:34 lifts it to 255, while an unparsable pair logs the error and leaves
        // 40.
        Assert.Equal(before, Host.Spawn(prefab, 10f).GetMaxHealth(), 1);
        Set(section, key, value);
        Assert.Equal(after, Host.Spawn(prefab, 10f).GetMaxHealth(), 1);
        Assert.Equal(value == "level:dps", Log.ToString().Contains("[Error  :ObviZa] \"Player damage per second\" has no valid level:dps pairs; health is left to Path of Valheiman."));
    }

    [Fact]
    public void Each_health_adjustment_logs_one_line_when_logging_is_on()
    {
        Set("General", "Log health adjustments", true);
        Character creature = Host.Spawn("Greydwarf", 10f);
        Host.Hit(creature, Player.m_localPlayer, 10f);
        Assert.Equal("[Info   :ObviZa] Greydwarf | Ordinary | player level 30 | PoV HP 40.0 → 127.5 | defence 50 % | damage ×1.00 | target 15s | fraction 100.0 %\n", Log.ToString());
        Set("General", "Log health adjustments", false);
        Host.Spawn("Greydwarf", 10f);
        // After logging is switched off, the second spawn adds no line, so exactly one line holds
        // "PoV HP".
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("PoV HP"));
    }
}
