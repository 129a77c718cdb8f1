using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Valheiman.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin once per run through the example's host (Harmony's patches are global). Each
/// test starts with the local player alone at level 30 and an empty log; settings it changes are
/// put back after it.
/// </summary>
public abstract class Game : IDisposable
{
    protected static readonly StringWriter Log = new();
    protected static readonly string Startup;
    private readonly Stack<Action> undo = new();

    static Game()
    {
        Console.SetOut(Log);
        Host.Load(30);
        Startup = Log.ToString();
    }

    protected Game()
    {
        Log.GetStringBuilder().Clear();
        Progression.Level = 30;
        Player.GetAllPlayers().RemoveAll(player => player != Player.m_localPlayer);
    }

    protected const string Guid = "calvetro.obviza", PovGuid = "treextr.pathofvalheiman";

    protected static ConfigEntry<T> Entry<T>(string section, string key, string plugin = Guid)
        => Chainloader.PluginInfos[plugin].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> entry) ? entry : throw new KeyNotFoundException(key);

    protected void Set<T>(string section, string key, T value, string plugin = Guid)
    {
        ConfigEntry<T> entry = Entry<T>(section, key, plugin);
        T old = entry.Value;
        undo.Push(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>
    /// The creature's AI turns to the local player, as it does when it sees one.
    /// </summary>
    protected static void Target(Character creature)
    {
        MonsterAI ai = creature.GetComponent<MonsterAI>();
        ai.m_targetCreature = Player.m_localPlayer;
        ai.UpdateAI(0.1f);
    }

    public void Dispose()
    {
        while (undo.Count > 0) undo.Pop()();
    }
}
