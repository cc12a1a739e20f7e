/*
 * Shadow-summon attacks, built from rigged animal models. BeastModels spawns each rig under a
 * pivot and looks up its named parts. GreatSerpent and RabbitEscape each create their own
 * GameObject per cast. The serpent runs a timed sequence: it waits, rises from a shadow pool,
 * strikes once, holds, then dives and destroys itself. The rabbit swarm hops around its owner for
 * six seconds, speeds up the caster, and once a second stuns nearby enemies or slows a local
 * player caught by a boss swarm.
 */
namespace SukunaMod;

using System.Collections.Generic;
using REPOLib;
using UnityEngine;

// ------------------------------------------------------------------
//  Animal rigs - articulated like Divine Dogs: head, body, tail, and
//  four legs each on its own pivot.
// ------------------------------------------------------------------
internal static class BeastModels
{
    internal sealed class Beast
    {
        internal Transform Root = null!;
        internal Transform Body = null!;
        internal Transform Head = null!;
        internal Transform Tail = null!;
        internal readonly Transform[] Legs = new Transform[4];
        internal float LegLen;
    }

    /// <summary>
    /// The rig spawned for the key must provide parts named "Body", "Head", "Tail" and "Leg 0" to
    /// "Leg 3"; the Legs array is filled by that index.
    /// </summary>
    private static Beast Spawn(Transform parent, string name, string key, float legLen)
    {
        var b = new Beast { Root = BossModel.Pivot(name, parent, Vector3.zero), LegLen = legLen };
        var d = RigFactory.Spawn(key, b.Root, true);
        b.Body = d["Body"];
        b.Head = d["Head"];
        b.Tail = d["Tail"];
        for (var i = 0; i < 4; i++)
            b.Legs[i] = d["Leg " + i];
        return b;
    }

    // Four legs swing in trot pairs.
    internal static void Run(Beast b, float phase, float run, float lift = 0f)
    {
        // Legs 0 and 3 swing together against legs 1 and 2, a diagonal trot. Example with run = 1
        // at the peak of the sine: legs 0 and 3 pitch 40°, legs 1 and 2 pitch −40°. Lift pitches
        // the front legs (0, 1) by −50° and the rear legs by +40°.
        var s = Mathf.Sin(phase);
        for (var i = 0; i < 4; i++)
        {
            var side = (i == 0 || i == 3) ? s : -s;
            var pitch = side * 40f * run - lift * (i < 2 ? 50f : -40f);
            b.Legs[i].localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }
    }

    internal static Beast Ox(Transform parent) => Spawn(parent, "Piercing Ox", "ox", 0.55f);
    internal static Beast Tiger(Transform parent) => Spawn(parent, "Tiger Funeral", "tiger", 0.55f);
    internal static Beast Deer(Transform parent) => Spawn(parent, "Round Deer", "deer", 0.8f);

    internal static Transform Rabbit(Transform parent)
    {
        var root = BossModel.Pivot("Rabbit", parent, Vector3.zero);
        RigFactory.Spawn("rabbit", root, false);
        return root;
    }

    // Chain rig: head and jaw from the rig, twelve spine pivots, and one
    // dynamic spline tube body with shaded scales.
    internal static Transform Serpent(Transform parent, out Transform head, out Transform jaw,
        out Transform[] segments, out DynamicTube body)
    {
        var root = BossModel.Pivot("Great Serpent", parent, Vector3.zero);
        var d = RigFactory.Spawn("serpent", root, true);
        head = d["Head"];
        jaw = d["Jaw"];
        // These twelve pivots are empty; GreatSerpent.Place positions them and uses them as the
        // spine points for the tube.
        segments = new Transform[12];
        for (var i = 0; i < segments.Length; i++)
            segments[i] = BossModel.Pivot("Segment " + i, root, Vector3.zero);
        body = DynamicTube.Create(root, "scales",
            new Color(0.05f, 0.05f, 0.07f), new Color(0.03f, 0.025f, 0.07f));
        return root;
    }
}

// ------------------------------------------------------------------
//  Great Serpent - lunges from the ground and strikes with its head.
//  The head leads; the body arcs through it, and the shadow floor
//  opens before the head breaks it.
// ------------------------------------------------------------------
internal sealed class GreatSerpent : MonoBehaviour
{
    /// <summary>
    /// The timeline after the start delay: Rise 0.35 s, Hold 1.6 s, Dive 0.5 s, so 2.45 s in total.
    /// </summary>
    const float Height = 2.6f;
    const float Rise = 0.35f;
    const float Hold = 1.6f;
    const float Dive = 0.5f;

    Cast c;
    Transform head = null!;
    Transform jaw = null!;
    Transform[] segments = null!;
    DynamicTube body = null!;
    Vector3 ground;
    Vector3 back;
    float t;
    float delay;
    bool struck;
    Enemy? foe;
    readonly List<Vector3> bodyPts = new();
    readonly List<float> bodyRadii = new();

    internal static void Run(Cast c)
    {
        new GameObject("Great Serpent").AddComponent<GreatSerpent>().Init(c);
    }

    void Init(Cast cast)
    {
        c = cast;
        var target = c.Origin + c.Dir * 20f;
        // A friendly serpent rises under the best enemy within 20 m and 20°. Failing that, it
        // rises 0.5 m off the first wall hit, or else 20 m ahead. A boss serpent rises at the
        // caster's own origin.
        if (!c.Hostile)
        {
            foe = Cleave.FindTarget(c.Origin, c.Dir, 20f, 20f);
            if (foe)
                target = Combat.Center(foe);
            else if (Physics.Raycast(c.Origin, c.Dir, out var wh, 20f,
                         Combat.WorldMask, QueryTriggerInteraction.Ignore))
                target = wh.point + wh.normal * 0.5f;
        }
        else
        {
            target = c.Origin;
        }

        ground = ShadowFx.Ground(target, 8f);
        transform.position = ground;
        // back is the flattened cast direction reversed. The head leans along its opposite and the
        // body arcs toward it.
        back = -TenShadows.Flat(c.Dir);
        delay = c.Hostile ? 0.8f : 0.2f;
        BeastModels.Serpent(transform, out head, out jaw, out segments, out body);
        Summon.Attach(gameObject, c, 0, 90f, head, 0.7f);
        Place(0f, 0f);
        // The pool lasts delay + Rise + Hold + 0.5, which matches the end of the dive, since Dive
        // is 0.5.
        ShadowFx.Pool(ground, 1.6f, delay + Rise + Hold + 0.5f);
        if (c.Hostile)
            Vfx.Shockwave(ground + Vector3.up * 0.1f, Vector3.up, 2f, 0.08f, MegumiStats.Glow, delay);
        Sfx.Play(SfxId.Web, ground, 0.5f);
    }

    // k: 0 submerged -> 1 fully risen. bite: 0 hunting -> 1 struck.
    void Place(float k, float bite)
    {
        // The head rises to Height × k. Its aim blends from straight up toward the cast direction,
        // by 35% while hunting and 75% once it has struck. The jaw opens 40° and closes as bite
        // reaches 1.
        var up = ground + Vector3.up * (Height * k);
        head.position = up;
        var aim = Vector3.Lerp(Vector3.up, -back, 0.35f + 0.4f * bite);
        head.rotation = Quaternion.LookRotation(aim, back);
        jaw.localRotation = Quaternion.Euler(40f * (1f - bite), 0f, 0f);
        // Spine rides the points, arcing up, thinning toward the tail.
        bodyPts.Clear();
        bodyRadii.Clear();
        bodyPts.Add(head.position - head.forward * 0.3f);
        bodyRadii.Add(0.3f);
        for (var i = 0; i < segments.Length; i++)
        {
            // Each later segment hangs lower, to 1.3 × Height below the head at the tail, and bows
            // toward back by up to 0.8 m mid-body. The first segment below ground − 0.6 stops the
            // list, and any pivots after it keep their old positions.
            var f = (i + 1f) / segments.Length;
            var p = up - head.forward * 0.3f - Vector3.up * (Height * 1.3f * f)
                    + back * Mathf.Sin(f * Mathf.PI) * 0.8f;
            segments[i].position = p;
            if (p.y < ground.y - 0.6f) break; // tail sank below
            bodyPts.Add(p);
            bodyRadii.Add(Mathf.Lerp(0.34f, 0.3f, f));
        }

        // The tube is hidden while almost fully submerged, or when fewer than two spine points
        // remain.
        body.gameObject.SetActive(bodyPts.Count >= 2 && k > 0.02f);
        if (bodyPts.Count >= 2) body.Set(bodyPts, bodyRadii);
    }

    /// <summary>
    /// t counts from spawn. The phase is chosen from age = t − delay: still under the pool, rising
    /// along a sine ease, holding with a slight bob, diving linearly, then destroyed.
    /// </summary>
    void Update()
    {
        t += Time.deltaTime;
        var age = t - delay;
        if (age < 0f)
        {
            Place(0f, 0f);
            return;
        }

        if (age < Rise)
        {
            Place(Mathf.Sin(age / Rise * Mathf.PI * 0.5f), 0f);
            return;
        }

        if (age < Rise + Hold)
        {
            // The struck flag makes the hit land exactly once, on the first frame of the hold.
            if (!struck) Strike();
            Place(1f + 0.03f * Mathf.Sin(age * 12f), 1f);
            // Pull a marked foe into the strike - it cannot slide away.
            if (foe && Combat.IsHost && foe.HasRigidbody && foe.Rigidbody.rb)
                foe.Rigidbody.rb.AddForce((head.position - Combat.Center(foe)) * 3f, ForceMode.Acceleration);
            return;
        }

        if (age < Rise + Hold + Dive)
        {
            // Over the dive, k drops linearly from 1 to 0, with the jaw half closed.
            Place(1f - (age - Rise - Hold) / Dive, 0.5f);
            return;
        }

        Destroy(gameObject);
    }

    /// <summary>
    /// Shake, sound and debris play on every client. A friendly strike damages enemies and objects
    /// only on the host. A boss strike lets each client check and hurt only its own local player.
    /// </summary>
    void Strike()
    {
        struck = true;
        // Shake, sound and debris mark the strike.
        Vfx.Shake(ground, 8f, 0.4f);
        Sfx.Play(SfxId.HeavySlash, ground + Vector3.up * 1.5f);
        Vfx.Burst(ground + Vector3.up * 0.3f, new Color(0.4f, 0.36f, 0.32f, 0.8f), Color.black,
            40, 6f, 0.3f, 0.9f, 0.6f, Vfx.SmokeMat, 1f);
        if (!c.Hostile)
        {
            if (!Combat.IsHost) return;
            // Close-range cleave - everything inside the bite, then knock
            // it off the floor.
            foreach (var e in Combat.Enemies())
            {
                var off = Combat.Center(e) - ground;
                var flat = Vector3.ProjectOnPlane(off, Vector3.up);
                // Only height above the floor is limited. Enemies below ground level within 2.2 m
                // horizontally still count.
                if (flat.magnitude > 2.2f || off.y > 4f) continue;
                // Damage scales with MegumiStats.Power, not with the cast's Power.
                Combat.HurtEnemy(e, 60f * MegumiStats.Power, Vector3.up, 2.5f, 6f);
            }

            Combat.HitObjectsSphere(ground + Vector3.up, 2f, Combat.Impact.Medium, 6f, 1f);
            return;
        }

        if (!BossHits.LocalTarget(out var me)) return;
        var rel = BossHits.Center(me) - ground;
        var relFlat = Vector3.ProjectOnPlane(rel, Vector3.up);
        if (relFlat.magnitude < 2f && rel.y < 3.5f)
            BossHits.Hurt(c, me, 18, Vector3.up * 9f + back * 2f, 2f);
    }
}

// ------------------------------------------------------------------
//  Rabbit Escape - a swarm of rabbits hops around the summoner,
//  speeding them up and stunning nearby enemies.
// ------------------------------------------------------------------
internal sealed class RabbitEscape : MonoBehaviour
{
    /// <summary>
    /// The swarm lasts Life seconds. Rabbits hop within Radius of the centre, and the stun and slow
    /// use the same distance.
    /// </summary>
    const float Life = 6f;
    const float Radius = 9f;

    Cast c;
    float t;
    float tick;
    /// <summary>
    /// Seeded from the origin's x and z, so the same cast position gives the same hop pattern.
    /// </summary>
    System.Random rnd = null!;
    readonly List<Hopper> hoppers = new();

    sealed class Hopper
    {
        public Transform T = null!;
        public Vector3 From;
        public Vector3 To;
        public float Start;
        public float Len;
    }

    internal static void Run(Cast c)
    {
        new GameObject("Rabbit Escape").AddComponent<RabbitEscape>().Init(c);
    }

    /// <summary>
    /// The swarm follows the owner's transform while it exists, and otherwise stays where it was
    /// spawned.
    /// </summary>
    Vector3 Center => TenShadows.Owner(c) ? TenShadows.Owner(c).position : transform.position;

    void Init(Cast cast)
    {
        c = cast;
        transform.position = ShadowFx.Ground(c.Origin, 6f);
        rnd = new System.Random((int)(c.Origin.x * 31f + c.Origin.z * 17f));
        ShadowFx.Pool(transform.position, 1.4f, 1.5f);
        for (var i = 0; i < 36; i++)
        {
            var r = BeastModels.Rabbit(transform);
            r.position = transform.position;
            // A Start of −1 makes every rabbit pick its first hop on the first Update.
            hoppers.Add(new Hopper { T = r, From = transform.position, To = transform.position, Start = -1, Len = 0.3f });
        }

        ShikigamiModels.Layer(transform, 0);
        Summon.Attach(gameObject, c, 0, 40f, transform, 2.5f);
        Sfx.Play(SfxId.Web, transform.position, 0.3f);
        if (c.Local) Hud.Notice("Rabbit Escape: enemies lose track of you", 2f);
    }

    void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        var center = Center;
        foreach (var h in hoppers)
        {
            // When a hop ends, the rabbit starts a new one from where it stands toward a random
            // floor point around the current centre, lasting 0.25–0.45 s.
            var f = (t - h.Start) / h.Len;
            if (f >= 1f || h.Start < 0f)
            {
                h.From = h.T.position;
                var a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                // The hop range starts at 0.2 × 9 = 1.8 m and reaches the full 9 m at t = 0.4 s,
                // so the swarm spreads out from the pool.
                var d = (float)rnd.NextDouble() * Radius * Mathf.Min(1f, t * 2f + 0.2f);
                h.To = ShadowFx.Ground(center + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d), 3f);
                h.Start = t;
                h.Len = 0.25f + (float)rnd.NextDouble() * 0.2f;
                f = 0f;
            }

            // Rabbits move in a straight line with a sine arc up to 0.5 m high and face their flat
            // direction of travel.
            var hop = Vector3.Lerp(h.From, h.To, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * 0.5f;
            var face = Vector3.ProjectOnPlane(h.To - h.From, Vector3.up);
            if (face.sqrMagnitude > 0.0001f) h.T.rotation = Quaternion.LookRotation(face);
            h.T.position = hop;
            // Rabbits grow in over the first 0.3 s and shrink to nothing over the last 0.4 s of
            // Life.
            var sc = Mathf.Clamp01(t / 0.3f) * Mathf.Clamp01((Life - t) / 0.4f);
            h.T.localScale = Vector3.one * sc;
        }

        // The 0.2 s speed boost is renewed every frame, so it lasts as long as the swarm.
        if (c.Local && PlayerController.instance)
            PlayerController.instance.OverrideSpeed(1.4f, 0.2f);

        tick -= dt;
        // tick starts at zero, so the first pulse fires on the first frame and then once a second
        // while t < Life.
        if (tick <= 0f && t < Life)
        {
            tick = 1f;
            if (!c.Hostile)
            {
                // A zero-damage stun on enemies near the swarm.
                if (Combat.IsHost)
                    foreach (var e in Combat.Enemies())
                        if (Vector3.Distance(Combat.Center(e), center) < Radius)
                            Combat.HurtEnemy(e, 0f, Random.onUnitSphere, 0.7f, 0f);
            }
            else if (BossHits.LocalTarget(out var me)
                     && Vector3.Distance(me.transform.position, center) < Radius
                     && PlayerController.instance)
            {
                // A boss scatter slows the mark inside it and only it.
                PlayerController.instance.OverrideSpeed(0.65f, 1.1f);
            }
        }

        // The closing smoke is placed at the owner's position if the swarm was following one.
        if (t >= Life)
        {
            ShadowFx.Smoke(center + Vector3.up * 0.3f, 1.2f, 30);
            Destroy(gameObject);
        }
    }
}
