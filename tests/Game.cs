using System.IO;
using BepInEx.Logging;
using Example;
using Photon.Pun;
using SukunaMod;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Starts the plug-in once per test run, the way the example does, and gives each test a new run: its
/// stats cleared, the host's seat, no chance spawns, and a fresh level.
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
        // Nothing turns up by chance: a test that wants a hidden finger or a boss sets its chance.
        foreach (var chance in new[] { SukunaConfig.LevelSpawnChance, SukunaConfig.GojoSpawnChance, SukunaConfig.SukunaSpawnChance, SukunaConfig.MegumiSpawnChance })
        {
            chance.Value = 0f;
        }
        Random.InitState(0);
        Host.NewLevel();
    }

    internal static void Key(Key key) => Host.Hold(key, Host.Frame);
}
