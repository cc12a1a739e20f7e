/*
 * Drives the shadow summons as self-running scene objects: a dog that hunts for a limited time, a
 * bird that flies out and strikes, a toad whose tongue pulls a target in, an elephant that falls
 * and then sprays, plus the effects for a short shadow step. Each creature gets a Cast and reads
 * its Hostile flag to choose between two paths. A friendly cast damages Enemy objects, usually
 * only on the host, while a hostile cast hurts only the local player through BossHits. Each
 * behaviour runs a timeline on its own elapsed-time field in Update and destroys its GameObject
 * when that timeline ends.
 */
using UnityEngine;
using REPOLib.Modules;

namespace SukunaMod;

// Divine Dog: a persistent shadow summon that hunts the nearest target on its own and bites it when in reach.
// With nothing to hunt it keeps to its owner's side.
internal sealed class ShadowDog : MonoBehaviour
{
    /// <summary>
    /// Attached in Init; while it reports Frozen, Update skips everything except the lifetime
    /// check.
    /// </summary>
    private Summon summon;
    private Cast c;
    /// <summary>
    /// Model parts built in Init; Animate moves its Legs, Body, Head and Tail every frame.
    /// </summary>
    private ShikigamiModels.Dog m;
    private NavFollower nav = new();
    /// <summary>
    /// life is the total lifetime, t the elapsed time, bite the bite cooldown, retarget the
    /// countdown to the next target search, lunge the head-dart timer and phase the walk-cycle
    /// angle.
    /// </summary>
    private float life, t, bite, retarget, lunge, phase;
    /// <summary>
    /// Multiplier on the owner's right vector when following; for example, 1 keeps the dog 1.2 m to
    /// the owner's right and 0.5 m behind.
    /// </summary>
    private float side;
    /// <summary>
    /// Only foe is searched for on a friendly cast and only prey on a hostile one.
    /// </summary>
    private Enemy foe;
    private PlayerAvatar prey;
    private ParticleSystem trail;

    /// <summary>
    /// Must run before the first Update, which reads c and m.
    /// </summary>
    internal void Init(Cast cast, bool white, float s)
    {
        c = cast; side = s;
        life = c.Hostile ? 8f : 10f;
        m = ShikigamiModels.BuildDog(transform, white);
        m.Root.localScale = Vector3.one * 1.1f;
        ShikigamiModels.Layer(transform);
        trail = Vfx.Emitter("Dog Shadow", transform.position, transform, Vfx.SmokeMat, MegumiStats.Shadow, Color.black, 18f, 0.3f, 0.3f, 0.6f, 0.3f, -0.1f);
        summon = Summon.Attach(gameObject, c, white ? 0 : 1, 50f, m.Body, 0.45f, false);
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        // The expiry check runs before the Frozen check, so a frozen dog still expires on time.
        if (t >= life)
        {
            ShadowFx.Pool(transform.position, 0.8f);
            ShadowFx.Smoke(transform.position + Vector3.up * 0.5f, 0.35f, 20);
            Vfx.StopEmitter(trail, 0.8f);
            Destroy(gameObject);
            return;
        }

        if (summon && summon.Frozen) return;
        var start = transform.position;

        // Quiet spawn-in, then hunt.
        if (t < 0.4f) { transform.position = start + Vector3.up * 2f * dt; return; }

        // retarget starts at 0, so the first search happens once spawn-in ends at 0.4 s, and then
        // every 0.5 s after that.
        retarget -= dt;
        if (retarget <= 0f)
        {
            retarget = 0.5f;
            if (c.Hostile) prey = BossHits.NearestPlayer(start, 30f);
            else foe = TenShadows.NearestEnemy(start, 25f);
        }
        // A foe that dies or is disabled between searches is dropped at once rather than chased
        // for up to 0.5 s; prey is checked through deadSet on the next line.
        if (foe && (!foe.isActiveAndEnabled || (foe.HasHealth && foe.Health.dead))) foe = null;

        bool hunting = c.Hostile ? prey && !prey.deadSet : foe;
        Vector3 tp;
        float reach;
        Vector3 at = Vector3.zero;
        if (hunting)
        {
            // at is the bite point and the facing point; tp is only the place the dog moves
            // toward.
            at = c.Hostile ? BossHits.Center(prey) : Combat.Center(foe);
            tp = c.Hostile ? prey.transform.position : at;   // feet for players, center for enemies
            reach = 0.9f;
        }
        else
        {
            var ow = TenShadows.Owner(c);
            // With no owner, tp is the dog's own position, so it stays put.
            tp = ow ? ow.position + ow.right * side * 1.2f - ow.forward * 0.5f : start;
            reach = 1.4f;
        }

        // A hostile dog runs slower, at 5.2 against 8.5, which leaves players room to get away.
        var speed = c.Hostile ? 5.2f : 8.5f;
        var pos = nav.Step(start, tp, speed, dt, reach);
        var dir = pos - start;
        transform.position = pos;
        // Faces the target while hunting and otherwise faces the way it moves, flattened so the
        // body never pitches.
        var flat = hunting ? Vector3.ProjectOnPlane(at - pos, Vector3.up) : Vector3.ProjectOnPlane(dir, Vector3.up);
        // Skips near-zero vectors so LookRotation never gets a zero direction.
        if (flat.sqrMagnitude > 0.0001f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), dt * 10f);

        // Speed actually covered as a fraction of full speed; for example, 0.0708 m in a 1/60 s
        // frame at speed 8.5 gives 4.25 m/s, so run is 0.5. Max keeps a zero dt from dividing by
        // zero.
        var run = Mathf.Clamp01(dir.magnitude / Mathf.Max(dt, 0.0001f) / speed);
        // The walk cycle advances at 6 rad/s when standing and 16 rad/s at full run.
        phase += dt * (6f + 10f * run);
        Animate(run, dt);

        // bite only counts down while hunting, so a dog that loses its target keeps the cooldown
        // it had.
        if (!hunting) return;
        bite -= dt;
        // A bite needs the cooldown to have run out and a point 0.6 m above the dog within 1.6 m
        // of the target.
        if (bite > 0f || Vector3.Distance(pos + Vector3.up * 0.6f, at) > 1.6f) return;
        // Starts a 0.7 s cooldown and a 0.25 s lunge, which Animate turns into the head dart.
        bite = 0.7f; lunge = 0.25f;
        Sfx.Play(SfxId.HeavySlash, at, 0.35f);
        Vfx.Burst(at, MegumiStats.Shadow, Color.black, 8, 3f, 0.12f, 0.4f, 0f, Vfx.SmokeMat, 0.2f);
        var knock = (at - pos).normalized;
        // A friendly bite deals 14 times Power; a hostile bite lands only when the prey is the
        // local player's avatar and LocalTarget succeeds.
        if (!c.Hostile) Combat.HurtEnemy(foe, 14f * MegumiStats.Power, knock, 0.4f, 1.5f);
        else if (prey == PlayerAvatar.instance && BossHits.LocalTarget(out var ph))
            BossHits.Hurt(c, ph, 6, Vector3.zero, 1.5f);
    }

    // Legs walk-cycle, body dips, head darts forward while it's biting.
    private void Animate(float run, float dt)
    {
        var step = Mathf.Sin(phase);
        for (var i = 0; i < 4; i++)
        {
            // Legs 0 and 3 swing with the sine and legs 1 and 2 against it; the 40° swing scales
            // with run, so a still dog keeps straight legs.
            var s = i is 0 or 3 ? step : -step;
            m.Legs[i].localRotation = Quaternion.Euler(s * 40f * run, 0f, 0f);
        }
        // Using the absolute cosine makes the body bob twice per step cycle, up to 0.05 at full
        // run.
        m.Body.localPosition = new Vector3(0f, 0.62f + Mathf.Abs(Mathf.Cos(phase)) * 0.05f * run, 0f);
        lunge -= dt;
        // Goes from 1 just after a bite to 0 over 0.25 s; lunge keeps falling below zero, and the
        // clamp holds it at 0.
        var lunging = Mathf.Clamp01(lunge / 0.25f);
        m.Head.localPosition = new Vector3(0f, 0.22f - lunging * 0.05f, 0.5f + lunging * 0.18f);
        m.Head.localRotation = Quaternion.Euler(lunging * 20f, 0f, 0f);
        m.Tail.localRotation = Quaternion.Euler(0f, Mathf.Sin(phase * 0.7f) * 25f, 0f);
    }
}

// Nue: flies straight out and strikes the first thing it reaches, or the end of its 28 m reach.
// After striking it flies up and fades away.
internal sealed class NueStrike : MonoBehaviour
{
    /// <summary>
    /// Speed is in metres per second, Range is how far it flies before striking on its own, and
    /// Radius covers both the sparks and the falloff of friendly damage.
    /// </summary>
    private const float Speed = 17f, Range = 28f, Radius = 3.5f;
    private Cast c;
    private Transform wingL, wingR, model;
    /// <summary>
    /// traveled is the distance flown, t drives the wing flap and after times the fade once it has
    /// struck.
    /// </summary>
    private float traveled, t, after;
    private bool struck;

    /// <summary>
    /// Creates the object, then places it at c.Origin facing c.Dir.
    /// </summary>
    internal static void Run(Cast c) => new GameObject("Nue").AddComponent<NueStrike>().Init(c);

    private void Init(Cast cast)
    {
        c = cast;
        transform.SetPositionAndRotation(c.Origin, Quaternion.LookRotation(c.Dir));
        model = ShikigamiModels.BuildNue(transform, out wingL, out wingR);
        model.localScale = Vector3.one * 1.1f;
        Summon.Attach(gameObject, c, 0, 25f, model, 0.6f, false);
        ShikigamiModels.Layer(transform);
        ShadowFx.Smoke(c.Origin, 0.4f, 18);
        Sfx.Play(SfxId.Slash, c.Origin, 0.5f);
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        // The wings beat ±35°, and more slowly once it has struck.
        var flap = Mathf.Sin(t * (struck ? 9f : 15f)) * 35f;
        wingL.localRotation = Quaternion.Euler(0f, 0f, -flap);
        wingR.localRotation = Quaternion.Euler(0f, 0f, flap);

        if (struck)
        {
            // Shrink and thin out, then gone.
            after += dt;
            // Drifts forward at 3 m/s and up at 4 m/s while shrinking to nothing over 0.8 s.
            transform.position += (transform.forward * 3f + Vector3.up * 4f) * dt;
            model.localScale = Vector3.one * 1.1f * Mathf.Clamp01(1f - after / 0.8f);
            if (after >= 0.8f) { ShadowFx.Smoke(transform.position, 0.4f, 15); Destroy(gameObject); }
            return;
        }

        var pos = transform.position;
        var step = Speed * dt;
        // Sweeps a 0.25 m sphere over this frame's step only; on a hit it stops 0.3 m short of the
        // contact point.
        var hit = Physics.SphereCast(pos, 0.25f, c.Dir, out var rh, step, Combat.WorldMask, QueryTriggerInteraction.Ignore);
        var next = hit ? rh.point - c.Dir * 0.3f : pos + c.Dir * step;

        if (c.Hostile)
        {
            // Players are ignored during the first metre of flight.
            if (traveled > 1f && BossHits.AnyPlayerNear(pos, next, 1.4f, out var at)) { Strike(at); return; }
        }
        else foreach (var en in Combat.Enemies())
        {
            var center = Combat.Center(en);
            // Strikes at the first enemy whose center lies within 1.6 m of this frame's path,
            // before moving.
            if (Combat.DistanceToSegment(center, pos, next) < 1.6f) { Strike(center); return; }
        }

        transform.position = next;
        traveled += Vector3.Distance(pos, next);
        // At 17 m/s the 28 m range runs out after about 1.65 s if nothing is hit.
        if (hit || traveled >= Range) Strike(next);
    }

    private void Strike(Vector3 at)
    {
        // Set first so the next Update takes the fade branch; that branch returns early, so Strike
        // runs only once.
        struck = true;
        // Three bolts of shadow reach down to the target when it lands.
        for (var i = 0; i < 3; i++) ShadowFx.Bolt(transform.position, at + Random.insideUnitSphere * 0.4f, 0.05f, 0.4f);
        ShadowFx.Sparks(at, Radius, 7);
        Vfx.Shake(at, 5f, 0.3f);
        Sfx.Play(SfxId.BlackFlash, at, 0.7f);
        Sfx.Play(SfxId.Tear, at, 0.35f);
        if (!c.Hostile)
        {
            // Visuals and sound play everywhere, but friendly damage is applied only on the host.
            if (!Combat.IsHost) return;
            foreach (var en in Combat.Enemies())
            {
                var d = Combat.Center(en) - at;
                if (d.magnitude > Radius) continue;
                // Damage falls off linearly from 45 times Power at the center to 60% at the edge;
                // for example, an enemy 1.75 m away takes 45 × 0.8 = 36 times Power.
                Combat.HurtEnemy(en, 45f * MegumiStats.Power * (1f - 0.4f * d.magnitude / Radius), d + Vector3.up, 2.5f, 3f);
            }
            Combat.DamageDoorsSphere(at, 2f, 30f, at);
            Combat.HitObjectsSphere(at, Radius, Combat.Impact.Light, 2f, 0.3f);
        }
        else if (BossHits.LocalNear(at, 3.2f, false, out var ph))
            BossHits.Hurt(c, ph, 20, c.Dir * 4f + Vector3.up * 3f, 1f);
    }
}

// Shadow Step: shadow left in the old space and one rising at the new one.
internal static class ShadowStep
{
    /// <summary>
    /// Only plays effects and moves nothing. The second spot is c.Extra metres along c.Dir, so an
    /// Extra of 6 puts the arrival pool 6 m ahead of the origin.
    /// </summary>
    internal static void Run(Cast c)
    {
        var from = c.Origin;
        var to = c.Origin + c.Dir * c.Extra;
        foreach (var p in new[] { from, to })
        {
            ShadowFx.Pool(p, 0.9f);
            ShadowFx.Smoke(p + Vector3.up * 0.6f, 0.4f, 22);
        }
        Sfx.Play(SfxId.Slash, c.Origin, 0.35f);
        Sfx.Play(SfxId.Heal, to, 0.4f);
    }
}

// Toad: its tongue shoots out up to 14 m and pulls in what it hits, then the toad sinks back.
internal sealed class ToadTongue : MonoBehaviour
{
    /// <summary>
    /// The timeline runs as follows: the tongue reaches out over 0.22 s, grabs, returns by 0.62 s,
    /// the toad sinks from 1.4 s to 1.8 s and is destroyed at 1.85 s.
    /// </summary>
    private const float Range = 14f, Extend = 0.22f, Retract = 0.4f, Stay = 1.4f;
    private Cast c;
    private Transform mouth, toad;
    private LineRenderer tongue;
    private Enemy foe;
    private PlayerAvatar prey;
    /// <summary>
    /// The fallback tongue tip when nothing was targeted: the end of the range, or the first wall
    /// before it.
    /// </summary>
    private Vector3 reach;
    private float t;
    private bool grabbed;

    internal static void Run(Cast c) => new GameObject("Toad").AddComponent<ToadTongue>().Init(c);

    private void Init(Cast cast)
    {
        c = cast;
        var fwd = TenShadows.Flat(c.Dir);
        // Cross of up and the flat forward gives the caster's right, used for the friendly
        // placement.
        var right = Vector3.Cross(Vector3.up, fwd);
        // Sits beside the caster instead of on top of it.
        var spot = ShadowFx.Ground(c.Hostile ? c.Origin + fwd * 1f : c.Origin + right * 0.8f + fwd * 0.9f);
        transform.SetPositionAndRotation(spot, Quaternion.LookRotation(fwd));

        toad = ShikigamiModels.BuildToad(transform, out mouth);
        Summon.Attach(gameObject, c, 0, 40f, mouth, 0.6f, false);
        ShikigamiModels.Layer(transform);
        ShadowFx.Pool(spot, 0.7f, 1.8f);

        // The target is chosen once here; TargetPoint then tracks it every frame.
        if (c.Hostile) prey = TenShadows.PlayerInAim(c.Origin, c.Dir, Range, 25f);
        else foe = Cleave.FindTarget(c.Origin, c.Dir, Range, 20f);
        reach = c.Origin + c.Dir * Range;
        if (Physics.Raycast(c.Origin, c.Dir, out var wall, Range, Combat.WorldMask, QueryTriggerInteraction.Ignore))
            reach = wall.point;

        tongue = Vfx.Line("Toad Tongue", 2, 0.07f, new Color(0.85f, 0.35f, 0.45f));
        tongue.transform.SetParent(transform, false);
        // Stays hidden until the first Update enables it.
        tongue.enabled = false;
        Sfx.Play(SfxId.Web, spot, 0.3f);
    }

    /// <summary>
    /// A destroyed target tests false, so the tongue falls back to the next option and finally to
    /// reach.
    /// </summary>
    private Vector3 TargetPoint()
    {
        if (foe) return Combat.Center(foe);
        if (prey) return BossHits.Center(prey);
        return reach;
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        var mouthPos = mouth.position;

        if (t < Extend + Retract)
        {
            tongue.enabled = true;
            // Reaching out, the tip moves from the mouth to the target; returning, it moves back
            // along the same line.
            var tip = t < Extend
                ? Vector3.Lerp(mouthPos, TargetPoint(), t / Extend)
                : Vector3.Lerp(TargetPoint(), mouthPos, (t - Extend) / Retract);
            tongue.SetPosition(0, mouthPos);
            tongue.SetPosition(1, tip);

            // Fires on the first frame past Extend, and grabbed keeps it to a single call.
            if (t >= Extend && !grabbed) Grab();
        }
        else tongue.enabled = false;

        // The toad stays up while whatever it caught is pulled in, then sinks back.
        if (t >= Stay) toad.localPosition = Vector3.down * 0.8f * Mathf.Clamp01((t - Stay) / Retract);
        // Destroyed 0.05 s after the 0.4 s sink has finished.
        if (t >= Stay + 0.45f) Destroy(gameObject);
    }

    private void Grab()
    {
        grabbed = true;
        // Pull destination is 1.5 m in front of the toad and 0.8 m up.
        var into = transform.position + transform.forward * 1.5f + Vector3.up * 0.8f;
        var from = TargetPoint();
        var pull = into - from;
        var dist = pull.magnitude;
        if (foe || prey) Sfx.Play(SfxId.HeavySlash, from, 0.4f);

        if (!c.Hostile)
        {
            // Knock strength grows with distance and is capped at 16; for example, a foe 8 m away
            // gets 12, and anything past about 10.7 m gets 16.
            if (foe) Combat.HurtEnemy(foe, 10f * MegumiStats.Power, pull, 1.5f, Mathf.Min(16f, dist * 1.5f));
        }
        else if (prey && prey == PlayerAvatar.instance && BossHits.LocalTarget(out var ph))
            BossHits.Hurt(c, ph, 6, pull.normalized * Mathf.Min(16f, dist * 1.4f) + Vector3.up * 3f, 1.2f);
    }
}

// Max Elephant: drops from above, crushes what it lands on and then sprays water from its trunk for a while.
internal sealed class MaxElephant : MonoBehaviour
{
    /// <summary>
    /// Height is the model's height at scale 1; Radius is the landing crush radius; the spray
    /// constants define a 10 m cone of 35°.
    /// </summary>
    private const float Height = 2.7f, Radius = 4.5f, SprayTime = 1.6f, SprayRange = 10f, SprayAngle = 35f;
    private Cast c;
    private Transform model, trunkTip;
    private Vector3 ground, fwd;
    /// <summary>
    /// y and vy are the fall height and speed above ground, tick is the spray countdown, and delay
    /// is the wait before falling.
    /// </summary>
    private float t, delay, fallFrom, scale, y, vy, tick;
    private bool landed;
    private float landedAt = -1f;
    private ParticleSystem spray;
    private GameObject marker;

    internal static void Run(Cast c) => new GameObject("Max Elephant").AddComponent<MaxElephant>().Init(c);

    private void Init(Cast cast)
    {
        c = cast;
        ground = ShadowFx.Ground(c.Origin);
        fwd = TenShadows.Flat(c.Dir);
        // Boss: a longer wait before it lands, so it can be dodged.
        delay = c.Hostile ? 1.2f : 0.45f;

        // Squashed to fit under whatever ceiling is above, between half and 1.1 times its size.
        var top = 9f;
        // Looks for a ceiling from 0.3 m above the ground, so top ends up as the ceiling height
        // above ground, or 9 if none is found.
        if (Physics.Raycast(ground + Vector3.up * 0.3f, Vector3.up, out var head, 9f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
            top = head.distance + 0.3f;
        // With a 3 m ceiling, scale is 2.85 / 2.7 ≈ 1.06 and fallFrom is about 0.05. With no
        // ceiling, scale clamps to 1.1 and fallFrom is 5.93. With a 1.2 m ceiling, scale clamps to
        // 0.5 and fallFrom to 0.
        scale = Mathf.Clamp((top - 0.15f) / Height, 0.5f, 1.1f);
        fallFrom = Mathf.Clamp(top - Height * scale - 0.1f, 0f, 7f);

        transform.SetPositionAndRotation(ground + Vector3.up * fallFrom, Quaternion.LookRotation(fwd));
        model = ShikigamiModels.BuildElephant(transform, out trunkTip);
        model.localScale = Vector3.one * scale;
        ShikigamiModels.Layer(transform);
        // Hidden until the delay ends.
        model.gameObject.SetActive(false);
        y = fallFrom;
        Summon.Attach(gameObject, c, 0, 150f, trunkTip, 1.8f, false);

        // A shadow marks the area before it lands.
        var mat = new Material(Vfx.Unlit(MegumiStats.Shadow));
        marker = Vfx.Prim(PrimitiveType.Sphere, null, ground + Vector3.up * 0.03f, Vector3.one * 0.01f, Quaternion.identity, mat);
        marker.name = "Elephant Shadow";
        var grow = delay;
        Vfx.Animate(marker, delay + 4f, k =>
        {
            var age = k * (grow + 4f);
            // The marker grows to Radius over the delay, holds, then shrinks over the final 0.8 s
            // of its delay plus 4 s; the material it created is destroyed when the animation
            // completes.
            var r = Radius * Mathf.Clamp01(age / grow) * Mathf.Clamp01((grow + 4f - age) / 0.8f);
            marker.transform.localScale = new Vector3(r * 2f, 0.02f, r * 2f);
            if (k >= 1f) Object.Destroy(mat);
        });
        // Hostile casts also get a warning ring that spans the full delay.
        if (c.Hostile) Vfx.Shockwave(ground + Vector3.up * 0.1f, Vector3.up, Radius, 0.1f, MegumiStats.Glow, delay);
        Sfx.Play(SfxId.Chant, ground, 0.5f);
    }

    private void Update()
    {
        var dt = Time.deltaTime;
        t += dt;
        if (t < delay) return;

        if (!landed)
        {
            model.gameObject.SetActive(true);
            // Falls under 30 m/s², so a 5.93 m drop takes about 0.63 s.
            vy -= 30f * dt;
            y += vy * dt;
            // Clamping to 0 and setting landed means Land runs exactly once.
            if (y <= 0f) { y = 0f; landed = true; landedAt = t; Land(); }
            transform.position = ground + Vector3.up * y;
            return;
        }

        // Spraying from the trunk, then sinking away.
        var since = t - landedAt;
        if (since < SprayTime)
        {
            tick -= dt;
            // tick starts at 0, so the first spray fires on the frame after landing and then every
            // 0.3 s for 1.6 s.
            if (tick <= 0f) { tick = 0.3f; Spray(); }
        }
        else if (spray) { Vfx.StopEmitter(spray, 1f); spray = null; }

        // Sinking starts 0.2 s after spraying ends and lowers the model by its full scaled height
        // over 0.8 s, so the object is destroyed 2.6 s after landing.
        var sink = Mathf.Clamp01((since - SprayTime - 0.2f) / 0.8f);
        transform.position = ground - Vector3.up * Height * scale * sink;
        if (sink >= 1f) { ShadowFx.Smoke(ground + Vector3.up * 0.5f, 1f, 30); Destroy(gameObject); }
    }

    private void Land()
    {
        Vfx.Shake(ground, 12f, 0.7f);
        Sfx.Play(SfxId.Boom, ground, 1f);
        Vfx.Shockwave(ground + Vector3.up * 0.15f, Vector3.up, Radius * 1.4f, 0.15f, new Color(0.7f, 0.65f, 0.6f), 0.6f);
        Vfx.Burst(ground + Vector3.up * 0.3f, new Color(0.45f, 0.4f, 0.35f, 0.8f), new Color(0.2f, 0.18f, 0.16f, 0.7f),
            60, 7f, 0.4f, 1.2f, 0.5f, Vfx.SmokeMat, Radius * 0.5f);
        spray = Vfx.Emitter("Elephant Water", trunkTip.position, trunkTip, Vfx.GlowMat, Color.white, MegumiStats.Water,
            160f, 13f, 0.3f, 0.8f, 0.1f, 0.6f, ParticleSystemShapeType.Cone);
        spray.transform.rotation = Quaternion.LookRotation(fwd + Vector3.down * 0.15f);
        Sfx.Play(SfxId.FireLaunch, trunkTip.position, 0.5f);

        if (!c.Hostile)
        {
            if (!Combat.IsHost) return;
            foreach (var en in Combat.Enemies())
            {
                var d = Combat.Center(en) - ground;
                var lat = Vector3.ProjectOnPlane(d, Vector3.up);
                // Counts enemies within 4.5 m sideways and no more than 5 m above the ground
                // point; there is no lower limit.
                if (lat.magnitude > Radius || d.y > 5f) continue;
                // An enemy straight above has a zero lateral vector and is knocked straight up.
                Combat.HurtEnemy(en, 110f * MegumiStats.Power, lat.normalized + Vector3.up, 3f, 8f);
            }
            Combat.DamageDoorsSphere(ground + Vector3.up, Radius, 80f, ground);
            Combat.HitObjectsSphere(ground, Radius, Combat.Impact.Heavy, 8f, 0.7f);
        }
        else if (BossHits.LocalTarget(out var ph))
        {
            var d = BossHits.Center(ph) - ground;
            var lat = Vector3.ProjectOnPlane(d, Vector3.up);
            // The hostile crush uses a 4 m radius and a 4 m height limit, which is smaller than
            // the friendly one.
            if (lat.magnitude < 4f && d.y < 4f)
                BossHits.Hurt(c, ph, 40, (lat.normalized + Vector3.up) * 12f, 2f);
        }
    }

    // The trunk keeps spraying in a cone for a while after landing.
    private void Spray()
    {
        var from = trunkTip.position;
        if (!c.Hostile)
        {
            if (!Combat.IsHost) return;
            foreach (var en in Combat.Enemies())
            {
                var d = Combat.Center(en) - from;
                // fwd is flat, so an enemy well above or below the trunk can fall outside the 35°
                // cone even when close.
                if (d.magnitude > SprayRange || Vector3.Angle(fwd, d) > SprayAngle) continue;
                Combat.HurtEnemy(en, 6f * MegumiStats.Power, fwd + Vector3.up * 0.2f, 0.4f, 7f);
            }
            // Objects are pushed within a 4 m sphere whose center is 4 m in front of the trunk.
            Combat.HitObjectsSphere(from + fwd * 4f, 4f, Combat.Impact.None, 5f, 0.2f);
        }
        else if (BossHits.LocalTarget(out var ph))
        {
            var d = BossHits.Center(ph) - from;
            if (d.magnitude < SprayRange && Vector3.Angle(fwd, d) < SprayAngle)
                BossHits.Hurt(c, ph, 3, fwd * 9f + Vector3.up * 2f, 0.8f);
        }
    }
}
