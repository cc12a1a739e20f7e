using System.IO;
using BepInEx.Logging;
using Example;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Starts the plug-in once per test run, the way the example does, and gives each test a new run: its
/// stats cleared, the host's seat, and a fresh level.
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
        Host.NewLevel();
    }

    internal static void Key(Key key) => Host.Hold(key, Host.Frame);
}
