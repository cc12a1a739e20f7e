// Stand-in for R.E.P.O.'s SemiFunc helpers, answered from the run, director and network state.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { item_upgrade = 3, player_upgrade, power_crystal, grenade, healthPack = 8, mine = 11 }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    /// <summary>
    /// In single-player this stub answers true, as IsMasterClientOrSingleplayer does; the game's
    /// own IsMasterClient is true only for the host in a multiplayer room.
    /// </summary>
    public static bool IsMasterClient() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool IsNotMasterClient() => !IsMasterClient();

    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool RunIsArena() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent == RunManager.instance.levelArena;

    public static bool NoTextInputsActive() => !MenuManager.instance || !MenuManager.instance.textInputActive;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static string PlayerGetName(PlayerAvatar player) => player ? player.playerName : null;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (PlayerAvatar p in PlayerGetList())
        {
            if (p && p.photonView && p.photonView.ViewID == photonID)
            {
                return p;
            }
        }
        return null;
    }

    /// <summary>The enemy's place in the director's list, or -1.</summary>
    public static int EnemyGetIndex(Enemy enemy) =>
        enemy && EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    /// <summary>Whether a spawn event should start the enemy's spawn: on the host, for an enemy that is spawned.</summary>
    public static bool EnemySpawn(Enemy enemy) => IsMasterClientOrSingleplayer() && enemy && enemy.EnemyParent && enemy.EnemyParent.Spawned;

    /// <summary>A random level path point between the two distances from the position, or null.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var options = new List<LevelPoint>();
        if (LevelGenerator.Instance)
        {
            foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
            {
                float d = p ? Vector3.Distance(p.transform.position, position) : -1f;
                if (d >= minDistance && d <= maxDistance)
                {
                    options.Add(p);
                }
            }
        }
        return options.Count > 0 ? options[Random.Range(0, options.Count)] : null;
    }
}
