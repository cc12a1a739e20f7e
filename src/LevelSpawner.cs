/*
 * Each frame on the host or in singleplayer, a new generated level is spotted by comparing the
 * LevelGenerator instance with the last one handled, and the Cursed Finger and guardian rolls are
 * made once for it. A successful roll arms a countdown: 4 seconds for the finger, 30 for the
 * guardian. Tick subtracts frame time from each, and when one drops below zero it picks a random
 * path point and spawns there.
 */
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SukunaMod;

/// <summary>
/// Decides once per generated level whether a Cursed Finger is hidden and whether a guardian appears, and where.
/// </summary>
internal static class LevelSpawner
{
    private static LevelGenerator handled;
    /// <summary>
    /// -1 means nothing pending; otherwise seconds left before the finger spawns.
    /// </summary>
    private static float fingerIn = -1f;
    private static float bossIn = -1f;
    private static BossDef boss;

    internal static void Tick()
    {
        var lg = LevelGenerator.Instance;
        if (!lg || !lg.Generated || !RunManager.instance || !RunManager.instance.levelCurrent || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        if (lg != handled)
        {
            handled = lg;
            // Clears countdowns left from the previous level so they cannot fire in this one.
            fingerIn = bossIn = -1f;
            boss = null;
            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            if (FingerItem.Item && Random.value < SukunaConfig.LevelSpawnChance.Value)
            {
                fingerIn = 4f;
            }

            boss = PickBoss();
            if (boss != null)
            {
                bossIn = 30f;
            }

            return;
        }

        // A little after the level has finished generating.
        if (fingerIn >= 0f && (fingerIn -= Time.deltaTime) < 0f)
        {
            fingerIn = -1f;
            if (PickPoint(lg, out var pos) && Items.SpawnItem(FingerItem.Item, pos + Vector3.up * 0.25f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)))
            {
                Plugin.Log.LogInfo("A Cursed Finger was hidden somewhere in this level.");
            }
        }

        if (bossIn >= 0f && (bossIn -= Time.deltaTime) < 0f)
        {
            bossIn = -1f;
            if (boss != null && PickPoint(lg, out var pos) && boss.Spawn(pos))
            {
                Plugin.Log.LogInfo($"{boss.Name} is somewhere in this level.");
            }
        }
    }

    /// <summary>At most one, so a level faces a single guardian. The guardians are tried in random order.</summary>
    private static BossDef PickBoss()
    {
        var order = new List<BossDef>(Bosses.All);
        // Fisher–Yates shuffle: j spans 0..i inclusive, so every order is equally likely.
        for (var i = order.Count - 1; i > 0; i--)
        {
            var j = Random.Range(0, i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }

        foreach (var def in order)
        {
            // Each guardian rolls in shuffled order and the first success wins.
            if (def.Setup && Random.value < Bosses.SpawnChance(def))
            {
                return def;
            }
        }

        return null;
    }

    private static bool PickPoint(LevelGenerator lg, out Vector3 pos)
    {
        pos = Vector3.zero;
        var options = new List<LevelPoint>();
        foreach (var p in lg.LevelPathPoints)
        {
            // Points with no room are kept.
            if (p && !p.Truck && !p.inStartRoom && (!p.Room || !p.Room.Truck && !p.Room.Extraction))
            {
                options.Add(p);
            }
        }

        if (options.Count == 0)
        {
            return false;
        }

        var point = options[Random.Range(0, options.Count)];
        // Fallback height used if the raycast misses.
        pos = point.transform.position + Vector3.up * 0.15f;
        // Casts 3 units down from 1 above the point, finding ground down to 2 below it, ignoring
        // triggers.
        if (Physics.Raycast(point.transform.position + Vector3.up * 1.0f, Vector3.down, out var hit, 3.0f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
        {
            pos = hit.point;
        }

        return true;
    }
}
