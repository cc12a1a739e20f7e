using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SukunaMod
{
    /// <summary>
    /// Fuga charged fire blast: a white-hot ignition, shockwave domes, a fireball of core blobs and
    /// flung chunks (charge makes the blob bigger and throws more), flames that follow the level and
    /// stop at walls, a rising plume, fire left burning at the point of impact, and a smoke cloud.
    ///
    /// Outdoors the plume rises to a cap overhead. Under a ceiling the body holds just below it and
    /// the fire spreads sideways along it instead.
    /// </summary>
    public class FugaBlast : MonoBehaviour
    {
        /// <summary>
        /// These colours go well above 1 on purpose: they are HDR values, so the fire blooms and
        /// reads as white-hot. PeakFire and the fire patches tint against these three.
        /// </summary>
        internal static readonly Color WhiteHot = new Color(14f, 11f, 7f);
        internal static readonly Color Orange = new Color(7f, 2.2f, 0.35f);
        internal static readonly Color DeepRed = new Color(2.2f, 0.35f, 0.04f);

        private float charge;
        private float radius;
        private float visual;
        private float scale;
        private Vector3 point, normal;
        private Vector3 center;
        private bool hitSurface;
        private bool indoors;
        private bool dealsDamage;
        private PlayerControllerB shooter;
        private System.Random rng;

        private float age;
        private int startLive;
        private int peak;
        private readonly List<Blob> body = new List<Blob>();
        private readonly List<Vector3> smokeSpots = new List<Vector3>();
        private float ceiling = -1f;
        private float riseAt, smokeAt;
        private bool rose, smoked, patched;
        private float capHeight;

        /// <summary>Starts a blast at the given center. The random stream drives every spread and size,
        /// so the same stream gives the same blast.</summary>
        public static void Play(PlayerControllerB shooter, bool dealsDamage, Vector3 point, Vector3 normal, Vector3 center,
                                bool hitSurface, float charge, float radius, bool indoors, System.Random rng)
        {
            var go = new GameObject("SukunaFugaFire");
            go.transform.position = center;
            var b = go.AddComponent<FugaBlast>();
            b.shooter = shooter;
            b.dealsDamage = dealsDamage;
            b.point = point; b.normal = normal; b.center = center;
            b.hitSurface = hitSurface;
            b.charge = charge;
            b.radius = radius;
            b.indoors = indoors;
            b.visual = indoors ? 1.25f : 1f;
            // Charge is squared, so size grows slowly at low charge and fast near full. Charge 0.5
            // gives 1.375; charge 1 gives 2.5.
            b.scale = Mathf.Lerp(1f, 2.5f, charge * charge);
            b.rng = rng;
            // Live pieces are counted relative to this snapshot, so the trace shows only this
            // blast's share of the budget.
            b.startLive = FxBudget.Live;

            // The plume starts lifting 0.25 s after impact at no charge and 0.5 s at full charge.
            b.riseAt = Mathf.Lerp(0.25f, 0.5f, charge);
            // Smoke starts at 1.5 s at no charge and at the configured start at full charge. That
            // start is floored at 0.5 s, so smoke never starts at once.
            b.smokeAt = Mathf.Lerp(1.5f, Mathf.Max(0.5f, Plugin.Instance.FugaSmokeStart.Value), charge);
            b.Begin();
        }

        private float R(float min, float max) { return SukunaFx.Range(rng, min, max); }

        /// <summary>
        /// Smoke lasts at least 1.5 s, even if the configured end is at or before the start.
        /// </summary>
        private static float SmokeSpan => Mathf.Max(1.5f, Plugin.Instance.FugaSmokeEnd.Value - Plugin.Instance.FugaSmokeStart.Value);

        private void Begin()
        {
            // Order matters: Fireball fills `body` and FollowLevel measures `ceiling` and fills
            // `smokeSpots`. Rise and Smoke read all three later, in Update.
            Step("ignition", Ignition);
            Step("dome", Dome);
            Step("fireball", Fireball);
            Step("follow level", FollowLevel);
            Plugin.Trace($"fuga blast t=0: live={FxBudget.Live - startLive} scale={scale:0.00} " +
                         $"ceiling={(ceiling < 0 ? "open sky" : ceiling.ToString("0.0") + " m")} rise at {riseAt:0.00}s " +
                         $"smoke at {smokeAt:0.00}s sheets={FireSheets.Source}");
        }

        /// <summary>One effect each, isolated: a failure in one effect must not take out the rest of
        /// the blast. Every failure is logged and lands in the trace.</summary>
        private static void Step(string name, Action action)
        {
            try { action(); }
            catch (Exception ex) { Plugin.Log.LogError($"Fuga {name} failed: {ex}"); Plugin.Trace($"  fuga blast: {name} FAILED: {ex.Message}"); }
        }

        private void Update()
        {
            age += Time.deltaTime;
            peak = Mathf.Max(peak, FxBudget.Live - startLive);

            // Each later stage runs once, guarded by its flag. A long frame can run several of
            // them in the same Update.
            if (!rose && age >= riseAt) { rose = true; Step("rise", Rise); }
            if (!patched && age >= 0.3f) { patched = true; Step("ground fire", GroundFire); }
            if (!smoked && age >= smokeAt) { smoked = true; Step("smoke", Smoke); }

            // The blast object lives until the smoke has had its full span plus 2 s. The blobs it
            // spawned are separate objects.
            if (age > smokeAt + SmokeSpan + 2f)
            {
                Plugin.Trace($"fuga blast done: peak pieces={peak} (charge {charge:0.00}) sprite visible={Blob.SeenVisible}");
                Destroy(gameObject);
            }
        }

        /// <summary>The white-hot seed at the impact point: tiny and quick, so the blast reads as
        /// "ignition then explosion" rather than a blob that appears at full size.</summary>
        private void Ignition()
        {
            // The seed is floored at 0.8 m so it still shows on small blasts.
            float size = Mathf.Max(0.8f, radius * 0.4f * visual * scale);
            Blob.Fire(center, center, 0f, 0.25f + 0.12f * charge, size, 0.05f,
                      new Color(30f, 26f, 20f), WhiteHot, Orange, 1f, 3f);
        }

        /// <summary>The expanding shock shell. Stronger charges get a second, faster shell behind it
        /// and a small pale flash at the center.</summary>
        private void Dome()
        {
            float k = charge;
            float size = radius * Mathf.Lerp(2f, 5f, k * k) * visual;
            // Shell time is size over the configured speed of sound, floored at 20 so a bad
            // setting can't divide by zero. It is clamped to 0.3–2 s. Example: 40 m at 343 gives
            // about 0.12 s, raised to 0.3.
            float shellTime = Mathf.Clamp(size / Mathf.Max(20f, Plugin.Instance.FugaSpeedOfSound.Value), 0.3f, 2f);
            Blob.Dome(center, size, shellTime, new Color(1.6f, 0.9f, 0.45f) * Mathf.Lerp(0.5f, 1f, k));
            if (k > 0.5f)
                Blob.Dome(center, size * 0.7f, shellTime * 1.2f, new Color(2.4f, 0.8f, 0.2f) * (k - 0.3f));
            if (k > 0.5f)
                Blob.Dome(center, radius * 1.5f * visual, 0.3f, new Color(0.9f, 0.95f, 1f) * (k - 0.4f));
        }

        /// <summary>Core + chunk blobs: the first third of the core burns hottest, the chunks are flung
        /// outward from the core's edge. More blobs, faster, and further as charge goes up.</summary>
        private void Fireball()
        {
            float k = charge;
            float k2 = k * k;
            // 6 core blobs at no charge, 40 at full (6 + 34).
            int core = 6 + Mathf.RoundToInt(34f * k2);
            float spread = radius * 0.3f * visual * scale;
            float life = Mathf.Lerp(1.2f, 3.6f, k);
            for (int i = 0; i < core; i++)
            {
                Vector3 dir = SukunaFx.Random3(rng) * spread;
                // Directions pointing into the hit surface are mirrored out of it, so no fire
                // spawns inside the wall or floor. The chunks and flames below do the same.
                if (hitSurface && Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);
                float size = radius * R(0.22f, 0.4f) * visual * scale;
                // Integer division: with 40 core blobs the first 13 are the hot ones, and they are
                // also drawn 25% smaller.
                bool hot = i < core / 3;
                var b = Blob.Fire(center, center + dir * 1.4f, R(0f, 0.05f), life * R(0.8f, 1.05f), size * (hot ? 0.75f : 1f), R(0.1f, 0.2f),
                    hot ? new Color(20f, 15f, 9f) : WhiteHot,
                    hot ? WhiteHot : Orange, DeepRed,
                    moveTime: 0.35f);
                // Only core blobs are kept in `body`, because Rise moves these and not the chunks.
                if (b != null) body.Add(b);
            }

            int chunks = 4 + Mathf.RoundToInt(28f * k2);
            for (int i = 0; i < chunks; i++)
            {
                // Chunk directions use Unity's global random, not `rng`, so they are not
                // reproduced by the same stream.
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                if (hitSurface && Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);
                var from = center + dir * spread;
                Blob.Fire(from, from + dir * spread * R(1f, 1.8f),
                          R(0.02f, 0.25f), R(0.5f, 0.9f) * life * 0.5f,
                          radius * R(0.1f, 0.18f) * visual * scale, 0.12f,
                          WhiteHot, Orange, DeepRed, moveTime: 0.6f);
            }
        }

        /// <summary>Flames streaking out from the blast. Directions come from a Fibonacci sphere,
        /// reflected off the hit surface, and the length is measured, so the flames stop at walls
        /// instead of going through them. Charge adds directions and lengthens and thickens the
        /// streaks. Also measures the height the plume may rise to.</summary>
        private void FollowLevel()
        {
            float k = charge;
            // 16 directions at no charge, 48 at full.
            int n = 16 + Mathf.RoundToInt(32f * k);
            float want = radius * 1.1f * visual * Mathf.Lerp(1f, 1.5f, k * k);
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Used as a speed: a blob at distance t starts after t / flameSpeed seconds, so flames
            // appear to run outward. Dividing by a smaller value at low charge makes them take
            // longer to arrive.
            float flameSpeed = want / Mathf.Lerp(0.3f, 0.7f, k);
            float tongue = Mathf.Max(1.2f, radius * 0.2f);
            int open = 0;

            for (int i = 0; i < n; i++)
            {
                Vector3 dir = Fibonacci(i, n);
                if (hitSurface && Vector3.Dot(dir, normal) < 0f) dir = Vector3.Reflect(dir, normal);

                float reach = want;
                if (Physics.Raycast(center, dir, out var hit, want, mask, QueryTriggerInteraction.Ignore))
                    reach = Mathf.Max(0f, hit.distance - 0.4f);
                // Directions blocked within 1 m get no flame at all.
                if (reach < 1f) continue;
                // A direction counts as open when it reaches 95% of the wanted length. This is
                // only traced.
                if (reach >= want * 0.95f) open++;

                // One blob per tongue length, 1 to 8. Example: 6 m reach with 1.2 m tongues gives
                // 5 blobs.
                int blobs = Mathf.Clamp(Mathf.RoundToInt(reach / tongue), 1, 8);
                for (int j = 1; j <= blobs; j++)
                {
                    float t = reach * j / blobs;
                    var at = center + dir * t;
                    // Blobs shrink toward the tip and are capped at 60% of the reach, floored at 1
                    // m, so short streaks stay thin.
                    float size = Mathf.Min(Mathf.Lerp(radius * 0.18f, radius * 0.12f, (float)j / blobs) * visual * Mathf.Lerp(1f, 1.8f, k * k),
                                           Mathf.Max(1f, reach * 0.6f));
                    Blob.Fire(at - dir * Mathf.Min(t, tongue), at + dir * size * 0.4f, t / flameSpeed, R(0.7f, 1.2f) * Mathf.Lerp(0.8f, 1.7f, k), size, 0.15f,
                        WhiteHot, Orange, DeepRed, moveTime: 0.4f);
                }
                // Only streaks of two or more blobs leave a smoke spot, at 70% of their reach. The
                // list is capped at 64 across all stages.
                if (smokeSpots.Count < 64 && blobs >= 2) smokeSpots.Add(center + dir * reach * 0.7f);
            }

            // Maximum plume height: 4–30 m indoors, 5–90 m outdoors, growing with charge squared.
            float h = indoors ? Mathf.Lerp(4f, 30f, k * k) : Mathf.Lerp(5f, 90f, k * k);
            capHeight = h;

            // The plume rises until it runs out of room overhead: into the open sky, or under the
            // ceiling when the blast was fired inside.
            if (Physics.Raycast(center, Vector3.up, out var up, h, mask, QueryTriggerInteraction.Ignore))
                ceiling = up.distance;

            Plugin.Trace($"  fuga blast: {n} directions, {open} open, wanted height {h:0}");
        }

        /// <summary>
        /// Spreads n points evenly over a sphere. Height steps from just under +1 to just above -1,
        /// and each point turns by the golden angle (about 2.4 rad) around the vertical.
        /// </summary>
        private static Vector3 Fibonacci(int i, int n)
        {
            float yy = 1f - (i + 0.5f) / n * 2f;
            float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - yy * yy));
            float a = i * 2.3999631f;
            return new Vector3(Mathf.Cos(a) * ring, yy, Mathf.Sin(a) * ring);
        }

        /// <summary>The thermal plume. With no ceiling the body rides up to the cap height, widens,
        /// and filler blobs and a rising column join it; under a ceiling the body stops just below it
        /// and a ring of flattened fire spreads sideways along it.</summary>
        private void Rise()
        {
            float k = charge;
            float k2 = k * k;
            float rise = Mathf.Lerp(0.8f, 3f, k);
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

            // Under a ceiling the core body lifts to just below it while the ring spreads around it.
            if (ceiling >= 0f)
            {
                // Hold the body 0.15 radius below the ceiling, but at least 0.5 m above the
                // center.
                float under = Mathf.Max(0.5f, ceiling - radius * 0.15f * visual);
                var overhead = center + Vector3.up * under;
                foreach (var b in body)
                {
                    if (b == null) continue;
                    var flat = Vector3.ProjectOnPlane(b.transform.position - center, Vector3.up);
                    // Blobs keep their horizontal offset, widened by 30%, so the body flattens
                    // against the ceiling instead of bunching.
                    b.MoveTo(overhead + flat * 1.3f, rise * 0.6f, flatten: true);
                }

                int ring = 8 + Mathf.RoundToInt(20f * k);
                float span = radius * 1.6f * visual * Mathf.Lerp(1f, 1.5f, k2);
                for (int i = 0; i < ring; i++)
                {
                    float a = i / (float)ring * Mathf.PI * 2f + R(-0.2f, 0.2f);
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    float end = span;
                    if (Physics.Raycast(overhead, dir, out var hit, span, mask, QueryTriggerInteraction.Ignore))
                        end = Mathf.Max(0.5f, hit.distance - 0.5f);
                    // Capped at the gap below the ceiling (at least 1.5 m), so flat flames don't
                    // stick through it.
                    float size = Mathf.Min(radius * R(0.14f, 0.22f) * visual * scale, Mathf.Max(1.5f, under));
                    var b = Blob.Fire(overhead, overhead + dir * end, R(0f, 0.2f), Mathf.Lerp(1f, 3f, k), size, 0.2f,
                        WhiteHot, Orange, DeepRed, rise * 0.7f);
                    if (b != null) b.Flatten = true;
                    if (smokeSpots.Count < 64) smokeSpots.Add(overhead + dir * end * 0.6f);
                }
                // The open-sky branch must not also run under a ceiling.
                return;
            }
            else
            {
                var cap = center + Vector3.up * capHeight;
                foreach (var b in body)
                {
                    if (b == null) continue;
                    var flat = Vector3.ProjectOnPlane(b.transform.position - center, Vector3.up);
                    // A random ±10% of the cap height per blob gives the top an uneven outline.
                    b.MoveTo(cap + flat * 0.8f + Vector3.up * R(-0.1f, 0.1f) * capHeight, rise, flatten: false);
                    b.Extend(rise * 0.6f);
                }

                float fillSpan = Mathf.Lerp(1.4f, 5.5f, k);
                int fillers = 6 + Mathf.RoundToInt(22f * k2);
                float fillY = Mathf.Lerp(1.5f, 30f, k2) * visual;
                float fillSize = Mathf.Lerp(1f, 16f, k2) * visual;
                for (int i = 0; i < fillers; i++)
                {
                    float a = i / (float)fillers * Mathf.PI * 2f + R(-0.2f, 0.2f);
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Fillers start 30% of the way up and 0.2 radius out, then spread to the cap.
                    var fill = center + Vector3.up * capHeight * 0.3f + dir * radius * 0.2f;
                    var to = cap + dir * fillY * R(0.8f, 1.1f) + Vector3.up * R(-0.1f, 0.1f) * capHeight * 0.3f;
                    Blob.Fire(fill, to, R(0f, 0.3f), fillSpan * R(0.85f, 1f), fillSize * R(0.75f, 1.15f), 0.4f,
                        WhiteHot, Orange, DeepRed, rise * R(0.9f, 1.15f));
                    if (smokeSpots.Count < 64) smokeSpots.Add(to);
                }

                int chutes = 3 + Mathf.RoundToInt(13f * k2);
                float thickness = Mathf.Lerp(0.7f, 8f, k2) * visual;
                for (int i = 0; i < chutes; i++)
                {
                    // Column blobs sit at the middles of equal slices up to 90% of the cap. Higher
                    // ones start later and burn shorter.
                    float t = (i + 0.5f) / chutes;
                    var at = center + Vector3.up * capHeight * 0.9f * t;
                    Blob.Fire(at - Vector3.up * thickness, at, rise * t * 0.6f, fillSpan * 0.8f - rise * t * 0.4f, thickness * Mathf.Lerp(1.15f, 0.7f, t), 0.3f,
                        Orange, Orange, DeepRed, 0.6f);
                }
            }
        }

        /// <summary>Fire left burning on the ground around the impact, only for charges of at least
        /// 0.35. Charge adds more patches, bigger and longer-lived.</summary>
        private void GroundFire()
        {
            float k = charge;
            // Below charge 0.35 there is no ground fire, so weak shots never damage over time.
            if (k < 0.35f) return;

            // Up to 4 patches at charge 0.35 and 8 at full. Up to twice that many spots are tried,
            // and the loop stops at n placed.
            int n = 2 + Mathf.RoundToInt(6f * k);
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            int placed = 0;
            for (int i = 0; i < n * 2 && placed < n; i++)
            {
                var off = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)) * radius * 0.7f;
                // The probe starts 2 m above a random spot within 0.7 radius and casts down 8 m
                // for ground.
                var top = center + off + Vector3.up * 2f;
                // No collider between the blast and the fire: it won't start on the far side of a wall.
                if (Physics.Linecast(center, top, mask, QueryTriggerInteraction.Ignore)) continue;
                if (!Physics.Raycast(top, Vector3.down, out var hit, 8f, mask, QueryTriggerInteraction.Ignore)) continue;
                // Surfaces steeper than about 53 degrees (normal.y < 0.6) are skipped, so fire
                // sits only on floors and gentle slopes.
                if (hit.normal.y < 0.6f) continue;
                FirePatch.Create(hit.point,
                    Mathf.Lerp(3f, Mathf.Max(3f, Plugin.Instance.FugaGroundFireSeconds.Value), k) * R(0.85f, 1f),
                    Mathf.Lerp(0.8f, 1.6f, k),
                    dealsDamage ? shooter : null);
                placed++;
            }
            Plugin.Trace($"  fuga blast: ground fire {placed}");
        }

        /// <summary>The smoke over the burn: clouds at the spots the fire passed through, all rising at
        /// the same time. Under a ceiling the clouds are smaller and rise less.</summary>
        private void Smoke()
        {
            float k = charge;
            int spots = Mathf.Min(smokeSpots.Count, 8 + Mathf.RoundToInt(40f * k));
            // No flame left a smoke spot, for example when every direction was blocked, so there
            // is no smoke.
            if (spots == 0) return;
            float life = Mathf.Lerp(2f, SmokeSpan, k);

            for (int i = 0; i < spots; i++)
            {
                // Evenly spaced indices pick spots spread across the list instead of the first few
                // in a row; spots is at most the count, so no spot is picked twice.
                var at = smokeSpots[i * smokeSpots.Count / spots] + UnityEngine.Random.insideUnitSphere * radius * 0.15f;
                float size = radius * R(0.2f, 0.35f) * visual * (ceiling >= 0f ? 0.8f : 1.4f) * Mathf.Lerp(1f, 1.6f, k * k);
                Blob.Smoke(at, at + Vector3.up * R(1f, 3f) * (ceiling >= 0f ? 0.3f : 1f), R(0f, 0.6f), life * R(0.75f, 0.9f), size);
            }
            Plugin.Trace($"  fuga blast: smoke {spots} clouds");
        }
    }

    /// <summary>A fire spot burning on the ground after a charged shot, with its own flickering glow
    /// and a steady stream of small flames. When it has a shooter, enemies inside it take a hit a
    /// second for as long as they stand there.</summary>
    public class FirePatch : MonoBehaviour
    {
        private float life;
        private float size;
        private float age;
        /// <summary>
        /// The first damage tick comes half a second after the patch appears, then one tick each
        /// second.
        /// </summary>
        private float damageTimer = 0.5f;
        private float spawnTimer;
        private PlayerControllerB shooter;
        private SukunaLight glow;

        public static void Create(Vector3 position, float life, float size, PlayerControllerB shooter)
        {
            var go = new GameObject("SukunaFirePatch");
            go.transform.position = position;
            var p = go.AddComponent<FirePatch>();
            p.life = life;
            p.size = size;
            p.shooter = shooter;
            p.glow = SukunaLight.Create(go.transform, Vector3.up * 0.6f,
                new Color(1f, 0.5f, 0.2f), 900f * size, 5f * size);
        }

        private void Update()
        {
            age += Time.deltaTime;
            float a = age / life;
            if (a >= 1f) { Destroy(gameObject); return; }
            // Full strength for 75% of the life, then a linear fade to zero. At 87.5% it is at
            // half.
            float fade = a < 0.75f ? 1f : 1f - (a - 0.75f) / 0.25f;

            if (glow != null)
                glow.SetIntensity(900f * size * fade * (1f + 0.15f * Mathf.Sin(age * 13f) * Mathf.Sin(age * 5.3f)), 5f * size);

            spawnTimer -= Time.deltaTime;
            if (spawnTimer <= 0f)
            {
                // A new small flame every 0.09 s, about 11 a second, shrinking with the fade.
                spawnTimer = 0.09f;
                var p = transform.position + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * size * 0.6f;
                Blob.Fire(p, p + Vector3.up * UnityEngine.Random.Range(0.6f, 1.4f) * size, 0f,
                          UnityEngine.Random.Range(0.45f, 0.7f), UnityEngine.Random.Range(0.25f, 0.45f) * size * fade, 0.1f,
                          FugaBlast.WhiteHot * 0.6f, FugaBlast.Orange, FugaBlast.DeepRed, 0.6f);
            }

            // Patches without a shooter only burn visually.
            if (shooter == null) return;
            damageTimer -= Time.deltaTime;
            if (damageTimer > 0f) return;
            damageTimer = 1f;
            // An enemy can have several colliders in the sphere. The set makes sure it takes one
            // hit per tick.
            var hit = new HashSet<EnemyAI>();
            foreach (var c in Physics.OverlapSphere(transform.position + Vector3.up * 0.8f, size * 1.1f, ~0, QueryTriggerInteraction.Collide))
            {
                if (c == null || !c.TryGetComponent<EnemyAICollisionDetect>(out var det) || det.mainScript == null) continue;
                var enemy = det.mainScript;
                if (enemy.isEnemyDead || !hit.Add(enemy)) continue;
                // HP is read before the hit so the network report can compare before and after.
                int before = enemy.enemyHP;
                ((IHittable)det).Hit(1, Vector3.up, shooter, playHitSFX: true, 1);
                SukunaNet.EnemyHit(enemy, shooter, before, 0, 0);
            }
        }
    }

    /// <summary>The two sprite sheets the fire and smoke blobs play through. They are loaded from
    /// PNGs next to the plugin when present; a sheet that is missing or can't be read is generated
    /// procedurally instead (deterministically, so every player's sheet looks the same). Each sheet
    /// is an 8x8 grid of frames, played row by row from the top.</summary>
    public static class FireSheets
    {
        public const int Columns = 8;
        public const int Frames = 64;

        public static Texture2D Fire;
        public static Texture2D Smoke;
        public static string Source = "none";

        private static bool tried;

        public static void Build()
        {
            // Runs once per session, even if loading fails. Later calls keep whatever was built.
            if (tried) return;
            tried = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            string dir = System.IO.Path.GetDirectoryName(typeof(FireSheets).Assembly.Location) ?? "";
            // A missing or unreadable PNG falls back to a generated sheet: 64 px cells (512 px)
            // for fire, 32 px (256 px) for smoke.
            Fire = Load(System.IO.Path.Combine(dir, "fuga_fire.png")) ?? Generate(64, seed: 11, smoke: false);
            Smoke = Load(System.IO.Path.Combine(dir, "fuga_smoke.png")) ?? Generate(32, seed: 23, smoke: true);

            // The texture name marks where a sheet came from: Load sets "loaded", Generate sets
            // "generated".
            Source = ((Fire != null && Fire.name == "loaded") ? "fire png" : "fire generated")
                   + ", " + ((Smoke != null && Smoke.name == "loaded") ? "smoke png" : "smoke generated");
            Plugin.Trace($"fire sheets: {Source} in {sw.ElapsedMilliseconds} ms");
        }

        private static Texture2D Load(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                // The 2x2 size is replaced by LoadImage with the PNG's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
                if (!ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path))) return null;
                tex.name = "loaded";
                // Clamp stops neighbouring frames in the sheet from bleeding in at cell edges.
                tex.wrapMode = TextureWrapMode.Clamp;
                return tex;
            }
            catch (Exception ex) { Plugin.Trace($"fire sheets: couldn't load {path}: {ex.Message}"); return null; }
        }

        /// <summary>A soft, noisy round mask that grows, scrolls upward and fades frame by frame.
        /// The fire sheet is grey with alpha, the smoke sheet white with the shape in alpha.
        /// Deterministic.</summary>
        private static Texture2D Generate(int cell, int seed, bool smoke)
        {
            int size = cell * Columns;
            var pix = new Color32[size * size];
            // The seed shifts the noise sampling, so fire and smoke get different but repeatable
            // patterns.
            float ox = seed * 17.3f;
            float oy = seed * 9.1f;

            for (int n = 0; n < Frames; n++)
            {
                // t runs from 0 on the first frame to exactly 1 on the last.
                float t = n / (Frames - 1f);
                int col = n % Columns;
                // Texture rows count up from the bottom, so rows are flipped to put frame 0 in the
                // top-left cell.
                int row = Columns - 1 - n / Columns;
                // The shape widens over the frames while it fades away from the edge inward.
                float k = smoke ? Mathf.Lerp(0.55f, 0.95f, t) : Mathf.Lerp(0.45f, 0.95f, Mathf.Sqrt(t));
                float rise = smoke ? t * 0.5f : t * 0.75f;
                for (int py = 0; py < cell; py++)
                    for (int px = 0; px < cell; px++)
                    {
                        float ux = ((px + 0.5f) / cell) * 2f - 1f;
                        float uy = ((py + 0.5f) / cell) * 2f - 1f;
                        float r = Mathf.Sqrt(ux * ux + uy * uy) / k;
                        float body = Mathf.Clamp01(1f - r);
                        body = body * body * (3f - 2f * body);   // smoothstep: soft edge

                        float nx = ux * 2.2f + ox;
                        float ny = uy * 2.2f - t * 2.5f + oy;    // scrolls upward: the flame flickers and rises
                        float tongue = 0.55f * Mathf.PerlinNoise(nx, ny)
                                     + 0.3f * Mathf.PerlinNoise(nx * 2.3f + 5f, ny * 2.3f + t * 1.5f)
                                     + 0.15f * Mathf.PerlinNoise(nx * 5f + 9f, ny * 5f);

                        // Rise is subtracted as frames go on, eating the mask from its thin edge
                        // inward until it is gone.
                        float a = Mathf.Clamp01((body * (0.45f + tongue) - rise) * (smoke ? 1.6f : 2.2f));
                        if (!smoke) a = Mathf.Pow(a, 1.3f);      // fire tongues have a sharper end than smoke

                        byte v = (byte)(a * 255f);
                        int x = col * cell + px;
                        int y = row * cell + py;
                        // Fire is stored grey with the same alpha; smoke keeps white colour and
                        // the shape only in alpha.
                        pix[y * size + x] = smoke ? new Color32(255, 255, 255, v) : new Color32(v, v, v, v);
                    }
            }

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true) { name = "generated" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(pix);
            // Mipmaps are built from these pixels, then the CPU copy is released; the texture
            // can't be written after this.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }
    }
}
