/*
 * Spawns a tiger that follows a fixed timeline driven by t. It crouches for 0.35 s, leaps along an
 * arc for 0.55 s, lands, stays 0.8 s, then sinks over 0.4 s and destroys itself. Init picks the
 * landing point. Land applies the hit exactly once, guarded by landed.
 */
using UnityEngine;

namespace SukunaMod
{
    // TEN SHADOWS — Tiger Funeral: crouches, leaps onto the target and slashes everything
    // around the spot where it lands, then sinks back into the shadow.
    internal sealed class TigerFuneral : MonoBehaviour
    {
        private Summon summon;
        private const float Crouch = 0.35f;
        private const float Leap = 0.55f;
        private const float Stay = 0.8f;
        private const float Radius = 3f;

        private Cast c;
        private BeastModels.Beast tiger;
        private Vector3 from;
        private Vector3 to;
        private float t;
        private float phase;
        private bool landed;

        internal static void Run(Cast c)
        {
            new GameObject("Tiger Funeral").AddComponent<TigerFuneral>().Init(c);
        }

        private void Init(Cast cast)
        {
            c = cast;
            Vector3 forward = TenShadows.Flat(c.Dir);
            Vector3 target;
            if (c.Hostile)
            {
                // A hostile cast gives the leap distance in Extra along Dir.
                target = c.Origin + c.Dir * c.Extra;
            }
            else
            {
                // With no enemy found, a wall within 18 units replaces the 12-unit default point,
                // set 0.6 off the wall along its normal.
                Enemy enemy = Cleave.FindTarget(c.Origin, c.Dir, 18f, 25f);
                target = enemy ? Combat.Center(enemy) : c.Origin + c.Dir * 12f;
                if (!enemy && Physics.Raycast(c.Origin, c.Dir, out RaycastHit wall, 18f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
                {
                    target = wall.point + wall.normal * 0.6f;
                }
            }

            // A player cast starts 0.9 units to the caster's left. A hostile cast starts at the
            // origin.
            Vector3 start = c.Hostile ? c.Origin : c.Origin + Vector3.Cross(Vector3.up, forward) * -0.9f;
            from = ShadowFx.Ground(start, 6f);
            to = ShadowFx.Ground(target, 8f);
            Vector3 facing = TenShadows.Flat(to - from);
            transform.SetPositionAndRotation(from, Quaternion.LookRotation(facing));
            tiger = BeastModels.Tiger(transform);
            summon = Summon.Attach(gameObject, c, 0, 90f, tiger.Body, 0.6f, false);
            ShikigamiModels.Layer(transform, 0);
            ShadowFx.Pool(from, 1f, 1f);
            if (c.Hostile)
            {
                // Only hostile casts mark the landing circle in advance.
                Vfx.Shockwave(to + Vector3.up * 0.1f, Vector3.up, Radius, 0.08f, MegumiStats.Glow, 0.9f);
            }
            Sfx.Play(SfxId.Web, from, 0.35f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            if (summon && summon.Frozen)
            {
                // Undoing the increment pauses the whole timeline while the summon is frozen.
                t -= dt;
                return;
            }

            if (t < Crouch)
            {
                // During the crouch the body lowers by 0.2 in proportion to crouch progress.
                tiger.Body.localPosition = new Vector3(0f, tiger.LegLen + 0.25f - 0.2f * (t / Crouch), 0f);
                return;
            }

            if (t < Crouch + Leap)
            {
                float k = (t - Crouch) / Leap;
                // The arc height is 30% of the leap distance, capped at 3. A 6-unit leap peaks at
                // 1.8, and any leap of 10 units or more peaks at 3.
                float height = Mathf.Min(3f, Vector3.Distance(from, to) * 0.3f);
                transform.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * height;
                BeastModels.Run(tiger, 0f, 0f, Mathf.Sin(k * Mathf.PI));
                tiger.Body.localPosition = new Vector3(0f, tiger.LegLen + 0.25f, 0f);
                return;
            }

            if (!landed)
            {
                Land();
            }

            phase += dt * 6f;
            // Sinking starts at 1.7 seconds and reaches 1 at 2.1 seconds, when the object is
            // destroyed.
            float sink = Mathf.Clamp01((t - Crouch - Leap - Stay) / 0.4f);
            transform.position = to - Vector3.up * 1.4f * sink;
            if (sink >= 1f)
            {
                Destroy(gameObject);
            }
        }

        private void Land()
        {
            landed = true;
            transform.position = to;
            BeastModels.Run(tiger, 0f, 0f, 0f);
            Vector3 center = to + Vector3.up * 0.8f;
            Vfx.SlashBurst(center, 6, 2.4f, Color.white, 0.35f, 0.04f);
            Vfx.Shake(to, 7f, 0.35f);
            Sfx.Play(SfxId.HeavySlash, to, 1f);
            Sfx.Play(SfxId.Slash, to, 0.7f);

            // A player cast damages only on the host, hitting enemies whose centers lie within 3
            // units of a point 0.8 above the landing spot.
            if (!c.Hostile)
            {
                if (!Combat.IsHost)
                {
                    return;
                }
                foreach (Enemy enemy in Combat.Enemies())
                {
                    Vector3 offset = Combat.Center(enemy) - center;
                    if (offset.magnitude > Radius)
                    {
                        continue;
                    }
                    Vfx.Burst(Combat.Center(enemy), Vfx.Blood, Vfx.DarkRed, 14, 4f, 0.12f, 0.6f, 1f, Vfx.SmokeMat, 0.1f);
                    Combat.HurtEnemy(enemy, 80f * MegumiStats.Power, offset + Vector3.up, 2.5f, 5f, 0f);
                }
                Combat.DamageDoorsSphere(center, 2f, 50f, from, null);
                Combat.HitObjectsSphere(center, Radius, Combat.Impact.Medium, 5f, 0.3f, null);
                return;
            }

            // A hostile cast hurts the local player for 22 within 2.6 units, knocking them away
            // from the center and upward.
            if (BossHits.LocalNear(center, 2.6f, false, out PlayerAvatar player))
            {
                BossHits.Hurt(c, player, 22, (BossHits.Center(player) - center).normalized * 8f + Vector3.up * 3f, 1.4f);
            }
        }
    }
}
