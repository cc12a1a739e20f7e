using System;
using GameNetcodeStuff;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SukunaMod
{
    /// <summary>
    /// The blast that lands when a Fuga shot does. It first gathers light into a bright
    /// star for a moment, with rays streaming in toward it, and then detonates all at
    /// once: damage, a brief freeze, flickering lights, the game's own explosion, shock
    /// rings, sparks, debris, scars, lights and a scorch mark.
    /// </summary>
    public class FugaDetonation : MonoBehaviour
    {
        static readonly Color RayCore = new Color(6f, 2f, 0.3f);
        static readonly Color RayEdge = new Color(3f, 0.6f, 0.05f);
        static readonly Color Ember = new Color(5f, 1.6f, 0.2f);
        static readonly Color Gather = new Color(6f, 4f, 2f);

        PlayerControllerB shooter;
        bool dealsDamage;
        Vector3 point, normal;
        bool hitSurface;
        float charge;
        bool indoors;
        float radius;
        float visual;
        float gatherTime;
        float gatherRadius;
        float age;
        bool detonated;
        float streakTimer;
        // One pattern of where the sparks and pieces go for this shot, seeded from where it landed.
        System.Random rng;
        Puff core;
        SukunaLight gatherLight;

        public static void Begin(PlayerControllerB shooter, bool dealsDamage, Vector3 point, Vector3 normal,
            bool hitSurface, float charge, bool indoors)
        {
            var blast = new GameObject("SukunaFugaBlast") { transform = { position = point } }
                .AddComponent<FugaDetonation>();
            blast.shooter = shooter;
            blast.dealsDamage = dealsDamage;
            blast.point = point;
            // A near-zero normal (no surface hit) falls back to straight up, so every offset along
            // the normal stays defined.
            blast.normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            blast.hitSurface = hitSurface;
            // Charge is clamped to 0..1 here, and every Lerp and count below assumes that range.
            blast.charge = Mathf.Clamp01(charge);
            blast.indoors = indoors;
            blast.radius = SukunaFuga.Radius(blast.charge);
            blast.visual = indoors ? 1.5f : 1f;
            // Example: charge 0 gathers for 0.3 s, charge 1 for 0.85 s; at charge 0.5 it is 0.575
            // s.
            blast.gatherTime = Mathf.Lerp(0.3f, 0.85f, blast.charge);
            // Example: charge 1 outdoors gives 15, indoors 22.5, since indoors everything is drawn
            // 1.5 times larger.
            blast.gatherRadius = (3f + 12f * blast.charge) * blast.visual;
            // The seed is a weighted sum of the landing coordinates, so the same point always
            // gives the same spark and debris pattern on every client that runs this.
            blast.rng = new System.Random(Mathf.RoundToInt(point.x * 73f + point.y * 131f + point.z * 197f));
            Plugin.Trace(string.Format("fuga impact charge={0:0.00} at {1}", blast.charge, point));
            blast.StartGather();
        }

        /// <summary>
        /// Lifted off the surface by a tenth of the radius, at most 1, so effects centred here
        /// don't sink into the surface they hit.
        /// </summary>
        Vector3 Center => point + normal * Mathf.Min(1f, radius * 0.1f);

        void StartGather()
        {
            // The star grows quickly to a bright body and then holds until the detonation.
            float bodySize = (0.6f + 1.6f * charge) * visual;
            // Life runs 0.05 s past gatherTime so the star is still alive when Detonate destroys
            // it, instead of vanishing a frame early.
            core = Puff.Create(Center, Center, 0f, gatherTime + 0.05f, bodySize,
                gatherTime * 0.9f, new Color(10f, 8f, 5f), new Color(10f, 7f, 4f),
                new Color(8f, 5f, 2f), riseTime: 1f, shrinkAtEnd: false);
            // Starts dark; its brightness is ramped up in Update while the star gathers.
            gatherLight = SukunaLight.Create(null, Center, new Color(1f, 0.8f, 0.6f),
                0f, gatherRadius * 2f, 0f, tracked: false);
            ShockRing.Create(point + normal * 0.2f, hitSurface ? normal : Vector3.up,
                gatherRadius, charge, gatherTime, inward: true);
            SukunaAudio.PlayGather(Center, charge, gatherTime);
            // The inhale is only felt by a camera close enough, with the reach growing with charge.
            var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (cam != null && charge > 0.3f
                && Vector3.Distance(cam.transform.position, Center) < Mathf.Lerp(30f, 150f, charge))
            {
                PostFx.Inhale(Mathf.Lerp(0.2f, 0.8f, charge), gatherTime);
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            if (!detonated)
            {
                // The light ramps from nothing to full brightness at detonation, while
                // needle rays stream in toward the star.
                float gather = Mathf.Clamp01(age / gatherTime);
                if (gatherLight != null)
                {
                    // Squaring the gather fraction keeps the light dim for most of the gather:
                    // halfway through it is at a quarter of its final lumens.
                    gatherLight.SetIntensity(
                        (1000f + 40000f * charge) * gather * gather,
                        gatherRadius * 2f);
                }
                streakTimer -= Time.deltaTime;
                // Rays stop spawning at 85% of the gather so the last ones still have time to
                // arrive before detonation.
                if (streakTimer <= 0f && age < gatherTime * 0.85f)
                {
                    streakTimer = 0.012f;
                    int count = 2 + Mathf.RoundToInt(4f * charge);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 d = Random.onUnitSphere;
                        // Directions pointing into the hit surface are mirrored out of it, so no
                        // rays start inside the wall or floor.
                        if (hitSurface && Vector3.Dot(d, normal) < 0f)
                        {
                            d = Vector3.Reflect(d, normal);
                        }
                        float dist = gatherRadius * Random.Range(0.6f, 1.1f);
                        // Each ray's life is the time left until detonation, floored at 0.08 s, so
                        // rays spawned late still move visibly; speed is dist / life so it reaches
                        // the centre then.
                        float life = Mathf.Max(0.08f, gatherTime - age);
                        Needle.Create(Center + d * dist, d, d,
                            Random.Range(0.8f, 2f) * visual, Random.Range(0.04f, 0.09f) * visual,
                            Gather, RayEdge, life, 0.03f, -d * (dist / life), dist * 0.95f, false);
                    }
                }
                // Detonation happens once: the detonated flag makes later frames skip this block.
                if (age >= gatherTime)
                {
                    Detonate();
                }
                // While gathering, the object must not be destroyed, so the cleanup below runs
                // only after detonation.
                return;
            }
            // 1.5 s after detonation is kept so the component outlives the detonation frame; the
            // spawned effects are separate objects with their own lives.
            if (age > gatherTime + 1.5f)
            {
                Destroy(gameObject);
            }
        }

        // Every stage of the detonation is its own step with its own try, so one that
        // breaks is named in the log and doesn't stop the stages after it.
        static void Step(string name, Action action)
        {
            Plugin.Trace("  fuga: " + name);
            try
            {
                action();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Fuga {0} failed: {1}", name, e));
                Plugin.Trace("  fuga: " + name + " FAILED: " + e.Message);
            }
        }

        void Detonate()
        {
            // Set first so a failure further down can never cause a second detonation on the next
            // frame.
            detonated = true;
            Plugin.Trace(string.Format("fuga detonate charge={0:0.00} indoors={1} surface={2} damage={3}",
                charge, indoors, hitSurface, dealsDamage));
            // The gather light and the star end here, since the star holds its size and would
            // otherwise linger over the blast.
            if (gatherLight != null)
            {
                Destroy(gatherLight.gameObject);
            }
            if (core != null)
            {
                Destroy(core.gameObject);
            }

            Vector3 center = Center;
            if (dealsDamage && shooter != null)
            {
                Step("damage", () => SukunaController.FugaBlastDamage(shooter, center, charge));
            }
            Step("fire", () => FugaBlast.Play(shooter, dealsDamage, point, normal, center, hitSurface,
                charge, radius, indoors, rng));
            Step("hitstop", () =>
            {
                // A brief freeze on the shooter's own screen for a well-charged shot,
                // ramping from a visible minimum up to the configured length.
                if (charge > 0.5f && shooter != null && shooter == GameNetworkManager.Instance?.localPlayerController)
                {
                    // Example: with a configured length of 0.4, charge 0.5 freezes for 0.21 s and
                    // charge 1 for 0.4 s; a negative setting is treated as zero.
                    Hitstop.Trigger(Mathf.Lerp(0.05f, 1f, charge) * Mathf.Max(0f, Plugin.Instance.FugaHitstop.Value));
                }
            });
            Step("flicker", () =>
            {
                // The charge from which the lights flicker is configurable (Fuga.FlickerFrom).
                float threshold = Plugin.Instance.FugaFlickerFrom.Value;
                if (charge >= threshold && RoundManager.Instance != null)
                {
                    // Only above charge 0.85 is the first flag set.
                    RoundManager.Instance.FlickerLights(charge > 0.85f, false);
                }
            });
            // The game's own explosion effect, plus extra ones at reduced scale for a higher charge.
            Step("game blast", () => GameBlasts(center));
            Step("rings", () =>
            {
                // One outward shock ring, and a second, smaller one for a charge above 0.4.
                float c2 = charge * charge;
                Vector3 axisNormal = hitSurface ? normal : Vector3.up;
                ShockRing.Create(point + normal * 0.2f, axisNormal,
                    radius * Mathf.Lerp(2.5f, 5f, c2) * visual, charge, Mathf.Lerp(0.45f, 0.8f, c2), inward: false);
                if (charge > 0.4f)
                {
                    ShockRing.Create(point + normal * 0.4f, axisNormal,
                        radius * Mathf.Lerp(1.6f, 3f, c2) * visual, charge * 0.7f,
                        Mathf.Lerp(0.6f, 1.1f, c2), inward: false);
                }
            });
            Step("sparks", () => Sparks(center));
            Step("debris", () => Debris(center));
            Step("scars", () =>
            {
                // Scars only on a surface that was actually hit.
                if (hitSurface)
                {
                    SukunaFx.Scars(point, normal, rng, 5 + Mathf.RoundToInt(12f * charge),
                        Mathf.Min(5f, 1.2f + radius * 0.35f));
                }
            });
            Step("lights", () => Lights(center));
            // The scorched mark under the point it landed on.
            Step("scorch", () => Scorched());
            // The aftermath at the point itself, whether or not a surface was hit.
            Step("felt", () => FugaArrival.Schedule(point, normal, charge, radius, indoors,
                shooter != null && shooter == GameNetworkManager.Instance?.localPlayerController));
            Plugin.Trace("fuga detonate done");
        }

        void Scorched()
        {
            // The scorch duration is read from the configuration at detonation time, so changing
            // it affects only later shots.
            float seconds = Plugin.Instance.FugaScorchSeconds.Value;
            if (seconds <= 0f)
            {
                return; // Fuga.ScorchSeconds = 0 means no scorch mark.
            }
            Vector3 at = point;
            Vector3 n = normal;
            // Without a floor hit (a wall, a ceiling or nothing at all), the mark goes on
            // whatever ground lies below the centre, if any is within reach.
            if (!hitSurface || normal.y < 0.5f)
            {
                // Without StartOfRound the mask is -1, which hits every layer.
                int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                // The ray only reaches one blast radius down; with no ground that close there is
                // no mark.
                if (!Physics.Raycast(Center, Vector3.down, out RaycastHit hit, radius, mask,
                    QueryTriggerInteraction.Ignore))
                {
                    return;
                }
                at = hit.point;
                n = hit.normal;
            }
            Scorch.Create(at, n, radius * Mathf.Lerp(0.8f, 1.4f, charge), seconds);
        }

        void Sparks(Vector3 center)
        {
            // Bright rays thrown outward from the centre, then embers drifting upward.
            int sparkCount = 12 + Mathf.RoundToInt(28f * charge);
            for (int i = 0; i < sparkCount; i++)
            {
                Vector3 d = SukunaFx.Random3(rng).normalized;
                if (hitSurface && Vector3.Dot(d, normal) < 0f)
                {
                    d = Vector3.Reflect(d, normal);
                }
                // The length passed here is the visual size of the needle; the actual velocity is
                // the vector given further along the call.
                float length = SukunaFx.Range(rng, 2f, 4f + 6f * charge) * visual;
                Needle.Create(center, d, -d, length,
                    SukunaFx.Range(rng, 0.1f, 0.15f + 0.2f * charge) * visual, RayCore, RayEdge,
                    SukunaFx.Range(rng, 0.6f, 1.1f), 0.04f,
                    d * SukunaFx.Range(rng, 15f, 25f + 40f * charge), radius * 1.5f * visual, false);
            }

            int emberCount = 16 + Mathf.RoundToInt(44f * charge);
            for (int i = 0; i < emberCount; i++)
            {
                // Adding 0.9 up before normalising biases the embers upward so most of them rise.
                Vector3 d = (SukunaFx.Random3(rng) + Vector3.up * 0.9f).normalized
                    * SukunaFx.Range(rng, 6f, 12f + 20f * charge);
                Needle.Create(center, d.normalized, -d.normalized,
                    SukunaFx.Range(rng, 0.2f, 0.5f), 0.035f, Ember, Ember,
                    SukunaFx.Range(rng, 1.5f, 3f), 0f, d, 300f, true);
            }
        }

        void Debris(Vector3 center)
        {
            // Squaring makes the debris count grow sharply near full charge: 6 pieces at charge 0,
            // 14 at 0.5, 36 at 1.
            float power = charge * charge;
            int count = 6 + Mathf.RoundToInt(30f * power);
            for (int i = 0; i < count; i++)
            {
                Vector3 d = (SukunaFx.Random3(rng) + Vector3.up * 1.2f).normalized;
                if (hitSurface && Vector3.Dot(d, normal) < 0f)
                {
                    d = Vector3.Reflect(d, normal);
                }
                Vector3 v = d * SukunaFx.Range(rng, 8f, 14f + 34f * power);
                Needle.Create(center, v.normalized, -v.normalized,
                    SukunaFx.Range(rng, 0.25f, 0.6f + 0.8f * power),
                    SukunaFx.Range(rng, 0.08f, 0.2f), new Color(0.06f, 0.03f, 0.02f),
                    new Color(3f, 0.7f, 0.08f), SukunaFx.Range(rng, 2.5f, 4.5f), 0f, v, 500f, true);
            }
        }

        void GameBlasts(Vector3 center)
        {
            var prefab = StartOfRound.Instance != null ? StartOfRound.Instance.explosionPrefab : null;
            if (prefab == null)
            {
                return;
            }
            var holder = new GameObject("SukunaBlastHolder");
            holder.SetActive(false);
            // Charge rounds to 1 only at 0.5 and above, so low charges get one explosion and
            // higher ones two.
            int blasts = 1 + Mathf.RoundToInt(charge);
            for (int i = 0; i < blasts; i++)
            {
                // The first explosion sits exactly at the centre; the extra one is offset by up to
                // 0.4 of the radius and drawn at 0.7 scale.
                Vector3 offset = i == 0 ? Vector3.zero : SukunaFx.Random3(rng) * radius * 0.4f;
                try
                {
                    // The inactive holder keeps the instance's components from starting
                    // until it has been scaled and trimmed below.
                    var blast = Instantiate(prefab, center + offset,
                        Quaternion.Euler(-90f, 0f, 0f), holder.transform);
                    blast.transform.localScale = Vector3.one * (1f + 2.5f * charge) * visual * (i == 0 ? 1f : 0.7f);
                    // The prefab's own sounds mustn't play on top of ours.
                    foreach (var audio in blast.GetComponentsInChildren<AudioSource>(true))
                    {
                        audio.mute = true;
                    }
                    // No smoke from the game's effect; the rest scales with the instance.
                    foreach (var emitter in blast.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (emitter.name.ToLowerInvariant().Contains("smoke"))
                        {
                            emitter.gameObject.SetActive(false);
                        }
                        else
                        {
                            var emitterMain = emitter.main;
                            // Hierarchy scaling makes the particles follow the instance's scale
                            // set above; by default they would keep the prefab's size.
                            emitterMain.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                    }
                    // Unparenting before activating keeps the instance alive when the holder is
                    // destroyed below.
                    blast.transform.SetParent(null, worldPositionStays: true);
                    blast.SetActive(true);
                    Destroy(blast, 10f);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't spawn the blast effect: " + e.Message);
                    // After one failure the remaining copies are skipped, since they would fail
                    // the same way.
                    break;
                }
            }
            Destroy(holder);
        }

        void Lights(Vector3 center)
        {
            // A short, bright flash above the centre, then a few lingering lights around
            // it that each fade out over the configured glow time.
            float scale = Mathf.Max(0f, Plugin.Instance.FugaLightBrightness.Value);
            if (scale <= 0f)
            {
                return; // Fuga.LightBrightness = 0: no lights at all.
            }
            SukunaLight.Create(null, center + Vector3.up * 2f, new Color(1f, 0.8f, 0.55f),
                (80000f + 520000f * charge * charge) * scale, radius * 6f, 0.35f, false, true);

            int scarLights = 1 + Mathf.RoundToInt(3f * charge);
            float scarLumens = Mathf.Lerp(1500f, 8000f, charge) * scale;
            float scarRange = Mathf.Lerp(12f, 35f, charge);
            for (int i = 0; i < scarLights; i++)
            {
                // The lingering lights sit 1.2 off the surface along the normal, so they aren't
                // buried in it, and spread within 0.45 of the radius.
                Vector3 at = center + normal * 1.2f + SukunaFx.Random3(rng) * radius * 0.45f;
                SukunaLight.Create(null, at, LightColor,
                    scarLumens, scarRange, Plugin.Instance.FugaGlowSeconds.Value, true, false);
            }
        }

        static readonly Color LightColor = new Color(1f, 0.55f, 0.25f);
    }
}
