/*
 * Keeps per-enemy combat state in static dictionaries keyed by network object id: timed marks with
 * their visuals, the time of each enemy's last stun for a cooldown, and health-bar data. SetMark,
 * Stagger and OnHit write entries as hits land. Tick, which must run regularly, expires marks and
 * idle bars, destroys their visuals, and pushes the current fraction and fade into each bar. Ids
 * to remove are gathered into the scratch list first, since a Dictionary cannot be changed while
 * it is enumerated.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

namespace SukunaMod;

// Per-enemy combat state: marks, stun cooldowns and health bars.
public static class SukunaCombat
{
    private class Mark { public EnemyAI Enemy; public float Expires; public MarkVisual Visual; }
    private class Health
    {
        /// <summary>
        /// A positive UnkillableMax switches the bar from HP to damage taken. LastHit drives the
        /// fade and the removal.
        /// </summary>
        public EnemyAI Enemy; public int MaxHp; public int UnkillableMax;
        public int UnkillableTaken; public float LastHit; public HealthBar Bar;
    }

    private static readonly Dictionary<ulong, Mark> marks = new();
    private static readonly Dictionary<ulong, Health> health = new();
    private static readonly Dictionary<ulong, float> lastStun = new();
    private static readonly List<ulong> scratch = new();

    private static Plugin Cfg => Plugin.Instance;

    /// <summary>
    /// A mark past its expiry counts as unmarked even before Tick removes it.
    /// </summary>
    public static bool IsMarked(EnemyAI enemy)
        => enemy != null && marks.TryGetValue(enemy.NetworkObjectId, out Mark m) && Time.time < m.Expires;

    public static void SetMark(EnemyAI enemy, bool marked)
    {
        if (enemy == null) return;
        ulong id = enemy.NetworkObjectId;
        if (!marked)
        {
            if (marks.TryGetValue(id, out Mark old) && old.Visual != null)
                UnityEngine.Object.Destroy(old.Visual.gameObject);
            marks.Remove(id);
            return;
        }
        // Re-marking keeps the existing entry and visual and only moves the expiry to MarkSeconds
        // from now.
        if (!marks.TryGetValue(id, out Mark cur)) marks[id] = cur = new Mark { Enemy = enemy };
        cur.Expires = Time.time + Cfg.MarkSeconds.Value;
        if (cur.Visual == null) cur.Visual = MarkVisual.Create(enemy);
    }

    // The real stun does the freezing; this just enforces a per-enemy cooldown.
    public static bool CanStagger(EnemyAI enemy)
    {
        // A stun length of 0 or less disables staggering, as does an enemy type that cannot be
        // stunned.
        if (enemy == null || Cfg.DismantleStunSeconds.Value <= 0f) return false;
        if (enemy.enemyType != null && !enemy.enemyType.canBeStunned) return false;
        // An enemy never stunned passes. Otherwise at least StunImmunitySeconds must have passed
        // since the last Stagger.
        return !lastStun.TryGetValue(enemy.NetworkObjectId, out float t)
            || Time.time - t >= Cfg.StunImmunitySeconds.Value;
    }

    public static void Stagger(EnemyAI enemy, float seconds, GameNetcodeStuff.PlayerControllerB by)
    {
        if (enemy == null || seconds <= 0f || enemy.isEnemyDead) return;
        // Starts the cooldown clock that CanStagger checks.
        lastStun[enemy.NetworkObjectId] = Time.time;
        enemy.SetEnemyStunned(true, seconds, by);
    }

    // Called whenever we know an enemy's HP around a hit. When unkillableMax > 0
    // the bar tracks damage taken against that maximum instead of HP.
    public static void OnHit(EnemyAI enemy, int hpBefore, int unkillableTaken, int unkillableMax)
    {
        if (enemy == null || !Cfg.ShowEnemyHealthBars.Value) return;
        ulong id = enemy.NetworkObjectId;
        // MaxHp only grows, so the largest HP seen stands as full health. The floor of 1 keeps
        // Tick's division from hitting zero.
        if (!health.TryGetValue(id, out Health h)) health[id] = h = new Health { Enemy = enemy, MaxHp = Mathf.Max(1, hpBefore) };
        h.MaxHp = Mathf.Max(h.MaxHp, hpBefore);
        if (unkillableMax > 0) { h.UnkillableMax = unkillableMax; h.UnkillableTaken = unkillableTaken; }
        h.LastHit = Time.time;
        if (h.Bar == null) h.Bar = HealthBar.Create(enemy);
    }

    public static void Tick()
    {
        scratch.Clear();
        foreach (var kv in marks)
        {
            Mark m = kv.Value;
            if (m.Enemy == null || m.Enemy.isEnemyDead || Time.time >= m.Expires) scratch.Add(kv.Key);
        }
        foreach (ulong id in scratch)
        {
            if (marks[id].Visual != null) UnityEngine.Object.Destroy(marks[id].Visual.gameObject);
            marks.Remove(id);
        }
        scratch.Clear();
        foreach (var kv in health)
        {
            Health h = kv.Value;
            float idle = Time.time - h.LastHit;
            // A bar is dropped 4.5 s after the last hit, or at once when the setting is turned
            // off.
            if (h.Enemy == null || idle > 4.5f || !Cfg.ShowEnemyHealthBars.Value) { scratch.Add(kv.Key); continue; }
            if (h.Bar == null) continue;
            float frac;
            if (h.UnkillableMax > 0)
                frac = 1f - (float)h.UnkillableTaken / h.UnkillableMax;
            else
                frac = (float)h.Enemy.enemyHP / h.MaxHp;
            // A dead enemy shows an empty bar whatever HP it reports.
            if (h.Enemy.isEnemyDead) frac = 0f;
            // Alpha stays 1 until 3.5 s idle, then falls linearly; 4 s gives 0.5. The entry is
            // removed once idle passes 4.5 s.
            float alpha = idle < 3.5f ? 1f : 1f - (idle - 3.5f); // fade over the last second
            h.Bar.Set(Mathf.Clamp01(frac), Mathf.Clamp01(alpha));
        }
        foreach (ulong id in scratch)
        {
            if (health[id].Bar != null) UnityEngine.Object.Destroy(health[id].Bar.gameObject);
            health.Remove(id);
        }
    }
}
