using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Example;
using Photon.Pun;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

/// <summary>
/// Starts the plug-in once per test run, the way the example does, and gives each test a new run: its
/// stats cleared, the host's seat, the default settings with no chance spawns, and a fresh level.
/// </summary>
internal static class Game
{
    private static bool started;
    internal static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "sukuna-tests-" + System.Environment.ProcessId);

    internal static PlayerAvatar Me => Host.Player;

    internal static void Fresh()
    {
        ManualLogSource.WriteToConsole = false;
        if (!started)
        {
            started = true;
            Host.Start(ConfigDirectory);
            Host.Wait(3f);
        }
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        foreach (var stat in StatsManager.instance.dictionaryOfDictionaries.Values)
        {
            stat.Clear();
        }
        // The settings at their defaults, and nothing turns up by chance: a test that wants a hidden
        // finger or a boss sets its chance. No key is down and no menu is open.
        foreach (var field in typeof(SukunaConfig).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            if (field.GetValue(null) is ConfigEntryBase entry)
            {
                entry.BoxedValue = entry.DefaultValue;
            }
        }
        foreach (var chance in new[] { SukunaConfig.LevelSpawnChance, SukunaConfig.GojoSpawnChance, SukunaConfig.SukunaSpawnChance, SukunaConfig.MegumiSpawnChance })
        {
            chance.Value = 0f;
        }
        foreach (Key key in Enum.GetValues<Key>())
        {
            Keyboard.current.Release(key);
        }
        MenuManager.instance.currentMenuPage = null;
        Random.InitState(0);
        Host.NewLevel();
    }

    internal static void Key(Key key) => Host.Hold(key, Host.Frame);
}
