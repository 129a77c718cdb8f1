/*
 * Checks what loading leaves behind: the summary Awake logs, the default settings, Harmony patches
 * owned by the plugin's GUID, and a clamped range. It also checks how Start reads the preset
 * health multiplier from the PovGuid plugin, or warns without it. Startup holds the console text
 * captured once during Host.Load, before any test clears Log.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree;
using BepInEx;
using Xunit;

public class LoadTests : Game
{
    [Fact]
    public void Awake_binds_the_settings_installs_the_patches_and_logs_the_summary()
    {
        Assert.Contains("[Info   :ObviZa] Fight time 5–15s fodder, 15–30s ordinary, 45–90s elite, 90–180s giant; 57 listed, 8 excluded; defence ≤50 %, damage +25 %/30 levels ≤×1.5; radius 100m.", Startup);
        Assert.DoesNotContain("Error", Startup);
        Assert.Equal(100f, Entry<float>("General", "Player radius").Value);
        Assert.Equal("1:3,10:7,30:17,50:113,70:182,180:196,200:200", Entry<string>("General", "Player damage per second").Value);
        Assert.True(Entry<bool>("Classes", "Leave Meadows creatures").Value);
        Assert.Equal(180f, Entry<float>("Fight time", "Giant longest seconds").Value);

        MethodBase[] patched =
        {
            AccessTools.Method(typeof(Character), nameof(Character.Start)), AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Start)),
            AccessTools.Method(typeof(Player), nameof(Player.Update)), AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)),
            AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)), AccessTools.Method(typeof(Character), nameof(Character.SetupMaxHealth)),
            AccessTools.Method(typeof(Character), nameof(Character.SetLevel)), AccessTools.Method(typeof(EnemyDifficulty), nameof(EnemyDifficulty.Ensure)),
        };
        // Harmony lists each patch's owner by its Harmony id; this requires the plugin's GUID
        // among the owners of every one of the eight methods.
        Assert.All(patched, method => Assert.Contains(Guid, Harmony.GetPatchInfo(method).Owners));
        Assert.Equal(127.5, Host.Spawn("Greydwarf", 10f).GetMaxHealth(), 1);
        Set("Defence", "Largest damage reduction", 5f);
        // The value set is 5, and the entry's range clamps it to 0.9.
        Assert.Equal(0.9f, Entry<float>("Defence", "Largest damage reduction").Value);
    }

    [Fact]
    public void Start_uses_the_preset_entry_or_warns_when_it_is_missing()
    {
        Assert.DoesNotContain("was not found", Startup);
        Set("7. Enemy difficulty", "Preset enemy health multiplier", 2f, PovGuid);
        // Doubling the preset multiplier doubles the 127.5 a Greydwarf gets at level 30 to 255.
        Assert.Equal(255.0, Host.Spawn("Greydwarf", 10f).GetMaxHealth(), 1);

        PluginInfo pov = Chainloader.PluginInfos[PovGuid];
        // Under the PovGuid key now sits the plugin itself, whose config lacks the preset entry.
        // Rerunning Start then takes the missing-entry path, and finally restores the real table
        // entry.
        Chainloader.PluginInfos[PovGuid] = Chainloader.PluginInfos[Guid];
        try { Chainloader.PluginInfos[Guid].Instance.gameObject.SendMessage("Start"); }
        finally { Chainloader.PluginInfos[PovGuid] = pov; }
        Assert.Contains("[Warning:ObviZa] Path of Valheiman's \"Preset enemy health multiplier\" was not found", Log.ToString());
    }
}
