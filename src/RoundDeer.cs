/*
 * Spawns a healing beast 1.8 units to the caster's right. It rises, pulses heals every half second
 * for five seconds, sinks, and then destroys itself. Update drives the rise and sink from the
 * elapsed time t and uses tick as the countdown between heal pulses.
 */
using UnityEngine;

namespace SukunaMod
{
    // TEN SHADOWS — Round Deer.
    //
    // Rises beside the caster for a few seconds and heals. Cast by the player it heals the
    // local player inside its radius; cast by a hostile it heals the casting enemy.
    internal sealed class RoundDeer : MonoBehaviour
    {
        private const float Life = 5f;
        private const float Radius = 7f;

        private Cast c;
        private BeastModels.Beast deer;
        private float t;
        private float tick;
        private float phase;
        private ParticleSystem motes;

        internal static void Run(Cast c)
        {
            new GameObject("Round Deer").AddComponent<RoundDeer>().Init(c);
        }

        private void Init(Cast cast)
        {
            c = cast;
            Vector3 forward = TenShadows.Flat(c.Dir);
            // Cross(up, forward) points to the caster's right, so the deer appears beside the
            // caster and slightly ahead.
            Vector3 spot = ShadowFx.Ground(c.Origin + Vector3.Cross(Vector3.up, forward) * 1.8f + forward * 0.3f, 6f);
            transform.SetPositionAndRotation(spot, Quaternion.LookRotation(forward));
            deer = BeastModels.Deer(transform);
            Summon.Attach(gameObject, c, 0, 70f, deer.Body, 0.7f, false);
            ShikigamiModels.Layer(transform, 0);
            BossModel.PointLight(deer.Body, new Vector3(0f, 0.6f, 0f), new Color(0.75f, 1f, 0.8f), 6f, 0.9f);
            motes = Vfx.Emitter("Deer Light", spot + Vector3.up, transform, Vfx.GlowMat,
                new Color(0.85f, 1f, 0.9f), new Color(0.5f, 0.9f, 0.6f),
                40f, 0.4f, 0.12f, 1.6f, 4.9f, -0.1f, ParticleSystemShapeType.Sphere);
            ShadowFx.Pool(spot, 1.1f, 5.5f);
            Sfx.Play(SfxId.Heal, spot, 0.8f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            t += dt;
            phase += dt * 2f;

            // The rise value ramps from 0 to 1 in the first half second and back to 0 in the last.
            // At t = 0.25 it is 0.5, so the model sits 0.8 below its rest height.
            float rise = Mathf.Clamp01(t / 0.5f) * Mathf.Clamp01((Life - t) / 0.5f);
            deer.Root.localPosition = Vector3.down * 1.6f * (1f - rise);
            deer.Head.localRotation = Quaternion.Euler(Mathf.Sin(phase) * 8f, 0f, 0f);

            // Tick starts at zero, so the first pulse fires on the first frame, and pulses keep
            // coming every 0.5 seconds while t is below Life.
            tick -= dt;
            if (tick <= 0f && t < Life)
            {
                tick = 0.5f;
                if (!c.Hostile)
                {
                    PlayerAvatar player = PlayerAvatar.instance;
                    // The local player is healed by 4 only if alive, within 7 units and below max
                    // health, so a full-health player gets no burst.
                    if (player && !player.deadSet && player.playerHealth
                        && Vector3.Distance(player.transform.position, transform.position) < Radius
                        && player.playerHealth.health < player.playerHealth.maxHealth)
                    {
                        player.playerHealth.Heal(4, false);
                        Vfx.Burst(player.transform.position + Vector3.up, new Color(0.85f, 1f, 0.9f), new Color(0.5f, 0.9f, 0.6f),
                            4, 0.6f, 0.08f, 0.8f, -0.2f, Vfx.GlowMat, 0.3f);
                    }
                }
                else if (Combat.IsHost && c.Enemy && c.Enemy.enemy && c.Enemy.enemy.HasHealth)
                {
                    c.Enemy.enemy.Health.Heal(12);
                }
            }

            // The extra 0.3 seconds lets the sink finish before the object goes. The motes are
            // given 1.5 seconds to fade.
            if (t >= Life + 0.3f)
            {
                Vfx.StopEmitter(motes, 1.5f);
                Destroy(gameObject);
            }
        }
    }
}
