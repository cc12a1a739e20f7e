/*
 * Runs a charged fire attack from its first glow to its burning ground. Charge puts a glowing, lit
 * object on the caster's hand and stores it in a dictionary under the cast's key. Fire removes
 * that glow and spawns a FugaArrow that moves along the cast direction each frame until it meets a
 * target, a wall or its range. On detonation the arrow applies area damage and leaves a FireField
 * that damages whatever stands in it for a few seconds. Hostile casts hurt players through
 * BossHits; other casts hurt enemies through Combat, and some of that damage runs only when
 * Combat.IsHost is set.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    internal static class Fuga
    {
        /// <summary>
        /// Glow objects for casts that are still charging, keyed by the cast's key object; at most
        /// one glow per key.
        /// </summary>
        private static readonly Dictionary<Object, GameObject> charging = new Dictionary<Object, GameObject>();

        internal static void Charge(Cast c)
        {
            // Any earlier glow under the same key is removed first, so a second Charge replaces
            // the glow instead of leaving an orphan in the dictionary.
            StopCharge(c.Key);

            // Local casts get no glow; only the cleanup above runs for them.
            if (c.Local)
                return;

            GameObject glow = new GameObject("Fuga Charge");
            FollowHand follow = glow.AddComponent<FollowHand>();
            follow.Target = c.Caster;
            // FollowHand prefers Anchor over Target, so hostile casts track the enemy's hand point
            // instead of the caster's body.
            if (c.Hostile)
                follow.Anchor = c.Enemy.HandPoint;

            // The emitter is parented to the glow, and its local position is reset to zero so the
            // flames sit on the glow's origin.
            Vfx.Emitter("Fuga Charge Flames", glow.transform.position, glow.transform, Vfx.FireMat,
                Vfx.FireYellow, Vfx.FireOrange, 50f, 0.6f, 0.22f, 0.45f, 0.12f, -0.4f, ParticleSystemShapeType.Sphere)
                .transform.localPosition = Vector3.zero;

            Light l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Vfx.FireOrange;
            l.range = 5f;
            l.intensity = 2.5f;

            // The glow removes itself after 3 s even if StopCharge never runs; its dictionary
            // entry then points at a destroyed object, which the later `if (g)` check handles.
            Object.Destroy(glow, 3f);
            charging[c.Key] = glow;
            Sfx.Play(SfxId.FireCharge, c.Origin, 0.7f);
        }

        internal static void StopCharge(Object key)
        {
            // Unity's Object bool conversion makes a null or destroyed key skip the lookup
            // entirely.
            if (key && charging.TryGetValue(key, out GameObject g))
            {
                charging.Remove(key);
                if (g)
                    Object.Destroy(g);
            }
        }

        internal static void Fire(Cast c)
        {
            StopCharge(c.Key);

            Sfx.Play(SfxId.FireLaunch, c.Origin, 1f);
            Vfx.LightFlash(c.Origin, Vfx.FireOrange, 5f, 7f, 0.3f);

            GameObject shot = new GameObject("Fuga Arrow");
            // The rotation only orients the object; FugaArrow moves along c.Dir, not along
            // transform.forward.
            shot.transform.SetPositionAndRotation(c.Origin, Quaternion.LookRotation(c.Dir));
            shot.AddComponent<FugaArrow>().Init(c);
        }
    }

    /// <summary>
    /// Keeps the charge glow at a hand each frame. If neither an anchor nor a caster is alive, it
    /// destroys its own object.
    /// </summary>
    internal sealed class FollowHand : MonoBehaviour
    {
        internal PlayerAvatar Target;
        internal Transform    Anchor;

        /// <summary>
        /// LateUpdate runs after the frame's movement, so the glow lands on the hand's final
        /// position for that frame.
        /// </summary>
        private void LateUpdate()
        {
            if (Anchor)
                transform.position = Anchor.position;
            else if (Target)
            {
                Transform t = Target.transform;
                // With no anchor, the glow sits 1.15 up, 0.55 forward and 0.25 to the right of the
                // caster's pivot.
                transform.position = t.position + Vector3.up * 1.15f + t.forward * 0.55f + t.right * 0.25f;
            }
            else
                Destroy(gameObject);
        }
    }

    // A straight fireball trailing sparks; detonates on enemies along the path, on world
    // impacts and at max range.
    internal sealed class FugaArrow : MonoBehaviour
    {
        private Cast  c;

        /// <summary>
        /// At 34 units/s the 55-unit range is covered in about 1.6 s.
        /// </summary>
        private const float Speed = 34f;
        private const float Range = 55f;
        private float traveled;
        private LineRenderer core, glow;
        private ParticleSystem trail;
        /// <summary>
        /// Set by Explode so Update stops stepping during the rest of the frame, before Destroy
        /// takes effect.
        /// </summary>
        private bool exploded;

        internal void Init(Cast cast)
        {
            c = cast;

            core = Vfx.Line("Fuga Core", 2, 0.12f, new Color(1f, 0.95f, 0.8f));
            glow = Vfx.Line("Fuga Glow", 2, 0.45f, new Color(1f, 0.45f, 0.08f, 0.55f));
            core.transform.SetParent(transform, false);
            glow.transform.SetParent(transform, false);
            // Width multiplier along each line: 0.2 at the tail (index 0), full width at 80 %, and
            // 0.3 at the head.
            AnimationCurve thin = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0.3f));
            core.widthCurve = thin;
            glow.widthCurve = thin;

            trail = Vfx.Emitter("Fuga Trail", transform.position, transform, Vfx.FireMat, Vfx.FireYellow, Vfx.FireOrange,
                90f, 0.5f, 0.35f, 0.5f, 0.08f, -0.3f, ParticleSystemShapeType.Sphere);

            Light l = gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Vfx.FireOrange;
            l.range = 8f;
            l.intensity = 4f;
            l.shadows = LightShadows.None;
        }

        private void Update()
        {
            if (exploded)
                return;

            Vector3 o = transform.position;
            float step = Speed * Time.deltaTime;
            // This frame's step is swept with a 0.15-radius sphere; at 60 fps that step is about
            // 0.57 units.
            bool hit = Physics.SphereCast(o, 0.15f, c.Dir, out RaycastHit rh, step, Combat.WorldMask, QueryTriggerInteraction.Ignore);
            // On a wall hit, the end is pulled 0.2 back along the direction so the blast is not
            // placed inside the surface.
            Vector3 end = hit ? rh.point - c.Dir * 0.2f : o + c.Dir * step;

            if (c.Hostile)
            {
                // Hostile arrows ignore players for their first 1.5 units of travel. After that,
                // any player within 1.1 of the segment walked this frame sets it off.
                if (traveled > 1.5f && BossHits.AnyPlayerNear(o, end, 1.1f, out Vector3 victim))
                {
                    Explode(victim - c.Dir * 0.3f);
                    return;
                }
            }
            else
            {
                // Every enemy is tested against this frame's segment, and the first one within 1.1
                // of its center triggers the blast.
                foreach (Enemy en in Combat.Enemies())
                {
                    Vector3 ep = Combat.Center(en);
                    if (Combat.DistanceToSegment(ep, o, end) < 1.1f)
                    {
                        Explode(ep - c.Dir * 0.3f);
                        return;
                    }
                }
            }

            transform.position = end;
            // Traveled counts the distance actually moved, which is shorter than the step when the
            // cast hit something.
            traveled += Vector3.Distance(o, end);

            Vector3 head = end;
            // The visible bolt is 1.6 units long behind the head; the glow line extends 0.3 past
            // the tail and 0.15 past the head.
            Vector3 tail = end - c.Dir * 1.6f;
            core.SetPosition(0, tail);
            core.SetPosition(1, head);
            glow.SetPosition(0, tail - c.Dir * 0.3f);
            glow.SetPosition(1, head + c.Dir * 0.15f);

            // The range check comes after the move, so the blast can land up to one step past 55
            // units.
            if (hit || traveled >= Range)
                Explode(end);
        }

        private void Explode(Vector3 at)
        {
            exploded = true;
            // The radius grows by 0.05 per finger: 10 fingers give 6.0, and the fire field left
            // behind gets 0.75 of that, 4.5.
            float flamesRadius = 5.5f + 0.05f * c.Fingers;
            Vfx.Explosion(at, 1.5f + 0.03f * c.Fingers);
            Vfx.Burst(at, Vfx.FireYellow, Vfx.FireOrange, 60, 10f, 0.5f, 0.9f, -0.1f, Vfx.FireMat, 0.6f);
            Vfx.LightFlash(at, Vfx.FireOrange, 12f, flamesRadius * 3f, 1.2f);
            Vfx.Shake(at, 10f, 0.7f);
            Sfx.Play(SfxId.Boom, at, 1f);

            GameObject flames = new GameObject("Fuga Flames");
            flames.transform.position = at;
            flames.AddComponent<FireField>().Init(c, flamesRadius * 0.75f);

            // Host-resolved target hits.
            if (c.Hostile && BossHits.LocalNear(at, flamesRadius * 0.8f, false, out PlayerAvatar victim))
            {
                // Damage falls from 45 at the center to 27 at the 0.8-radius edge. Within 2 units
                // it applies without a line-of-sight test.
                Vector3 p = BossHits.Center(victim);
                Vector3 to = p - at;
                float d = to.magnitude;
                if (d < 2f || Combat.LineOfSight(at + Vector3.up * 0.2f, p))
                    BossHits.Hurt(c, victim, Mathf.RoundToInt(45f * (1f - 0.5f * d / flamesRadius)),
                        (to.normalized + Vector3.up * 0.6f) * 16f, 2f);
            }

            if (!c.Hostile)
            {
                foreach (Enemy en in Combat.Enemies())
                {
                    Vector3 ep = Combat.Center(en);
                    Vector3 to = ep - at;
                    float d = to.magnitude;
                    // Enemies outside the radius are skipped, and so are enemies more than 2 units
                    // away with no line of sight from just above the blast point.
                    if (d > flamesRadius || (d > 2f && !Combat.LineOfSight(at + Vector3.up * 0.2f, ep)))
                        continue;
                    // The hit burst plays for every client that runs this, but the damage runs
                    // only on the host.
                    Vfx.Burst(ep, Vfx.FireYellow, Vfx.FireOrange, 12, 3f, 0.3f, 0.6f, -0.2f, Vfx.FireMat, 0.3f);
                    if (Combat.IsHost)
                    {
                        // Falloff runs from 1 at the center to 0.5 at the radius; e.g. d = 3 with
                        // a radius of 6 gives 0.75, so 105 × Power damage.
                        float falloff = 1f - 0.5f * d / flamesRadius;
                        Combat.HurtEnemy(en, 140f * c.Power * falloff, (to.normalized + Vector3.up * 0.5f).normalized, 3f, 10f * falloff, 0f);
                    }
                }
            }

            if (Combat.IsHost)
            {
                // Doors are damaged within 0.7 of the radius, and physics objects are struck
                // within the full radius.
                Combat.DamageDoorsSphere(at, flamesRadius * 0.7f, 80f, at, null);
                Combat.HitObjectsSphere(at, flamesRadius, Combat.Impact.Heavy, 9f, 0.6f, null);
            }

            if (Combat.CanTakeFriendlyFire(c, out PlayerAvatar me))
            {
                // Self-damage uses the same falloff on 35, so 35 at the center and 21 at the
                // 0.8-radius cutoff.
                float d = Vector3.Distance(Combat.LocalPlayerCenter(out _), at);
                if (d < flamesRadius * 0.8f)
                    Combat.HurtLocalPlayer(me, Mathf.RoundToInt(35f * (1f - 0.5f * d / flamesRadius)));
            }

            // The trail is handed to StopEmitter with a 1.5 delay, while the two lines and the
            // arrow are destroyed now.
            Vfx.StopEmitter(trail, 1.5f);
            Destroy(core.gameObject);
            Destroy(glow.gameObject);
            Destroy(gameObject);
        }
    }

    // Lingering ground fire that burns whatever stands in it.
    internal sealed class FireField : MonoBehaviour
    {
        private Cast   c;
        private float  radius;
        /// <summary>
        /// Lifetime in seconds. Because tick starts at 0 and resets to 0.5, damage lands about nine
        /// times (near t = 0, 0.5 … 4.0).
        /// </summary>
        private float  life = 4.5f;
        private float  t;
        private float  tick;
        private ParticleSystem flames, embers;
        private Light  glow;

        internal void Init(Cast cast, float r)
        {
            c = cast;
            radius = r;

            // Settle onto the floor.
            Vector3 p = transform.position;
            // Searches down from 0.5 above the blast for up to 4 units; with no floor found, the
            // field stays at the blast point.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out RaycastHit rh, 4f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                p = rh.point;
            transform.position = p;

            flames = Vfx.Emitter("Fuga Ground Fire", p, transform, Vfx.FireMat, Vfx.FireYellow, Vfx.FireOrange,
                110f, 1.6f, 0.7f, 0.8f, r, -0.3f, ParticleSystemShapeType.Sphere);
            // Facing the emitter up puts the box's thin 0.1 axis vertical, giving a flat square
            // 1.6 × r on a side.
            flames.transform.rotation = Quaternion.LookRotation(Vector3.up);
            ParticleSystem.ShapeModule sh = flames.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(r * 1.6f, r * 1.6f, 0.1f);

            embers = Vfx.Emitter("Fuga Embers", p, transform, Vfx.GlowMat, Vfx.FireYellow, Vfx.Red, 35f, 2.5f, 0.06f, 1.4f, r * 0.8f, -0.3f, ParticleSystemShapeType.Sphere);

            glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = Vfx.FireOrange;
            glow.range = r * 2.5f;
            glow.intensity = 3f;
            glow.shadows = LightShadows.None;
        }

        private void Update()
        {
            t += Time.deltaTime;
            // Intensity flickers between 3 and 4.5 through Perlin noise and fades linearly to zero
            // over the last second of life.
            glow.intensity = (3f + Mathf.PerlinNoise(t * 6f, 0.3f) * 1.5f) * Mathf.Clamp01((life - t) / 1f);

            tick -= Time.deltaTime;
            if (tick <= 0f && t < life)
            {
                tick = 0.5f;

                // Hits are tested in a cylinder: horizontal distance under the radius and height
                // difference under 2; hostile fields deal 4 per tick.
                if (c.Hostile && BossHits.LocalTarget(out PlayerAvatar victim))
                {
                    Vector3 flat = Vector3.ProjectOnPlane(victim.transform.position - transform.position, Vector3.up);
                    if (flat.magnitude < radius && Mathf.Abs(victim.transform.position.y - transform.position.y) < 2f)
                        BossHits.Hurt(c, victim, 4, Vector3.zero, 1.5f);
                }
                if (!c.Hostile)
                {
                    foreach (Enemy en in Combat.Enemies())
                    {
                        Vector3 ep = Combat.Center(en);
                        // Enemies get a looser 2.5 height tolerance and take 10 × Power per tick.
                        if (Vector3.ProjectOnPlane(ep - transform.position, Vector3.up).magnitude > radius ||
                            Mathf.Abs(ep.y - transform.position.y) > 2.5f)
                            continue;
                        Combat.HurtEnemy(en, 10f * c.Power, Vector3.up, 0.3f, 0f, 0f);
                    }
                }
                if (Combat.CanTakeFriendlyFire(c, out PlayerAvatar me))
                {
                    Vector3 flat = Vector3.ProjectOnPlane(me.transform.position - transform.position, Vector3.up);
                    if (flat.magnitude < radius && Mathf.Abs(me.transform.position.y - transform.position.y) < 2f)
                        Combat.HurtLocalPlayer(me, 3);
                }
            }

            // The emitters get separate stop delays, and the field's object is destroyed in the
            // same frame.
            if (t >= life)
            {
                Vfx.StopEmitter(flames, 1.2f);
                Vfx.StopEmitter(embers, 1.6f);
                Destroy(gameObject);
            }
        }
    }
}
