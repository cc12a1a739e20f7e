/*
 * Plays a chant warning, then a long straight cut along a cast's direction, and damages whatever
 * lies inside the cut's region. Chant starts a sound, an optional banner and a hand-following
 * effect object, tracked in the static chanting map by the cast's key. StopChant removes and
 * destroys that object, and Run calls it first, so the chant effect ends when the cut fires. Run
 * builds an orthonormal frame from the direction, draws tear lines and surface marks, then tests
 * the local player, enemies, doors and objects against the same 70-long region.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    // World Slash — Sukuna tears the world open along the cast direction: one continuous tear line far down
    // the road, cracks into the surrounding geometry, and damage to everything inside the cut.
    internal static class WorldSlash
    {
        /// <summary>
        /// Reach of the cut along dir; HalfThickness and HalfHeight are the region's half-widths
        /// sideways and vertically.
        /// </summary>
        const float Length = 70f;
        const float HalfHeight = 14f;
        const float HalfThickness = 2.2f;
        /// <summary>
        /// Entries whose object Unity already destroyed after 2.5 s stay in the map until the next
        /// StopChant for that key.
        /// </summary>
        static readonly Dictionary<Object, GameObject> chanting = new Dictionary<Object, GameObject>();

        internal static void Chant(Cast c)
        {
            // Ends any earlier chant for the same key, so each key has at most one effect object.
            StopChant(c.Key);
            Sfx.Play(SfxId.Chant, c.Origin, c.Local ? .8f : .6f);
            // The local caster gets the louder sound but no banner and no effect object.
            if (c.Local) return;
            // The banner shows only for a hostile cast when the local player is within 40 units of
            // its origin.
            if (c.Hostile && PlayerAvatar.instance &&
                Vector3.Distance(PlayerAvatar.instance.transform.position, c.Origin) < 40f)
                Hud.Banner("\"SCALE OF THE DRAGON. RECOIL. TWIN METEORS.\"", "Get off his line of sight!", Vfx.Red, 1.8f);
            GameObject go = new GameObject("World Slash Chant");
            FollowHand fh = go.AddComponent<FollowHand>();
            fh.Target = c.Caster;
            if (c.Hostile) fh.Anchor = c.Enemy.HandPoint;
            Vfx.Emitter("Chant Energy", go.transform.position, go.transform, Vfx.SmokeMat,
                new Color(0.6f, 0, .05f, .9f), new Color(0, 0, 0, .9f), 40f, .8f, .12f, .6f, .2f, -.2f).transform.localPosition = Vector3.zero;
            Object.Destroy(go, 2.5f);
            chanting[c.Key] = go;
        }

        internal static void StopChant(Object p)
        {
            // The Unity liveness check on go covers entries whose 2.5 s timer has already run out.
            if (p && chanting.TryGetValue(p, out GameObject go)) { chanting.Remove(p); if (go) Object.Destroy(go); }
        }

        internal static void Run(Cast c)
        {
            StopChant(c.Key);
            Vector3 o = c.Origin, dir = c.Dir;
            // Slash-axis (horizontal, perpendicular to the cut) and up.
            Vector3 ax = Vector3.Cross(Vector3.up, dir);
            // If dir is within about 6° of vertical the cross with up is near zero, so forward is
            // used instead.
            if (ax.sqrMagnitude < .01f) ax = Vector3.Cross(Vector3.forward, dir);
            ax.Normalize();
            // dir, ax and up form the orthonormal frame used by every region test below.
            Vector3 up = Vector3.Cross(dir, ax).normalized;
            // Tear line, near to far.
            for (int i = 0; i < 24; i++)
            {
                // 24 samples from 1.5 to 70.5, spaced 3 apart; the last argument grows with
                // distance, from 0.006 to about 0.27.
                float d = 1.5f + i * 3f;
                Vector3 p = o + dir * d;
                float top = HalfHeight, bot = HalfHeight;
                // Each line is clipped to the nearest world surface within 14 above and below; a
                // ceiling 3 up and a floor 1 down give a 4-long line centered 1 above p.
                if (Physics.Raycast(p, up, out RaycastHit h, HalfHeight, Combat.WorldMask, QueryTriggerInteraction.Ignore)) top = h.distance;
                if (Physics.Raycast(p, -up, out RaycastHit h2, HalfHeight, Combat.WorldMask, QueryTriggerInteraction.Ignore)) bot = h2.distance;
                Vector3 mid = p + up * ((top - bot) * 0.5f);
                Vfx.SlashLine(mid, up, top + bot, .12f, Vfx.Red, .7f, d / 260f);
            }
            // Cracks branching off the tear into the world.
            for (int i = -4; i <= 4; i++)
            {
                // Nine rays fan from -60° to 60° about ax, staying in the plane of the cut.
                Vector3 ray = Quaternion.AngleAxis(i * 15f, ax) * dir;
                if (Physics.Raycast(o, ray, out RaycastHit h, Length, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    // cutDir lies in the hit surface and is perpendicular to ax, so each mark
                    // lines up with the cut plane.
                    Vector3 p = h.point, cutDir = Vector3.Cross(ax, h.normal);
                    Vfx.CutMark(p, h.normal, cutDir, 4f, 12f);
                }
            }
            Sfx.Play(SfxId.Tear, o, 1f);
            Sfx.Play(SfxId.Tear, o + dir * 25f, .8f);
            Vfx.Shake(o + dir * 10f, 12f, .9f);
            Vfx.LightFlash(o + dir * 4f, Color.white, 6f, 20f, .4f);
            if (c.Local) Hud.WorldCut();

            if (c.Hostile && BossHits.LocalTarget(out PlayerAvatar me))
            {
                Vector3 rel = BossHits.Center(me) - o;
                float along = Vector3.Dot(rel, dir);
                // Region test in frame coordinates: from 1 behind the origin to Length ahead,
                // within 2.2 sideways and 14 vertically.
                if (along > -1f && along < Length && Mathf.Abs(Vector3.Dot(rel, ax)) < HalfThickness && Mathf.Abs(Vector3.Dot(rel, up)) < HalfHeight)
                {
                    Hud.WorldCut();
                    // The 14 knockback pushes the player out to whichever side of the cut they
                    // stand on; the .001 sends a player exactly on the plane toward +ax.
                    BossHits.Hurt(c, me, 60, ax * Mathf.Sign(Vector3.Dot(rel, ax) + .001f) * 14f, 2f);
                }
            }
            // Enemies along the line take damage.
            if (!c.Hostile) foreach (Enemy e in Combat.Enemies())
            {
                Vector3 p = Combat.Center(e), rel = p - o;
                float along = Vector3.Dot(rel, dir);
                if (along < -1f || along > Length) continue;
                if (Mathf.Abs(Vector3.Dot(rel, ax)) > HalfThickness || Mathf.Abs(Vector3.Dot(rel, up)) > HalfHeight) continue;
                Vfx.SlashLine(p, up, 3.5f, .15f, Vfx.Red, .6f, along / 260f);
                Vfx.Burst(p, Vfx.Blood, Vfx.DarkRed, 30, 6f, .16f, .9f, 1.2f, Vfx.SmokeMat, .3f);
                Combat.HurtEnemy(e, 450f * c.Power, ax * Mathf.Sign(Vector3.Dot(rel, ax) + .001f), 3f, 8f, .4f);
            }
            // Runs on the host only; the box is centered 35 ahead with half-depth 35, so it spans
            // 0 to 70 along dir with the same width and height as the other tests.
            if (Combat.IsHost)
            {
                Vector3 bc = o + dir * 35f;
                Vector3 hh = new Vector3(HalfThickness, HalfHeight, 35f);
                Quaternion rt = Quaternion.LookRotation(dir, up);
                Combat.DamageDoorsBox(bc, hh, rt, 100f, o);
                Combat.HitObjectsBox(bc, hh, rt, Combat.Impact.Heavy, 6f, o);
            }
            // Friendly fire uses the same region test as the hostile case, with a fixed 50 damage.
            if (Combat.CanTakeFriendlyFire(c, out PlayerAvatar victim))
            {
                Vector3 targetCenter = Combat.LocalPlayerCenter(out _);
                Vector3 rel = targetCenter - o;
                float along = Vector3.Dot(rel, dir);
                if (along > -1f && along < Length && Mathf.Abs(Vector3.Dot(rel, ax)) < HalfThickness && Mathf.Abs(Vector3.Dot(rel, up)) < HalfHeight)
                    Combat.HurtLocalPlayer(victim, 50);
            }
        }
    }
}
