/*
 * Run creates a self-destroying charge object, Init grounds the ox 1.5 units ahead of the caster,
 * and Update advances it every frame. Each frame it sphere-casts one step ahead, damages whatever
 * lies on the segment between the old and new chest points, and then moves. The hit and hitObjects
 * sets persist across frames, so each enemy and object is struck at most once per charge. Once end
 * is set, the ox sinks for 0.8 seconds and then destroys itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod
{
    // TEN SHADOWS — Piercing Ox.
    //
    // A ground charge along the caster's line: it speeds up, hits everything it passes and
    // stops at a wall or at the end of its range. Damage grows with the distance covered.
    internal sealed class PiercingOx : MonoBehaviour
    {
        private Summon summon;
        private const float Range = 30f;

        private Cast c;
        private BeastModels.Beast ox;
        private Vector3 fwd;
        private float traveled;
        private float phase;
        private ParticleSystem dust;
        private bool hitLocal;
        private float speed = 7f;
        /// <summary>
        /// A negative value means the charge is still running; zero or more counts the seconds
        /// spent sinking.
        /// </summary>
        private float end = -1f;
        private readonly HashSet<Enemy> hit = new HashSet<Enemy>();
        private readonly HashSet<Object> hitObjects = new HashSet<Object>();

        internal static void Run(Cast c)
        {
            new GameObject("Piercing Ox").AddComponent<PiercingOx>().Init(c);
        }

        private void Init(Cast cast)
        {
            c = cast;
            fwd = TenShadows.Flat(c.Dir);
            Vector3 spot = ShadowFx.Ground(c.Origin + fwd * 1.5f, 6f);
            transform.SetPositionAndRotation(spot, Quaternion.LookRotation(fwd));
            ox = BeastModels.Ox(transform);
            summon = Summon.Attach(gameObject, c, 0, 110f, ox.Body, 0.8f, false);
            ShikigamiModels.Layer(transform, 0);
            ShadowFx.Pool(spot, 1.2f, 1f);
            dust = Vfx.Emitter("Ox Dust", spot, transform, Vfx.SmokeMat,
                new Color(0.35f, 0.3f, 0.28f, 0.7f), new Color(0.1f, 0.08f, 0.1f, 0.6f),
                50f, 1.5f, 0.4f, 0.8f, 0.5f, -0.1f, ParticleSystemShapeType.Sphere);
            Sfx.Play(SfxId.FireLaunch, spot, 0.5f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            if (end >= 0f)
            {
                end += dt;
                transform.position -= Vector3.up * dt * 2f;
                if (end > 0.8f)
                {
                    Vfx.StopEmitter(dust, 1f);
                    Destroy(gameObject);
                }
                return;
            }

            // While the summon is frozen nothing advances: no movement, no hits and no distance.
            if (summon && summon.Frozen)
            {
                return;
            }

            // Speed starts at 7 and grows by 22 per second up to 24, which it reaches after about
            // 0.77 seconds.
            speed = Mathf.Min(24f, speed + 22f * dt);
            Vector3 pos = transform.position;
            Vector3 chest = pos + Vector3.up * 0.9f;
            float step = speed * dt;
            bool blocked = Physics.SphereCast(chest, 0.4f, fwd, out RaycastHit wall, step, Combat.WorldMask, QueryTriggerInteraction.Ignore);
            // When the cast hits, the ox stops 0.2 short of the wall. If the wall is closer than
            // 0.2, Max keeps the ox where it is.
            Vector3 next = ShadowFx.Ground(pos + fwd * (blocked ? Mathf.Max(0f, wall.distance - 0.2f) : step), 3f);
            Vector3 nextChest = next + Vector3.up * 0.9f;
            // The damage scale grows by one for every 10 units covered. At 20 units the scale is
            // 3, so a player cast deals 105 times MegumiStats.Power.
            float scale = 1f + traveled / 10f;

            if (!c.Hostile)
            {
                foreach (Enemy enemy in Combat.Enemies())
                {
                    // An enemy counts as passed when its center is within 1.5 of this frame's
                    // chest segment, so fast frames still catch what lies between positions.
                    if (hit.Contains(enemy) || Combat.DistanceToSegment(Combat.Center(enemy), chest, nextChest) > 1.5f)
                    {
                        continue;
                    }
                    hit.Add(enemy);
                    Vfx.Burst(Combat.Center(enemy), Color.white, new Color(0.6f, 0.55f, 0.5f), 20, 6f, 0.15f, 0.4f, 0f, Vfx.GlowMat, 0.3f);
                    Sfx.Play(SfxId.HeavySlash, Combat.Center(enemy), 1f);
                    Combat.HurtEnemy(enemy, 35f * MegumiStats.Power * scale, fwd + Vector3.up * 0.3f, 1.5f, 8f + 2f * scale, 0f);
                }
                // Only the host damages doors and physics objects. Enemy hits above run on every
                // client.
                if (Combat.IsHost)
                {
                    Combat.DamageDoorsCapsule(chest, nextChest, 0.8f, 60f, hitObjects);
                    Combat.HitObjectsCapsule(chest, nextChest, 1f, Combat.Impact.Medium, 6f, hitObjects);
                }
            }
            else if (!hitLocal && BossHits.LocalTarget(out PlayerAvatar player)
                && Combat.DistanceToSegment(BossHits.Center(player), chest, nextChest) < 1.3f)
            {
                hitLocal = true;
                // A hostile ox hurts the local player at most once. At 10 units traveled the
                // damage is 12 + 15 = 27.
                BossHits.Hurt(c, player, Mathf.RoundToInt(12f + 3f * traveled / 2f), fwd * (10f + 2f * scale) + Vector3.up * 4f, 1.6f);
            }

            // Traveled adds the real step length, including any height change from ground
            // snapping, so slopes use up range.
            traveled += Vector3.Distance(pos, next);
            transform.position = next;
            phase += dt * (8f + speed);
            BeastModels.Run(ox, phase, 1f, 0f);
            // The head pitch is set after Run, so it overrides whatever head pose Run applied.
            ox.Head.localRotation = Quaternion.Euler(15f, 0f, 0f);

            // A wall or the 30-unit range ends the charge with one impact effect, and from then on
            // only the sinking branch runs.
            if (blocked || traveled >= Range)
            {
                Vfx.Shake(next, 8f, 0.4f);
                Sfx.Play(SfxId.Boom, next, 0.5f);
                Vfx.Burst(next + Vector3.up + fwd * 0.8f, new Color(0.45f, 0.4f, 0.35f, 0.8f), Color.black, 30, 5f, 0.3f, 0.8f, 0.5f, Vfx.SmokeMat, 0.6f);
                end = 0f;
            }
        }
    }
}
