using UnityEngine;

namespace SukunaMod
{
    // Gojo's close-range strike: a burst in front of the caster that hurts the local
    // player when they are close and in front of it.
    internal static class GojoStrike
    {
        internal static void Run(Cast c)
        {
            Vector3 pos = c.Origin + c.Dir * 1.2f;
            Vfx.Burst(pos, Color.white, GojoStats.Blue, 20, 6f, 0.15f, 0.35f, 0f, Vfx.GlowMat, 0.2f);
            Vfx.Shockwave(pos, c.Dir, 1.2f, 0.06f, GojoStats.BlueCore, 0.25f);
            Sfx.Play(SfxId.HeavySlash, pos, 0.9f);
            // Only the local player is checked for a hit.
            if (!BossHits.LocalTarget(out PlayerAvatar p)) return;
            Vector3 off = BossHits.Center(p) - c.Origin;
            // Range is measured from the caster, not the burst point, up to 3.2 m and within 70°
            // of the aim; knockback tilts half a unit upward.
            if (off.magnitude < 3.2f && Vector3.Angle(c.Dir, off) < 70f)
                BossHits.Hurt(c, p, 20, (off.normalized + Vector3.up * 0.5f) * 14f, 1.2f);
        }
    }
}
