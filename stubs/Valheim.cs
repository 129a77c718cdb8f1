// Stand-in for the game Valheim, which can't run here: one peer, in memory, with just what the
// plugin calls. A ZNetView makes a ZDO this peer owns (ZDO.m_local = false plays another peer's);
// a character's health lives in its ZDO, rebuilt by SetupMaxHealth as vanilla health × level;
// RPC_Damage takes a hit's total off health. The methods the plugin patches are public and never
// inlined, so Harmony's patches run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a: the same number on every run and machine, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text) hash = (hash ^ c) * 16777619;
        return (int)hash;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)");
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public class Heightmap
{
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new();
    public bool m_local = true;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public void Set(int hash, object value) => values[hash] = value;
    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo is not null;
    public bool IsOwner() => m_zdo.m_local;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
}

public class Character : MonoBehaviour
{
    public float m_health = 10f;
    public bool m_boss, m_tamed, m_dodgeInvincible;
    public ZNetView m_nview;
    public float m_lastHealth;
    protected int m_level = 1;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetupMaxHealth();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
    }

    public int GetLevel() => m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
        SetupMaxHealth();
    }

    /// <summary>
    /// Current health stays at most the new maximum.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        float maximum = m_health * m_level;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, maximum);
        if (GetHealth() > maximum) SetHealth(maximum);
    }

    /// <summary>
    /// Until a hit or a write sets it, health is the maximum.
    /// </summary>
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth);
    private void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, m_lastHealth = Mathf.Max(0f, health));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!hit.m_dodgeable || !IsDodgeInvincible()) SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    public bool IsDead() => GetHealth() <= 0f;
    public bool IsBoss() => m_boss;
    public bool IsPlayer() => this is Player;
    public bool IsDodgeInvincible() => m_dodgeInvincible;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
}

public class Humanoid : Character
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public bool m_teleporting;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    public bool IsTeleporting() => m_teleporting;
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected virtual void Awake() => m_character = GetComponent<Character>();
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    /// <summary>
    /// Only the owner runs a creature's AI.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt) => m_character.m_nview.IsOwner();

    public Character GetTargetCreature() => m_targetCreature;
}

public class HitData
{
    public DamageTypes m_damage;
    public bool m_dodgeable;
    /// <summary>
    /// The game keeps the attacker's ZDO id; here the attacker itself.
    /// </summary>
    public Character m_attacker;

    public float GetTotalDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public Character GetAttacker() => m_attacker;

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
        }
    }
}
