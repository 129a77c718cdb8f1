/*
 * Checks how the loaded plugin changes a creature's health and hits. It covers which events make a
 * spawned creature's maximum follow the local player's level, how hits each way are scaled, and
 * how later health recomputes keep the creature's share. Every test builds on Game's constructor:
 * level 30, the local player alone, and changed settings undone afterwards. Creatures come from
 * Host.Spawn, so the plugin's Start patches run on them.
 */
using HarmonyLib;
using PassiveTree;
using UnityEngine;
using Valheiman.Api;
using Xunit;

public class FightTests : Game
{
    [Fact]
    public void Creature_follows_the_strongest_level_and_only_rises_once_engaged_or_wounded()
    {
        Progression.Level = 70;
        Character fresh = Host.Spawn("Greydwarf", 10f), wounded = Host.Spawn("Greydwarf", 10f);
        Host.Hit(wounded, null, 100f);
        // Both spawned at level 70 but are targeted at level 10: the wounded one keeps the figure
        // it got at 70 (1365), while the fresh one takes the lower 64.8.
        Progression.Level = 10;
        Target(fresh);
        Target(wounded);
        Assert.Equal(64.8, fresh.GetMaxHealth(), 1);
        Assert.Equal(1365f, wounded.GetMaxHealth());
        Progression.Level = 30;
        Target(fresh);
        Assert.Equal(127.5f, fresh.GetMaxHealth());
        // Dropping back to 10 and targeting again leaves 127.5, so once raised the maximum does
        // not fall.
        Progression.Level = 10;
        Target(fresh);
        Assert.Equal(127.5f, fresh.GetMaxHealth());
    }

    [Theory]
    [InlineData("player", 127.5)]
    [InlineData("zero", 40)]
    [InlineData("dodged", 40)]
    [InlineData("creature", 40)]
    public void Only_a_players_damaging_hit_engages(string hit, float health)
    {
        // Spawned at 150 m, beyond the 100 m Player radius default, it keeps its vanilla 40.
        // Moving it to 10 m afterwards brings no fresh spawn, so only the hit can raise it.
        Character creature = Host.Spawn("Greydwarf", 150f);
        creature.transform.position = new Vector3(10f, 0f, 0f);
        // The stub's RPC_Damage skips a dodgeable hit on a dodge-invincible creature, so this case
        // lands nothing.
        creature.m_dodgeInvincible = hit == "dodged";
        creature.RPC_Damage(0L, new HitData
        {
            m_damage = { m_slash = hit == "zero" ? 0f : 10f },
            m_dodgeable = true,
            m_attacker = hit == "creature" ? Host.Spawn("Troll", 150f) : Player.m_localPlayer,
        });
        Assert.Equal(health, creature.GetMaxHealth());
    }

    [Fact]
    public void Guard_cuts_hits_on_the_creature_and_strength_raises_its_hits_on_the_local_player()
    {
        Progression.Level = 70;
        Character creature = Host.Spawn("Greydwarf", 10f);
        // 50 of 100 and 30 from 20 match the caps in the startup summary: defence at most 50 % and
        // damage at most ×1.5.
        Assert.Equal(50f, Host.Hit(creature, Player.m_localPlayer, 100f));
        Assert.Equal(30f, Host.Hit(Player.m_localPlayer, creature, 20f));
        // The same hit on a second player lands unscaled, so the raise applies only against the
        // local player.
        Assert.Equal(20f, Host.Hit(Host.AddPlayer(default), creature, 20f));

        Harmony harmony = new("tests.cancel");
        // A prefix placed first that cancels the call; the assert below checks that the cancelled
        // hit's damage is still 100, unscaled.
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)), new HarmonyMethod(typeof(FightTests), nameof(Cancel)) { priority = Priority.First });
        HitData hit = new() { m_damage = { m_slash = 100f }, m_attacker = Player.m_localPlayer };
        try { creature.RPC_Damage(0L, hit); }
        finally { harmony.UnpatchAll("tests.cancel"); }
        Assert.Equal(100f, hit.GetTotalDamage());

        // With the ZDO not local, IsOwner is false: the creature's hits still rise to 30, but the
        // player's hit lands in full.
        creature.m_nview.GetZDO().m_local = false;
        Assert.Equal(30f, Host.Hit(Player.m_localPlayer, creature, 20f));
        Assert.Equal(100f, Host.Hit(creature, Player.m_localPlayer, 100f));
    }

    private static bool Cancel() => false;

    [Theory]
    [InlineData("SetLevel", false, 114.9, 114.9, 13.9)]
    [InlineData("Ensure", false, 77.5, 77.5, 10.3)]
    [InlineData("Ensure", true, 127.5, 102, 10)]
    [InlineData("SetupMaxHealth", true, 40, 32, 10)]
    public void Recomputed_health_keeps_its_share_and_the_stored_level(string recompute, bool wounded, double maximum, double health, double landed)
    {
        Character creature = Host.Spawn("Greydwarf", 10f);
        // In both wounded rows health ends at 80 % of the new maximum (102 of 127.5, 32 of 40), so
        // the share left is carried through the recompute.
        if (wounded) Host.Hit(creature, null, 51f);
        // Changed after spawn and before the recompute, so each row shows whether the new setting
        // reaches the recomputed maximum.
        Set("General", "Player damage per second", "30:10");
        switch (recompute)
        {
            case "SetLevel": creature.SetLevel(2); break;
            case "Ensure": EnemyDifficulty.Ensure(creature); break;
            case "SetupMaxHealth": creature.SetupMaxHealth(); break;
        }
        Assert.Equal(maximum, creature.GetMaxHealth(), 1);
        Assert.Equal(health, creature.GetHealth(), 1);
        Assert.Equal(landed, Host.Hit(creature, null, 20f), 1);
    }
}
