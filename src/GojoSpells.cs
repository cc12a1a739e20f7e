/*
 * Implements Gojo's techniques, shared by player casts and the boss. Each entry point takes a
 * Cast. When Cast.Hostile is false, only the host damages enemies, doors and objects; when it is
 * true, each client checks only its own local player through BossHits. Blue and Purple spawn
 * MonoBehaviours that live over several frames and then destroy themselves. HollowPurple keeps one
 * charge object per owner between Charge and Fire. Red, Infinity and Blink do all their work
 * within a single call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    internal static class GojoStats
    {
        /// <summary>
        /// The base multiplier of 2 is scaled by the configured damage multiplier, so at a setting
        /// of 1 a 7 × Power hit deals 14.
        /// </summary>
        internal static float Power => 2f * SukunaConfig.DamageMultiplier.Value;
        internal const float MaxEnergy = 300f, Regen = 14f;
        internal static readonly Color Blue = new Color(0.25f, 0.55f, 1f), BlueCore = new Color(0.8f, 0.92f, 1f);
        internal static readonly Color Red = new Color(1f, 0.12f, 0.1f), RedCore = new Color(1f, 0.8f, 0.75f);
        internal static readonly Color Purple = new Color(0.6f, 0.15f, 1f), PurpleCore = new Color(0.95f, 0.8f, 1f);
    }

    // Blue: an orb flies out, drags nearby targets toward its core, then collapses.
    internal sealed class BlueOrb : MonoBehaviour
    {
        private Cast c;
        private Vector3 target;
        private GameObject orb;
        private ParticleSystem inward;
        private bool pulling;
        /// <summary>
        /// t is the time spent pulling, tick is the countdown to the next pull, and pullTime is the
        /// total pull duration.
        /// </summary>
        private float t, tick, pullTime;
        private const float Radius = 6f;

        internal static void Run(Cast c)
        {
            Sfx.Play(SfxId.Chant, c.Origin, 0.6f);
            new GameObject("Blue").AddComponent<BlueOrb>().Init(c);
        }

        private void Init(Cast cast)
        {
            c = cast;
            // The travel distance has a floor of 1.5 m, so a small or zero Extra still moves the
            // orb away from the caster.
            float dist = Mathf.Max(1.5f, c.Extra);
            target = c.Origin + c.Dir * dist;
            // Boss orbs pull for 2.2 s; player orbs pull for 2.6 s.
            pullTime = c.Hostile ? 2.2f : 2.6f;
            orb = Vfx.Orb("Blue Orb", c.Origin, 0.2f, GojoStats.BlueCore, GojoStats.Blue, 3f);
            orb.transform.SetParent(transform, true);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (!pulling)
            {
                orb.transform.position = Vector3.MoveTowards(orb.transform.position, target, 22f * dt);
                // Once the orb is within 0.1 m of its destination (squared distance under 0.01),
                // it switches to pulling.
                if ((orb.transform.position - target).sqrMagnitude < 0.01f) StartPull();
                return;
            }
            t += dt;
            float f = Mathf.Clamp01(t / pullTime);
            // The scale grows along a quarter sine, from 1 up to 1.9 once t reaches pullTime.
            orb.transform.localScale = Vector3.one * (1f + 0.9f * Mathf.Sin(f * Mathf.PI * 0.5f));
            tick -= dt;
            // tick starts at zero, so the first pull happens on the first pulling frame and then
            // every 0.25 s. That gives roughly 9 pulls for a boss orb and 11 for a player orb.
            if (tick <= 0f) { tick = 0.25f; Pull(); }
            if (t >= pullTime) Collapse();
        }

        private void StartPull()
        {
            pulling = true;
            inward = Vfx.Emitter("Blue Inward", target, transform, Vfx.GlowMat, GojoStats.BlueCore, GojoStats.Blue, 90f, -9f, 0.12f, 0.5f, 4.2f, 0f, ParticleSystemShapeType.Sphere);
            Vfx.Shockwave(target, Vector3.up, Radius, 0.08f, GojoStats.Blue, 0.6f);
            Sfx.Play(SfxId.Domain, target, 0.35f);
        }

        private void Pull()
        {
            if (!c.Hostile)
            {
                if (!Combat.IsHost) return;
                foreach (var e in Combat.Enemies())
                {
                    Vector3 to = target - Combat.Center(e);
                    if (to.magnitude > Radius) continue;
                    // The last argument grows 1.2 per metre of distance, capped at 4. For example,
                    // an enemy 2 m from the core gets 2.4.
                    Combat.HurtEnemy(e, 7f * GojoStats.Power, to, 0.6f, Mathf.Min(4f, to.magnitude * 1.2f));
                }
                Combat.PullObjects(target, Radius, 4f);
            }
            else
            {
                if (!BossHits.LocalTarget(out var pl)) return;
                Vector3 to = target - BossHits.Center(pl);
                // The hostile pull needs both the 6 m radius and a clear line from the core to the
                // player. Each tick deals 2 damage.
                if (to.magnitude < Radius && Combat.LineOfSight(target, BossHits.Center(pl)))
                    BossHits.Hurt(c, pl, 2, to.normalized * 5f, 0.6f);
            }
        }

        private void Collapse()
        {
            Vfx.Burst(target, GojoStats.BlueCore, GojoStats.Blue, 40, 6f, 0.2f, 0.6f, 0f, Vfx.GlowMat, 0.3f);
            Vfx.LightFlash(target, GojoStats.Blue, 6f, 10f, 0.4f);
            Vfx.Shake(target, 4f, 0.3f);
            Sfx.Play(SfxId.BlackFlash, target, 0.6f);
            // The final hit covers only a 2.5 m radius around the core, much smaller than the 6 m
            // pull.
            if (!c.Hostile && Combat.IsHost)
            {
                foreach (var e in Combat.Enemies())
                    if (Vector3.Distance(Combat.Center(e), target) < 2.5f)
                        Combat.HurtEnemy(e, 30f * GojoStats.Power, Random.onUnitSphere, 1.5f, 2f);
                Combat.HitObjectsSphere(target, 2.5f, Combat.Impact.Medium, 2f, 0.3f);
                Combat.DamageDoorsSphere(target, 2.5f, 50f, target);
            }
            else if (c.Hostile && BossHits.LocalTarget(out var pl) && Vector3.Distance(BossHits.Center(pl), target) < 2.5f)
            {
                BossHits.Hurt(c, pl, 15, Vector3.up * 6f, 1.5f);
            }
            Vfx.StopEmitter(inward, 0.6f);
            Destroy(gameObject);
        }
    }

    // Red: a contained detonation. Hits everything in a cone and repels it.
    internal static class RedBlast
    {
        /// <summary>
        /// Range is the reach of the cone; HalfAngle is measured in degrees from the cast
        /// direction.
        /// </summary>
        private const float Range = 13f, HalfAngle = 40f;

        internal static void Run(Cast c)
        {
            // A local caster's orb appears 1.6 m ahead instead of 0.6 m.
            var orb = Vfx.Orb("Red Orb", c.Origin + c.Dir * (c.Local ? 1.6f : 0.6f), 0.15f, GojoStats.RedCore, GojoStats.Red, 4f);
            Vfx.Animate(orb, 0.25f, k => orb.transform.localScale = Vector3.one * (1f + 1.2f * k) * (1f - k * k), 0f);
            // Three shockwaves at 1.5, 4.5 and 7.5 m along the aim, with radii 2, 3.8 and 5.6.
            for (int i = 0; i < 3; i++) Vfx.Shockwave(c.Origin + c.Dir * (1.5f + i * 3f), c.Dir, 2f + i * 1.8f, 0.12f, GojoStats.Red, 0.45f + i * 0.1f);
            Vfx.Burst(c.Origin + c.Dir * 2f, GojoStats.RedCore, GojoStats.Red, 50, 16f, 0.2f, 0.5f, 0f, Vfx.GlowMat, 0.4f);
            Vfx.LightFlash(c.Origin + c.Dir * 2f, GojoStats.Red, 8f, 14f, 0.4f);
            Vfx.Shake(c.Origin, 6f, 0.4f);
            Sfx.Play(SfxId.FireLaunch, c.Origin, 0.8f);
            Sfx.Play(SfxId.BlackFlash, c.Origin, 0.7f);
            if (!c.Hostile)
            {
                if (!Combat.IsHost) return;
                foreach (var e in Combat.Enemies())
                {
                    Vector3 to = Combat.Center(e) - c.Origin;
                    float d = to.magnitude;
                    // Within 2.5 m an enemy is hit regardless of angle or line of sight. Farther
                    // out, it must be inside the 40° half-angle cone and visible.
                    if (d > Range || (d > 2.5f && Vector3.Angle(c.Dir, to) > HalfAngle)) continue;
                    if (d > 2.5f && !Combat.LineOfSight(c.Origin, Combat.Center(e))) continue;
                    // Damage falls off linearly to 60% at full range. With Power 2, that is 110 at
                    // point blank and 88 at 6.5 m. Knockback tilts upward more for distant
                    // enemies.
                    Combat.HurtEnemy(e, 55f * GojoStats.Power * (1f - 0.4f * d / Range), to + Vector3.up * (0.3f * d), 2f, 18f);
                }
                Combat.DamageDoorsSphere(c.Origin + c.Dir * 4f, 4f, 60f, c.Origin);
                Combat.HitObjectsSphere(c.Origin + c.Dir * 5f, 5f, Combat.Impact.Heavy, 12f, 0.3f);
            }
            else if (BossHits.LocalTarget(out var pl))
            {
                Vector3 to = BossHits.Center(pl) - c.Origin;
                // Unlike the enemy branch, the player check always requires line of sight, even
                // within 2.5 m.
                if (to.magnitude < Range && (to.magnitude < 2.5f || Vector3.Angle(c.Dir, to) < HalfAngle) && Combat.LineOfSight(c.Origin, BossHits.Center(pl)))
                    BossHits.Hurt(c, pl, 25, (to.normalized + Vector3.up * 0.4f) * 20f, 2f);
            }
        }
    }

    // Purple: the two orbs converge into one fast sphere that cuts a line and erases whatever it touches.
    internal static class HollowPurple
    {
        /// <summary>
        /// Keyed by the boss enemy for hostile casts and by the caster otherwise, so each owner has
        /// at most one charge visual at a time.
        /// </summary>
        private static readonly Dictionary<Object, GameObject> charging = new Dictionary<Object, GameObject>();

        internal static void Charge(Cast c)
        {
            Object owner = c.Hostile ? (Object)c.Enemy : c.Caster;
            // Clearing any earlier charge first means a repeated Charge replaces the old visual
            // instead of leaking it.
            StopCharge(owner);
            var go = new GameObject("Purple Charge");
            Transform follow = c.Hostile ? c.Enemy.HandPoint : c.Caster.transform;
            go.transform.position = c.Origin;
            var blue = Vfx.Orb("Blue", c.Origin, 0.16f, GojoStats.BlueCore, GojoStats.Blue, 2f);
            var red = Vfx.Orb("Red", c.Origin, 0.16f, GojoStats.RedCore, GojoStats.Red, 2f);
            blue.transform.SetParent(go.transform, true); red.transform.SetParent(go.transform, true);
            bool local = c.Local;
            Vfx.Animate(go, c.Hostile ? 1.6f : 4f, k =>
            {
                if (follow)
                {
                    // The charge follows the boss hand, the local player's camera 0.8 m forward,
                    // or a point in front of and above a remote caster.
                    Vector3 origin = c.Hostile ? follow.position
                        : local && Camera.main ? Camera.main.transform.position + Camera.main.transform.forward * 0.8f
                        : follow.position + Vector3.up * 1.3f + follow.forward * 0.6f;
                    go.transform.position = origin;
                }
                // Separation narrows from 0.9 to 0.05. For players, the factor of 2.6 closes it
                // once k reaches about 0.38. For the boss, it closes only at k = 1.
                float sep = Mathf.Lerp(0.9f, 0.05f, Mathf.Clamp01(k * (c.Hostile ? 1f : 2.6f)));
                Vector3 side = follow ? follow.right : Vector3.right;
                if (local && Camera.main) side = Camera.main.transform.right;
                blue.transform.position = go.transform.position - side * sep;
                red.transform.position = go.transform.position + side * sep;
            }, 0f);
            charging[owner] = go;
            Sfx.Play(SfxId.Chant, c.Origin, 0.8f);
        }

        internal static void StopCharge(Object key)
        {
            // A null key or a missing entry does nothing, so StopCharge is safe to call when no
            // charge exists.
            if (!key || !charging.TryGetValue(key, out var go)) return;
            charging.Remove(key);
            if (go) Object.Destroy(go);
        }

        internal static void Fire(Cast c)
        {
            StopCharge(c.Hostile ? (Object)c.Enemy : c.Caster);
            // A banner is shown to the caster, to players within 20 m of another player's cast, or
            // to players within 30 m of the boss.
            if (c.Local || (c.Caster && PlayerAvatar.instance && Vector3.Distance(c.Origin, PlayerAvatar.instance.transform.position) < 20f))
                Hud.Banner("HOLLOW PURPLE", "", GojoStats.Purple, 1.6f);
            else if (c.Hostile && PlayerAvatar.instance && Vector3.Distance(c.Origin, PlayerAvatar.instance.transform.position) < 30f)
                Hud.Banner("HOLLOW PURPLE", "", GojoStats.Purple, 1.6f);
            Sfx.Play(SfxId.Tear, c.Origin, 1f);
            Sfx.Play(SfxId.Boom, c.Origin, 0.6f);
            Vfx.LightFlash(c.Origin, GojoStats.Purple, 10f, 20f, 0.6f);
            Vfx.Shake(c.Origin, 10f, 0.7f);
            new GameObject("Hollow Purple").AddComponent<PurpleSphere>().Init(c);
        }
    }

    internal sealed class PurpleSphere : MonoBehaviour
    {
        private Cast c;
        private GameObject orb;
        private ParticleSystem trail;
        /// <summary>
        /// These sets make each enemy, and each door or object passed to the capsule calls, count
        /// only once across the sphere's flight.
        /// </summary>
        private readonly HashSet<Enemy> hit = new HashSet<Enemy>();
        private readonly HashSet<Object> hitObjects = new HashSet<Object>();
        private float traveled, markAt;
        private bool hitLocal;
        private const float Speed = 24f, Range = 55f, HitRadius = 2.4f;

        internal void Init(Cast cast)
        {
            c = cast;
            transform.position = c.Origin;
            orb = Vfx.Orb("Purple Orb", c.Origin, 0.9f, GojoStats.PurpleCore, GojoStats.Purple, 6f);
            orb.transform.SetParent(transform, true);
            trail = Vfx.Emitter("Purple Trail", c.Origin, transform, Vfx.GlowMat, GojoStats.PurpleCore, GojoStats.Purple, 120f, 1.5f, 0.6f, 0.7f, 0.8f, 0f, ParticleSystemShapeType.Sphere);
        }

        private void Update()
        {
            // Hits are tested against the whole segment moved this frame, so the fast sphere (24
            // m/s) cannot skip over a target between frames.
            Vector3 from = transform.position, to = from + c.Dir * Speed * Time.deltaTime;
            transform.position = to;
            traveled += Vector3.Distance(from, to);
            if (!c.Hostile)
            {
                if (Combat.IsHost)
                {
                    foreach (var e in Combat.Enemies())
                        if (!hit.Contains(e) && Combat.DistanceToSegment(Combat.Center(e), from, to) <= HitRadius)
                        {
                            hit.Add(e);
                            Combat.HurtEnemy(e, 450f * GojoStats.Power, c.Dir, 3f, 12f);
                        }
                    Combat.DamageDoorsCapsule(from, to, HitRadius, 100f, hitObjects);
                    Combat.HitObjectsCapsule(from, to, HitRadius, Combat.Impact.Heavy, 8f, hitObjects);
                }
            }
            else if (!hitLocal && BossHits.LocalTarget(out var pl) && Combat.DistanceToSegment(BossHits.Center(pl), from, to) < 2.2f)
            {
                hitLocal = true;
                BossHits.Hurt(c, pl, 70, (c.Dir + Vector3.up * 0.5f) * 25f, 2.5f);
            }
            if (traveled >= markAt)
            {
                // markAt starts at zero, so the first ground cut is placed on the first frame,
                // then every 1.5 m travelled, wherever ground lies within 2.2 m below.
                markAt += 1.5f;
                if (Physics.Raycast(to, Vector3.down, out var g, 2.2f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                    Vfx.CutMark(g.point, g.normal, c.Dir, 1.8f, 10f);
            }
            // At 24 m/s the sphere reaches its 55 m range in about 2.3 s, then bursts and removes
            // itself.
            if (traveled >= Range)
            {
                Vfx.Burst(to, GojoStats.PurpleCore, GojoStats.Purple, 50, 8f, 0.4f, 0.8f, 0f, Vfx.GlowMat, 0.8f);
                Vfx.StopEmitter(trail, 1f);
                Destroy(gameObject);
            }
        }
    }

    // Infinity unveiling: a short burst that pushes off enemies standing close.
    internal static class InfinityPulse
    {
        internal static void Run(Cast c)
        {
            // The visual shell plays on every client; only the host applies the push.
            var shell = Vfx.Orb("Infinity", c.Origin, 0.55f, new Color(0.7f, 0.85f, 1f, 0.05f), new Color(0.5f, 0.75f, 1f, 0.12f), 0f);
            Vfx.Animate(shell, 0.45f, k => shell.transform.localScale = Vector3.one * (1f + 0.3f * k), 0f);
            if (!Combat.IsHost) return;
            foreach (var e in Combat.Enemies())
            {
                Vector3 to = Combat.Center(e) - c.Origin;
                if (to.magnitude > 2.6f) continue;
                // Zero damage: this only knocks back enemies within 2.6 m of the origin, away from
                // it and slightly upward.
                Combat.HurtEnemy(e, 0f, to + Vector3.up * 0.2f, 0.3f, 5f);
            }
        }
    }

    // Gojo's blink: instant, with pops at both ends.
    internal static class Blink
    {
        internal static void Run(Cast c)
        {
            // The far end is Extra metres along the cast direction, and both the start and end
            // points get the same pop effect.
            Vector3 far = c.Origin + c.Dir * c.Extra;
            foreach (var p in new[] { c.Origin, far })
            {
                Vfx.Burst(p + Vector3.up, GojoStats.BlueCore, GojoStats.Blue, 18, 3f, 0.12f, 0.4f, 0f, Vfx.GlowMat, 0.5f);
                Vfx.LightFlash(p + Vector3.up, GojoStats.Blue, 2.5f, 5f, 0.25f);
            }
            Sfx.Play(SfxId.Slash, c.Origin, 0.4f);
            Sfx.Play(SfxId.Heal, far, 0.5f);
        }
    }
}
