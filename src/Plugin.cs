/*
 * Makes wild monsters tougher so a fight lasts a target number of seconds against the expected
 * damage per second of the strongest living player nearby, and makes them hit harder against
 * players well above their home level. Patches on spawn, AI update and incoming damage find that
 * level and call Scale, which keeps the reference level, health factor, guard and damage strength
 * in the creature's ZDO, and only on the peer that owns it. Mitigate reads guard and strength back
 * on every hit. Patches on SetupMaxHealth, SetLevel and the PovGuid plugin's Ensure notice when
 * health is recomputed and apply the stored level again, keeping an engaged or wounded creature's
 * maximum at least where it was. Awake must run before any patch because the static code reaches
 * settings through instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ObviZa;

[BepInPlugin(Guid, "ObviZa", "2.0.0")]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PovGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "calvetro.obviza";
    private const string PovGuid = "treextr.pathofvalheiman";
    private const string WiresGuid = "kajetan.valheim.wiresai";

    /// <summary>
    /// ZDO keys: ReferenceLevel is 0 when unscaled, -1 for a boss, otherwise the player level used;
    /// Factor is current maximum health over the health before scaling; Guard is the share of
    /// incoming damage removed; Strength multiplies the creature's damage against players.
    /// </summary>
    private static readonly int PlayerLevel = "obviza_player_level".GetStableHashCode();
    private static readonly int ReferenceLevel = "obviza_reference_level".GetStableHashCode();
    private static readonly int Factor = "obviza_multiplier".GetStableHashCode();
    private static readonly int Engaged = "obviza_engaged".GetStableHashCode();
    private static readonly int Guard = "obviza_guard".GetStableHashCode();
    private static readonly int Strength = "obviza_damage".GetStableHashCode();

    // Other mods' keys that mark a creature as one they own.
    private static readonly int Hall = "pt.halls.run".GetStableHashCode();
    private static readonly int HallMap = "pt.hmap.run".GetStableHashCode();
    private static readonly int Mirror = "pt.mirror.of".GetStableHashCode();
    private static readonly int MirrorBoss = "pt.mirror.boss.level".GetStableHashCode();
    private static readonly int MinionStage = "pt.minion.stage".GetStableHashCode();

    // Every health write sets both maximum and current health and refreshes the cached health.
    private static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character, float> CachedHealth = AccessTools.FieldRefAccess<Character, float>("m_lastHealth");
    /// <summary>
    /// Gives Observe the character behind a MonsterAI.
    /// </summary>
    private static readonly AccessTools.FieldRef<BaseAI, Character> AICharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    /// <summary>
    /// Checks from the PovGuid plugin that Eligible uses to skip creatures that plugin marks.
    /// </summary>
    private static readonly Func<Character, bool> IsSown = AccessTools.MethodDelegate<Func<Character, bool>>(AccessTools.Method("PassiveTree.StarterStaves:IsSown"));
    private static readonly Func<Character, bool> IsSplit = AccessTools.MethodDelegate<Func<Character, bool>>(AccessTools.Method(typeof(PassiveTree.RarityMods2), nameof(PassiveTree.RarityMods2.IsHalf)));

    /// <summary>
    /// The enum value doubles as the index into shortest and longest, so its order must match the
    /// names array in Awake.
    /// </summary>
    private enum Class { Fodder, Ordinary, Elite, Giant }

    /// <summary>
    /// Case-insensitive map from prefab to class; a prefab listed under two classes ends up in the
    /// class whose list refreshed last.
    /// </summary>
    private readonly Dictionary<string, Class> classes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache of the lightest vanilla health per class and home level, cleared whenever a class list
    /// changes; PositiveInfinity means no listed prefab matched.
    /// </summary>
    private readonly Dictionary<(Class, int), float> lightest = new();
    /// <summary>
    /// Kept sorted by level, so ExpectedDps can stop at the first knot at or above the level.
    /// </summary>
    private (int Level, float Dps)[] knots = Array.Empty<(int, float)>();
    /// <summary>
    /// Static so the static patch classes can reach the settings and caches.
    /// </summary>
    private static Plugin instance;

    private ConfigEntry<float> radius, bossFactor, perStar, magic, rare, unique, timeCap;
    private ConfigEntry<float> defenceCap, damageStep, damageLevels, damageCap;
    private ConfigEntry<bool> skipMeadows, logAdjustments;
    private ConfigEntry<string> dpsKnots;
    private ConfigEntry<float> presetHealth;
    private readonly ConfigEntry<float>[] shortest = new ConfigEntry<float>[4];
    private readonly ConfigEntry<float>[] longest = new ConfigEntry<float>[4];

    private void Awake()
    {
        // Set first, so later calls and patches never see a null instance.
        instance = this;
        Classes("Fodder", Class.Fodder, "Neck,Greyling,Leech,Blob,Deathsquito,SeekerBrood,Tick,Ulv,Surtling,Bat");
        Classes("Ordinary", Class.Ordinary, "Greydwarf,Greydwarf_Shaman,Skeleton,Skeleton_NoArcher,Skeleton_Swamps,Draugr,Draugr_Ranged,Ghost,Wolf,Hatchling,Fenring_Cultist,Goblin,GoblinArcher,GoblinShaman,Seeker,Charred_Melee,Charred_Archer,Charred_Twitcher,Charred_Mage,Volture,Greydwarf_Frozen,Greydwarf_Shaman_Frozen,Skeleton_DeepNorth");
        Classes("Elite", Class.Elite, "Greydwarf_Elite,Bjorn,Draugr_Elite,Wraith,Skeleton_Poison,BlobElite,Writhan,Fenring,GoblinBrute,SeekerBrute,FallenValkyrie,Asksvin,JotunWarrior,JotunWitch,ShadowPerson");
        Classes("Giant", Class.Giant, "Troll,Abomination,StoneGolem,Unbjorn,Gjall,Morgen,Morgen_NonSleeping,Moose,Barka");
        Fill(Bind("Classes", "Excluded prefabs", "Boar,Lox,Seal,Seal_Pup,Serpent,BonemawSerpent,Deer,Hare", "Creatures this mod never changes (passive animals and sea creatures by default)."), excluded);
        skipMeadows = Bind("Classes", "Leave Meadows creatures", true, "Creatures whose home is the Meadows keep Path of Valheiman's numbers.");

        string[] names = { "Fodder", "Ordinary", "Elite", "Giant" };
        float[] defaultShortest = { 5f, 15f, 45f, 90f }, defaultLongest = { 15f, 30f, 90f, 180f };
        // Four passes, one per Class value, in enum order.
        for (int i = 0; i < names.Length; i++)
        {
            shortest[i] = Bind("Fight time", names[i] + " shortest seconds", defaultShortest[i],
                "Seconds the lightest " + names[i].ToLowerInvariant() + " creature of a biome should last.", new AcceptableValueRange<float>(1f, 600f));
            longest[i] = Bind("Fight time", names[i] + " longest seconds", defaultLongest[i],
                "Seconds the heaviest " + names[i].ToLowerInvariant() + " creature may last; heavier ones in the class scale by the square root of their vanilla health between the two.", new AcceptableValueRange<float>(1f, 900f));
        }
        perStar = Bind("Fight time", "Extra per star", 0.10f, "Fight time added per star, as a share (0.1 = +10%).", new AcceptableValueRange<float>(0f, 1f));
        magic = Bind("Fight time", "Extra for magic", 0.20f, "Fight time added for a magic creature.", new AcceptableValueRange<float>(0f, 3f));
        rare = Bind("Fight time", "Extra for rare", 0.40f, "Fight time added for a rare creature.", new AcceptableValueRange<float>(0f, 3f));
        unique = Bind("Fight time", "Extra for unique", 0.60f, "Fight time added for a unique or legendary creature.", new AcceptableValueRange<float>(0f, 3f));
        // Example: giant longest 180 s with cap 2 means stars and rarity never push past 360 s.
        timeCap = Bind("Fight time", "Longest with bonuses", 2f, "Stars and rarity never make a fight longer than this many times the class's longest seconds.", new AcceptableValueRange<float>(1f, 10f));

        // A cap of 0.5 limits the health divisor in Scale to 1 / (1 − 0.5) = 2.
        defenceCap = Bind("Defence", "Largest damage reduction", 0.50f, "Half of the raise goes into a percentage reduction of every damage type the creature takes, up to this share; the rest goes into health.", new AcceptableValueRange<float>(0f, 0.9f));

        damageStep = Bind("Damage", "Extra per step", 0.25f, "Creature damage added per step the player is above the creature's home biome level.", new AcceptableValueRange<float>(0f, 2f));
        // Example: player 95, home 30, 30 levels per step gives floor(65 / 30) = 2 steps, so 1 +
        // 0.25 × 2 = 1.5, which equals the default cap.
        damageLevels = Bind("Damage", "Levels per step", 30f, "Player levels above the home biome level per damage step.", new AcceptableValueRange<float>(1f, 200f));
        damageCap = Bind("Damage", "Largest multiplier", 1.5f, "Creature damage never exceeds this multiple of Path of Valheiman's.", new AcceptableValueRange<float>(1f, 5f));

        radius = Bind("General", "Player radius", 100f, "The strongest living player within this many metres of the creature sets its numbers.", new AcceptableValueRange<float>(5f, 300f));
        bossFactor = Bind("General", "Boss health multiplier", 1f, "Multiply PoV boss health; bosses get no class time, defence or damage bonus.", new AcceptableValueRange<float>(1f, 20f));
        dpsKnots = Bind("General", "Player damage per second", "1:3,10:7,30:17,50:113,70:182,180:196,200:200",
            "Median sustained player damage per second by level (level:dps pairs, linear between them), from PoVBalanceLog fights.");
        // Edits to the string take effect live; the call below fills knots for the first load.
        dpsKnots.SettingChanged += (_, _) => ParseKnots();
        ParseKnots();

        logAdjustments = Bind("General", "Log health adjustments", false, "Log every change: class, player level, PoV health → new health, defence, damage, target seconds.");

        // Patches go in only after every setting is bound, because they read them.
        new Harmony(Guid).PatchAll();
        Logger.LogInfo(FormattableString.Invariant($"Fight time {shortest[0].Value:g}–{longest[0].Value:g}s fodder, {shortest[1].Value:g}–{longest[1].Value:g}s ordinary, {shortest[2].Value:g}–{longest[2].Value:g}s elite, {shortest[3].Value:g}–{longest[3].Value:g}s giant; {classes.Count} listed, {excluded.Count} excluded; defence ≤{defenceCap.Value:P0}, damage +{damageStep.Value:P0}/{damageLevels.Value:g} levels ≤×{damageCap.Value:g}; radius {radius.Value:g}m."));
    }

    /// <summary>
    /// Runs after every plugin's Awake, so the PovGuid plugin's config is bound by now; without the
    /// entry, presetHealth stays null and Scale uses 1.
    /// </summary>
    private void Start()
    {
        if (Chainloader.PluginInfos.TryGetValue(PovGuid, out PluginInfo info) &&
            info.Instance.Config.TryGetEntry("7. Enemy difficulty", "Preset enemy health multiplier", out ConfigEntry<float> entry))
            presetHealth = entry;
        else
            Logger.LogWarning("Path of Valheiman's \"Preset enemy health multiplier\" was not found; the season bonus is not added on top.");
    }

    private ConfigEntry<T> Bind<T>(string section, string name, T value, string description, AcceptableValueBase range = null)
        => Config.Bind(section, name, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));

    /// <summary>
    /// Refresh removes only this class's prefabs before adding the new list, so the other classes
    /// are untouched, and it clears the lightest cache because class membership may have changed.
    /// </summary>
    private void Classes(string name, Class cls, string defaults)
    {
        ConfigEntry<string> entry = Bind("Classes", name + " prefabs", defaults,
            "Comma-separated prefab names of " + name.ToLowerInvariant() + " creatures. Unlisted hostile creatures count as ordinary.");
        void Refresh()
        {
            List<string> own = new();
            foreach (KeyValuePair<string, Class> pair in classes)
                if (pair.Value == cls) own.Add(pair.Key);
            foreach (string prefab in own) classes.Remove(prefab);
            foreach (string entryName in entry.Value.Split(','))
            {
                string trimmed = entryName.Trim();
                if (trimmed.Length > 0) classes[trimmed] = cls;
            }
            lightest.Clear();
        }
        Refresh();
        entry.SettingChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Rebuilds the set from the comma list on every change; blanks are skipped.
    /// </summary>
    private static void Fill(ConfigEntry<string> entry, HashSet<string> result)
    {
        void Refresh()
        {
            result.Clear();
            foreach (string name in entry.Value.Split(','))
            {
                string trimmed = name.Trim();
                if (trimmed.Length > 0) result.Add(trimmed);
            }
        }
        Refresh();
        entry.SettingChanged += (_, _) => Refresh();
    }

    /// <summary>
    /// Entries that don't split into exactly two parts, fail to parse, or have a non-positive level
    /// or dps are dropped without a message.
    /// </summary>
    private void ParseKnots()
    {
        List<(int Level, float Dps)> parsed = new();
        foreach (string pair in dpsKnots.Value.Split(','))
        {
            string[] part = pair.Split(':');
            if (part.Length == 2 && int.TryParse(part[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) &&
                float.TryParse(part[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float dps) && level > 0 && dps > 0f)
                parsed.Add((level, dps));
        }
        parsed.Sort((a, b) => a.Level.CompareTo(b.Level));
        // With no knots ExpectedDps returns 0, so Scale's factor floors at 1 and health stays as
        // it was.
        if (parsed.Count == 0)
        {
            Logger.LogError("\"Player damage per second\" has no valid level:dps pairs; health is left to Path of Valheiman.");
            knots = Array.Empty<(int, float)>();
        }
        else knots = parsed.ToArray();
    }

    /// <summary>
    /// Linear between knots; clamps to the first dps below the first level and to the last dps
    /// above the last. Example: level 40 lies between 30:17 and 50:113, t = 0.5, so 65.
    /// </summary>
    internal static float ExpectedDps(int level)
    {
        (int Level, float Dps)[] knots = instance.knots;
        if (knots.Length == 0) return 0f;
        if (level <= knots[0].Level) return knots[0].Dps;
        for (int i = 1; i < knots.Length; i++)
            if (level <= knots[i].Level)
                return Mathf.Lerp(knots[i - 1].Dps, knots[i].Dps, (float)(level - knots[i - 1].Level) / (knots[i].Level - knots[i - 1].Level));
        return knots[knots.Length - 1].Dps;
    }

    /// <summary>
    /// Returns null unless this peer owns the creature, which keeps all ZDO writes on the owner.
    /// </summary>
    private static ZDO Owned(Character creature)
    {
        ZNetView view = View(creature);
        return view && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
    }

    /// <summary>
    /// The local player's level comes straight from the API; other players' levels come from what
    /// PublishLevel stored, or 0 before they publish.
    /// </summary>
    private static int LevelOf(Player player)
    {
        if (player == Player.m_localPlayer) return Valheiman.Api.Progression.Level;
        ZNetView view = View(player);
        return view && view.IsValid() ? view.GetZDO().GetInt(PlayerLevel) : 0;
    }

    /// <summary>
    /// Compares squared distances, so the radius is squared once. Dead and teleporting players are
    /// skipped; 0 means nobody counted.
    /// </summary>
    private int StrongestLevel(Vector3 position)
    {
        int best = 0;
        float radiusSquared = radius.Value * radius.Value;
        foreach (Player player in Player.GetAllPlayers())
            if (player && !player.IsDead() && !player.IsTeleporting() && (player.transform.position - position).sqrMagnitude <= radiusSquared)
                best = Math.Max(best, LevelOf(player));
        return best;
    }

    private bool Eligible(Character creature, ZDO zdo, string prefab)
    {
        // Only wild creatures run by MonsterAI and not excluded; then the optional Meadows rule,
        // other mods' ZDO markers, then component and API checks.
        if (!PassiveTree.EnemyDifficulty.IsWild(creature) || creature.GetBaseAI() is not MonsterAI || excluded.Contains(prefab)) return false;
        if (skipMeadows.Value && PassiveTree.RaidLevels.SpeciesLevel(prefab) <= PassiveTree.BiomeLevels.Of(Heightmap.Biome.Meadows)) return false;
        // MinionStage defaults to -1, so any stored stage, 0 included, excludes the creature.
        if (zdo.GetString(Hall) != "" || zdo.GetString(HallMap) != "" || zdo.GetInt(Mirror) != 0 || zdo.GetInt(MirrorBoss) != 0 || zdo.GetInt(MinionStage, -1) >= 0) return false;
        if (PassiveTree.MinionLife.IsActive(creature) || IsSown(creature) || creature.TryGetComponent(out PassiveTree.FirstSwarm _) || PassiveTree.RarityMods3.IsMinion(creature) || IsSplit(creature)) return false;
        return !PassiveTree.MonolithBoss.IsMinion(creature);
    }

    /// <summary>
    /// Unlisted prefabs count as ordinary.
    /// </summary>
    private Class ClassOf(string prefab) => classes.TryGetValue(prefab, out Class cls) ? cls : Class.Ordinary;

    /// <summary>
    /// The prefab's configured health, or 0 when the scene, prefab or Character is missing or its
    /// health is not positive.
    /// </summary>
    private static float VanillaHealth(string prefab)
    {
        GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        return source && source.TryGetComponent(out Character character) && character.m_health > 0f ? character.m_health : 0f;
    }

    // Fold the whole class's starting health into one number per class and home biome.
    private float Lightest(Class cls, int home, float own)
    {
        // Scanned once per class and home level; own is folded in afterwards, so the result never
        // exceeds own and the ratio in TargetSeconds is at least 1.
        if (!lightest.TryGetValue((cls, home), out float smallest))
        {
            smallest = float.PositiveInfinity;
            foreach (KeyValuePair<string, Class> pair in classes)
                if (pair.Value == cls && PassiveTree.RaidLevels.SpeciesLevel(pair.Key) == home)
                {
                    float health = VanillaHealth(pair.Key);
                    if (health > 0f) smallest = Mathf.Min(smallest, health);
                }
            lightest[(cls, home)] = smallest;
        }
        return Mathf.Min(smallest, own);
    }

    private float TargetSeconds(Character creature, string prefab, Class cls, int home)
    {
        int index = (int)cls;
        float shortest = this.shortest[index].Value, longest = Mathf.Max(shortest, this.longest[index].Value);
        // Floored at 1 so an unknown prefab can't divide by zero.
        float own = Mathf.Max(1f, VanillaHealth(prefab));
        // Example: ordinary 15–30 s, own 200, lightest 50 gives 15 × √4 = 30; own 100 gives about
        // 21.2. Infinity from Lightest falls back to own, so ratio 1 and the shortest time.
        float seconds = Mathf.Clamp(shortest * Mathf.Sqrt(own / Lightest(cls, home, own)), shortest, longest);
        // Level 1 has no stars, so level 3 adds 2 × 0.10 = 0.20.
        float bonus = perStar.Value * Mathf.Max(0, creature.GetLevel() - 1);
        switch (PassiveTree.CreatureRarity.Of(creature))
        {
            case PassiveTree.ItemRarity.Magic: bonus += magic.Value; break;
            case PassiveTree.ItemRarity.Rare: bonus += rare.Value; break;
            case PassiveTree.ItemRarity.Unique:
            case PassiveTree.ItemRarity.Legendary: bonus += unique.Value; break;
        }
        // Example: 21.2 s with 2 stars and rare gives 21.2 × 1.6 ≈ 33.9, under the cap 30 × 2 =
        // 60.
        return Mathf.Min(seconds * (1f + bonus), longest * timeCap.Value);
    }

    /// <summary>
    /// Dividing the current maximum by the stored Factor gives back the health before this plugin,
    /// so repeated calls never stack. minimum is a floor for the new maximum.
    /// </summary>
    private void Scale(Character creature, ZDO zdo, int level, float minimum = 0f)
    {
        if (creature.IsDead() || creature.GetHealth() <= 0f) return;
        float maximum = creature.GetMaxHealth();
        float original = maximum / zdo.GetFloat(Factor, 1f);
        // Skips NaN, zero or infinite results from a stored Factor of 0 or a bad maximum.
        if (!(original > 0f) || float.IsInfinity(original)) return;

        string prefab = Utils.GetPrefabName(creature.gameObject);
        if (!Eligible(creature, zdo, prefab))
        {
            // An ineligible creature gets its original maximum back at the same health share, and
            // its keys are reset so Reapply leaves it alone.
            if (!maximum.Equals(original)) WriteHealth(creature, zdo, original, original * Share(creature, maximum));
            if (zdo.GetInt(ReferenceLevel) != 0)
            {
                zdo.Set(ReferenceLevel, 0);
                zdo.Set(Factor, 1f);
                zdo.Set(Engaged, false);
                zdo.Set(Guard, 0f);
                zdo.Set(Strength, 1f);
            }
            return;
        }

        float multiplier, guard = 0f, strength = 1f, seconds = 0f;
        string what = "boss";
        // Bosses get only the health multiplier: guard stays 0, strength 1, seconds 0.
        if (creature.IsBoss()) multiplier = original * bossFactor.Value;
        else
        {
            Class cls = ClassOf(prefab);
            what = cls.ToString();
            int home = PassiveTree.RaidLevels.SpeciesLevel(prefab);
            seconds = TargetSeconds(creature, prefab, cls, home);
            // The preset is floored at 0.1; without the entry it is 1.
            float povPreset = presetHealth is { } preset ? Mathf.Max(0.1f, preset.Value) : 1f;
            // Target health over original, never below 1. Example: level 40 (65 dps) × 30 s × 1 /
            // 500 HP = 3.9.
            float factor = Mathf.Max(1f, ExpectedDps(level) * seconds * povPreset / original);
            // The raise is split evenly as √factor between health and damage reduction, until the
            // cap binds. Example: √3.9 ≈ 1.975 < 2, guard ≈ 0.494, health ≈ 500 × 3.9 / 1.975 ≈
            // 987, and 987 / (1 − 0.494) gives the full 1950. For factor 16 the cap gives guard
            // 0.5 and health 4000.
            float reduction = Mathf.Min(Mathf.Sqrt(factor), 1f / (1f - defenceCap.Value));
            guard = 1f - 1f / reduction;
            multiplier = original * factor / reduction;
            // Integer gap divided by a float, then floored; players at or below home give 0 steps.
            int steps = Mathf.FloorToInt(Math.Max(0, level - home) / damageLevels.Value);
            strength = Mathf.Min(damageCap.Value, 1f + damageStep.Value * steps);
        }
        // The floor applies to health only; guard and strength are floored separately below.
        multiplier = Mathf.Max(multiplier, minimum);

        // Bosses store -1 so the reference is non-zero and Reapply still runs for them.
        zdo.Set(ReferenceLevel, creature.IsBoss() ? -1 : level);
        zdo.Set(Factor, multiplier / original);
        // For an engaged or wounded creature, defence and damage never fall below what was stored.
        if (minimum > 0f)
        {
            guard = Mathf.Max(guard, zdo.GetFloat(Guard));
            strength = Mathf.Max(strength, zdo.GetFloat(Strength, 1f));
        }
        zdo.Set(Guard, guard);
        zdo.Set(Strength, strength);

        // Taken from the old maximum before the write, so a creature at 250/500 stays at half:
        // about 493 of 987.
        float share = Share(creature, maximum);
        // Exact compare; an unchanged maximum causes no write and no log line.
        if (!multiplier.Equals(maximum)) WriteHealth(creature, zdo, multiplier, multiplier * share);
        if (logAdjustments.Value && !multiplier.Equals(maximum))
            Logger.LogInfo(FormattableString.Invariant($"{prefab} | {what} | player level {level} | PoV HP {original:F1} → {multiplier:F1} | defence {guard:P0} | damage ×{strength:F2} | target {seconds:F0}s | fraction {share:P1}"));
    }

    /// <summary>
    /// Health fraction clamped to 0–1.
    /// </summary>
    private static float Share(Character creature, float maximum) => Mathf.Clamp01(creature.GetHealth() / maximum);

    private static void WriteHealth(Character creature, ZDO zdo, float maximum, float current)
    {
        zdo.Set(ZDOVars.s_maxHealth, maximum);
        zdo.Set(ZDOVars.s_health, current);
        CachedHealth(creature) = current;
    }

    /// <summary>
    /// Bosses are skipped because spawn scaling already set them.
    /// </summary>
    private static void Observe(Character creature)
    {
        if (!creature || Owned(creature) is not { } zdo || creature.IsBoss()) return;
        int level = instance.StrongestLevel(creature.transform.position);
        int reference = zdo.GetInt(ReferenceLevel);
        bool engaged = zdo.GetBool(Engaged);
        // Level 0 means no player counted. An engaged creature changes only when a stronger player
        // than its reference comes near.
        if (level <= 0 || engaged && level <= reference) return;
        float maximum = creature.GetMaxHealth();
        bool wounded = creature.GetHealth() < maximum;
        // Engaged or wounded creatures use the higher of the two levels and keep their current
        // maximum as a floor; otherwise they follow the current level, up or down.
        instance.Scale(creature, zdo, engaged || wounded ? Math.Max(level, reference) : level, engaged || wounded ? maximum : 0f);
        // Reference stays 0 when Scale found the creature ineligible, so it does not become
        // engaged.
        if (zdo.GetInt(ReferenceLevel) > 0) zdo.Set(Engaged, true);
    }

    // A creature that is engaged or wounded keeps at least its previous maximum health.
    private static void Reapply(Character creature, ZDO zdo, float oldMaximum)
    {
        // 0 means never scaled or reset as ineligible.
        int reference = zdo.GetInt(ReferenceLevel);
        if (reference == 0) return;
        // A wounded creature is held to its old maximum even when it was never marked engaged.
        bool engaged = zdo.GetBool(Engaged) || creature.GetHealth() < creature.GetMaxHealth();
        instance.Scale(creature, zdo, reference, engaged ? oldMaximum : 0f);
    }

    /// <summary>
    /// Reads any peer's copy of the ZDO, not only owned ones, because an attacker may belong to
    /// another peer.
    /// </summary>
    private static float Read(Character character, int key, float fallback)
    {
        ZNetView view = character ? View(character) : null;
        return view && view.IsValid() ? view.GetZDO().GetFloat(key, fallback) : fallback;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyAfter(PovGuid)]
    private static class PublishLevel
    {
        /// <summary>
        /// Each frame, but it writes only when the level differs, so the ZDO changes only on
        /// level-ups.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Owned(__instance) is not { } zdo) return;
            int level = Valheiman.Api.Progression.Level;
            if (level > 0 && zdo.GetInt(PlayerLevel) != level) zdo.Set(PlayerLevel, level);
        }
    }

    [HarmonyPatch]
    [HarmonyAfter(PovGuid, WiresGuid)]
    private static class AfterSpawn
    {
        /// <summary>
        /// Both declared Start methods are patched, so plain characters and humanoids are both
        /// covered.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Character), nameof(Character.Start));
            yield return AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.Start));
        }

        private static void Postfix(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.GetBaseAI() is not MonsterAI || Owned(__instance) is not { } zdo) return;
            // Already scaled, for example when loaded again from its ZDO, so the stored level is
            // applied again.
            if (zdo.GetInt(ReferenceLevel) != 0)
            {
                Reapply(__instance, zdo, __instance.GetMaxHealth());
                return;
            }
            if (__instance.IsBoss())
            {
                // Bosses scale right away; Scale's boss branch ignores the level.
                instance.Scale(__instance, zdo, -1);
                return;
            }
            int level = instance.StrongestLevel(__instance.transform.position);
            // With no player in range the creature keeps its health until Observe sees a player.
            if (level > 0) instance.Scale(__instance, zdo, level);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI)), HarmonyAfter(PovGuid, WiresGuid)]
    private static class TrackTarget
    {
        private static void Postfix(MonsterAI __instance, bool __result)
        {
            // Only when UpdateAI returns true and the target is a player.
            if (__result && __instance.GetTargetCreature() is Player) Observe(AICharacter(__instance));
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyAfter(PovGuid, WiresGuid)]
    private static class TrackAttacker
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Zero-damage hits, hits dodged while dodge-invincible and hits from non-players don't
            // count; the prefix runs before the hit lands, so any raise comes first.
            if (!__instance.IsPlayer() && hit is not null && hit.GetTotalDamage() > 0f && (!hit.m_dodgeable || !__instance.IsDodgeInvincible()) && hit.GetAttacker() is Player)
                Observe(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyAfter(PovGuid, WiresGuid), HarmonyPriority(Priority.Last)]
    private static class Mitigate
    {
        /// <summary>
        /// Priority.Last runs it after the other prefixes; when one of them has cancelled the
        /// original, the hit is left alone.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal || hit is null || !__instance) return;
            if (!__instance.IsPlayer())
            {
                if (Owned(__instance) is { } zdo)
                {
                    float guard = zdo.GetFloat(Guard);
                    // Guard 0.494 scales every damage type by 0.506.
                    if (guard > 0f) hit.m_damage.Modify(1f - guard);
                }
            }
            else if (__instance == Player.m_localPlayer && hit.GetAttacker() is { } attacker && !attacker.IsPlayer())
            {
                float strength = Read(attacker, Strength, 1f);
                if (strength > 1f) hit.m_damage.Modify(strength);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth)), HarmonyAfter(PovGuid, WiresGuid)]
    private static class ResetRelativeFactor
    {
        /// <summary>
        /// SetupMaxHealth rebuilds the maximum from scratch; for a scaled creature the prefix saves
        /// its health share, and -1 marks an unscaled one.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
            => __state = Owned(__instance) is { } zdo && zdo.GetInt(ReferenceLevel) != 0 ? Share(__instance, __instance.GetMaxHealth()) : -1f;

        private static void Postfix(Character __instance, float __state)
        {
            if (!(__state < 0f) && Owned(__instance) is { } zdo)
            {
                // Factor reset to 1 makes the new maximum the original for the next Scale, and the
                // saved share keeps current health in proportion.
                zdo.Set(Factor, 1f);
                float maximum = __instance.GetMaxHealth();
                WriteHealth(__instance, zdo, maximum, maximum * __state);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetLevel)), HarmonyAfter(PovGuid, WiresGuid)]
    private static class AfterLevelSetup
    {
        /// <summary>
        /// Saves the maximum before SetLevel for scaled creatures; 0 otherwise.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
            => __state = (Owned(__instance)?.GetInt(ReferenceLevel) ?? 0) != 0 ? __instance.GetMaxHealth() : 0f;

        private static void Postfix(Character __instance, float __state)
        {
            // Applies the stored level again, with the saved maximum as the floor when engaged or
            // wounded.
            if (__state > 0f && Owned(__instance) is { } zdo) Reapply(__instance, zdo, __state);
        }
    }

    [HarmonyPatch(typeof(PassiveTree.EnemyDifficulty), nameof(PassiveTree.EnemyDifficulty.Ensure)), HarmonyAfter(PovGuid, WiresGuid)]
    private static class AfterPovRefresh
    {
        /// <summary>
        /// Same approach for the PovGuid plugin's Ensure; the parameter name c must match the
        /// patched method's.
        /// </summary>
        private static void Prefix(Character c, out float __state)
            => __state = c && (Owned(c)?.GetInt(ReferenceLevel) ?? 0) != 0 ? c.GetMaxHealth() : 0f;

        private static void Postfix(Character c, float __state)
        {
            if (__state > 0f && Owned(c) is { } zdo) Reapply(c, zdo, __state);
        }
    }
}
