/*
 * Shared helpers for the shadow techniques: flattening a direction onto the ground plane, finding
 * the nearest enemy or the player closest to an aim line, and finding which transform owns a cast.
 * DivineDogs places its two dogs with Flat and the shadow effects.
 */
using UnityEngine;

namespace SukunaMod;

internal static class TenShadows
{
    internal static Vector3 Flat(Vector3 d)
    {
        Vector3 p = Vector3.ProjectOnPlane(d, Vector3.up);
        // A nearly vertical direction has no horizontal part, so it falls back to world forward.
        return p.sqrMagnitude < 1e-4f ? Vector3.forward : p.normalized;
    }

    internal static Enemy NearestEnemy(Vector3 from, float range)
    {
        Enemy best = null;
        // Only enemies strictly closer than range count; with none it returns null.
        float bestD = range;
        foreach (var e in Combat.Enemies())
        {
            float d = Vector3.Distance(Combat.Center(e), from);
            if (d < bestD) { bestD = d; best = e; }
        }
        return best;
    }

    internal static PlayerAvatar PlayerInAim(Vector3 origin, Vector3 dir, float range, float maxAngle)
    {
        PlayerAvatar best = null;
        float bestScore = float.MaxValue;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p.deadSet || p.isDisabled) continue;
            var to = BossHits.Center(p) - origin;
            float d = to.magnitude;
            float angle = Vector3.Angle(dir, to);
            if (d > range || angle > maxAngle) continue;
            // Each degree off the aim counts like 0.1 m: a player 10 m away at 20° scores 12 and
            // beats one 8 m away at 45° scoring 12.5.
            float score = d + angle * 0.1f;
            if (score < bestScore) { bestScore = score; best = p; }
        }
        return best;
    }

    internal static Transform Owner(Cast c)
    {
        // A player's cast belongs to its caster, a hostile one to its enemy; null if that side is
        // missing.
        if (!c.Hostile) return c.Caster ? c.Caster.transform : null;
        return c.Enemy ? c.Enemy.transform : null;
    }
}

/// <summary>Summons a pair of shadow dogs, one on each side of the caster.</summary>
internal static class DivineDogs
{
    internal static void Run(Cast c)
    {
        Vector3 forward = TenShadows.Flat(c.Dir);
        // Cross(up, forward) points to the caster's right, so -1 puts a dog on the left and 1 on
        // the right.
        Vector3 side = Vector3.Cross(Vector3.up, forward);
        foreach (float s in new[] { -1f, 1f })
        {
            Vector3 at = ShadowFx.Ground(c.Origin + forward * 1.2f + side * s * 0.8f, 6f);
            ShadowFx.Pool(at, 0.8f, 1.2f);
            var go = new GameObject("Divine Dog");
            // Each dog starts 0.8 m below the ground spot, facing the cast's flat direction.
            go.transform.SetPositionAndRotation(at - Vector3.up * 0.8f, Quaternion.LookRotation(forward));
            go.AddComponent<ShadowDog>().Init(c, s < 0f, s);
        }
        Sfx.Play(SfxId.Web, c.Origin, 0.4f);
        Sfx.Play(SfxId.Chant, c.Origin, 0.45f);
    }
}
