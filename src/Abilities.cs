/*
 * Runs two of Megumi's abilities: a timed shadow floor and a summoned fighter. Each ShadowGarden
 * adds itself to the static Active list in Init and removes itself in OnDestroy, so LocalInside
 * and LocalInOwn can check every live garden. Every 0.5 s a garden either hurts enemies inside it
 * on the host (friendly cast) or slows and hurts the local player (hostile cast). Mahoraga.Chant
 * stores a short-lived effect under the cast's Key, and Summon clears that chant before spawning a
 * MahoragaActor. The actor rises from the ground, chases and strikes with damage that grows per
 * strike, then sinks and destroys itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SukunaMod;

/// <summary>Megumi's domain: a shadow floor that hurts enemies standing in it. When a hostile caster opens it, it slows and hurts the
/// local player instead.</summary>
internal sealed class ShadowGarden : MonoBehaviour
{
    /// <summary>
    /// Registry of live gardens. Entries are added in Init and removed in OnDestroy, so the static
    /// queries only walk instances that still exist.
    /// </summary>
    internal static readonly List<ShadowGarden> Active = new();
    private Cast c;
    private Vector3 center;
    /// <summary>
    /// t counts seconds since Init. tick counts down to the next 0.5 s pulse. Hostile casts get a
    /// smaller, shorter garden: 9 m for 7 s, against 11 m for 10 s.
    /// </summary>
    private float radius, duration, t, tick;
    private Material floorMat;
    private LineRenderer ring;
    private ParticleSystem bubbles;
    private readonly List<Transform> tendrils = new();

    /// <summary>
    /// The created object owns its own lifetime: Update destroys it once the fade-out after
    /// duration has finished.
    /// </summary>
    internal static void Run(Cast c)
    {
        var go = new GameObject("Chimera Shadow Garden");
        go.AddComponent<ShadowGarden>().Init(c);
    }

    private void Init(Cast cast)
    {
        c = cast;
        Active.Add(this);
        radius = c.Hostile ? 9f : 11f;
        duration = c.Hostile ? 7f : 10f;
        // Every containment test and every ring point is measured from this center, so it is fixed
        // once here and never moves.
        center = ShadowFx.Ground(c.Origin, 6f);
        transform.position = center;
        floorMat = new Material(Vfx.Unlit(new Color(0.02f, 0.015f, 0.05f, 0.92f)));
        // The floor starts almost flat and tiny. Update grows it into a disc of diameter 2×radius
        // over the first 0.6 s through transform.GetChild(0), so it has to stay this transform's
        // first child.
        var floor = Vfx.Prim(PrimitiveType.Sphere, transform, Vector3.up * 0.03f,
            new Vector3(0.01f, 0.02f, 0.01f), Quaternion.identity, floorMat);
        floor.name = "Shadow Sea";
        ring = Vfx.Line("Garden Boundary", 73, 0.1f, MegumiStats.Glow);
        ring.transform.SetParent(transform, false);
        ring.loop = true;
        // With 73 points at angles i/72 of a full turn, the last point (i = 72) lands exactly on
        // the first and closes the circle.
        const int res = 73;
        for (int i = 0; i < res; i++)
        {
            float a = i / 72f * Mathf.PI * 2f;
            ring.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0.06f, Mathf.Sin(a) * radius));
        }
        bubbles = Vfx.Emitter("Garden Shadows", center, transform, Vfx.SmokeMat, MegumiStats.Shadow,
            Color.black, 120, 0.6f, 0.45f, 1.6f, radius, -0.25f, ParticleSystemShapeType.Sphere);
        var shape = bubbles.shape;
        // The emitter is built with a sphere shape, then switched to a circle tipped -90° about X,
        // so the smoke spawns flat across the floor instead of in a ball.
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.rotation = new Vector3(-90f, 0f, 0f);
        var tmat = Vfx.Lit(new Color(0.02f, 0.02f, 0.03f));
        // The seed comes only from the origin's X and Z, so a cast at the same spot always gives
        // the same tendril layout.
        var rng = new System.Random((int)(c.Origin.x * 13f + c.Origin.z * 7f));
        for (int i = 0; i < 12; i++)
        {
            // Each tendril sits at a random angle and at 25% to 95% of the radius. In an 11 m
            // friendly garden that is 2.75 m to 10.45 m from the center.
            float a = (float)rng.NextDouble() * Mathf.PI * 2f, r = (0.25f + 0.7f * (float)rng.NextDouble()) * radius;
            var pv = BossModel.Pivot("Tendril", transform, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            Vfx.Prim(PrimitiveType.Capsule, pv, new Vector3(0f, 0.8f, 0f),
                new Vector3(0.12f, 0.8f, 0.12f), Quaternion.identity, tmat);
            // Tendrils start with zero height. Update scales them up with the garden's fade value.
            pv.localScale = new Vector3(1f, 0f, 1f);
            tendrils.Add(pv);
        }
        Sfx.Play(SfxId.Domain, center, 1f);
        Vfx.Shake(center, 5f, 1f);
        var me = PlayerAvatar.instance;
        // The banner shows for the caster and for any local player within twice the radius, for
        // example 22 m for a friendly garden.
        if (me != null && (c.Local || Vector3.Distance(me.transform.position, center) < radius * 2f))
            Hud.Banner("DOMAIN EXPANSION", "Chimera Shadow Garden", MegumiStats.Glow, 3f);
    }

    /// <summary>
    /// Counts any live garden, friendly or hostile.
    /// </summary>
    internal static bool LocalInside()
    {
        var me = PlayerAvatar.instance;
        if (me == null) return false;
        foreach (var g in Active)
            if (g != null && g.Contains(me.transform.position)) return true;
        return false;
    }
    // Unlike LocalInside this only counts gardens cast by the local player.
    internal static bool LocalInOwn()
    {
        var me = PlayerAvatar.instance;
        if (me == null) return false;
        foreach (var g in Active)
            if (g != null && g.c.Local && g.Contains(me.transform.position)) return true;
        return false;
    }

    /// <summary>
    /// Tests a vertical cylinder: horizontal distance under the radius and height difference under
    /// 4 m. It turns false once t reaches duration, so during the fade-out tail the garden neither
    /// hurts anyone nor counts as occupied.
    /// </summary>
    private bool Contains(Vector3 p)
    {
        if (t >= duration) return false;
        if (Vector3.ProjectOnPlane(p - center, Vector3.up).magnitude >= radius) return false;
        return Mathf.Abs(p.y - center.y) < 4f;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        t += dt;
        // live ramps up over 0.6 s and back down over the 0.8 s after duration. For duration 10 at
        // t = 10.4, this gives 1 × (10.8 − 10.4)/0.8 = 0.5.
        float live = Mathf.Clamp01(t / 0.6f) * Mathf.Clamp01((duration + 0.8f - t) / 0.8f);
        if (floorMat != null)
        {
            transform.GetChild(0).localScale = new Vector3(radius * 2f * Mathf.Clamp01(t / 0.6f),
                0.02f, radius * 2f * Mathf.Clamp01(t / 0.6f));
            floorMat.color = new Color(0.02f, 0.015f, 0.05f, 0.92f * live);
        }
        if (ring != null)
        {
            var col = MegumiStats.Glow;
            // The ring's alpha pulses between 0.2 and 1.0 of live at a rate of 4 rad/s.
            col.a = live * (0.6f + 0.4f * Mathf.Sin(t * 4f));
            ring.startColor = ring.endColor = col;
        }
        for (int i = 0; i < tendrils.Count; i++)
        {
            var tv = tendrils[i];
            // Each tendril's height swings between 0.2 and 1.2 of live, and the per-index offset i
            // keeps them out of step.
            float up = live * (0.7f + 0.5f * Mathf.Sin(t * 1.3f + i));
            tv.localScale = new Vector3(1f, up, 1f);
            tv.localRotation = Quaternion.Euler(Mathf.Sin(t * 1.7f + i * 2f) * 20f, i * 30f,
                Mathf.Cos(t * 1.1f + i) * 20f);
        }
        // tick starts at 0, so the first pulse fires on the very first frame. After that it fires
        // every 0.5 s until duration.
        tick -= dt;
        if (t < duration && tick <= 0f)
        {
            tick = 0.5f;
            // A friendly garden applies damage only on the host: 8 × Power per pulse to each enemy
            // inside, which is 16 × Power per second.
            if (!c.Hostile)
            {
                if (Combat.IsHost)
                    foreach (var e in Combat.Enemies())
                        if (Contains(Combat.Center(e)))
                        {
                            Vfx.Burst(Combat.Center(e) - Vector3.up * 0.6f, MegumiStats.Shadow,
                                Color.black, 6, 2f, 0.2f, 0.6f, -0.2f, Vfx.SmokeMat, 0.3f);
                            Combat.HurtEnemy(e, 8f * MegumiStats.Power, Vector3.down,
                                0.6f, 0f);
                        }
            }
            else if (BossHits.LocalTarget(out var lp) && Contains(lp.transform.position))
            {
                // Slowed rather than erased: the hostile garden is a drag, not a deletion.
                if (PlayerController.instance != null)
                    PlayerController.instance.OverrideSpeed(0.45f, 0.6f, -1f);
                // A hostile garden hurts the local target for 3 on each pulse while the player
                // stays inside.
                BossHits.Hurt(c, lp, 3, Vector3.zero);
            }
        }
        // The object is removed only after the 0.8 s fade. OnDestroy then unregisters it and frees
        // the material it created.
        if (t >= duration + 0.8f)
        {
            Vfx.StopEmitter(bubbles, 1.2f);
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        if (floorMat != null) Destroy(floorMat);
    }
}

/// <summary>Mahoraga: a chanted summon that rises out of a shadow pool and fights beside its caster for a limited time. Each strike
/// adapts: it deals more damage next time and turns the wheel.</summary>
internal static class Mahoraga
{
    /// <summary>
    /// Maps each cast key to its chant effect, so a later chant or summon from the same key can
    /// remove it early.
    /// </summary>
    private static readonly Dictionary<Object, GameObject> chanting = new();
    internal const float ChantTime = 1.5f;

    internal static void Chant(Cast c)
    {
        // Ends any chant already running under this key, so one caster never has two effects at
        // once.
        StopChant(c.Key);
        Sfx.Play(SfxId.Chant, c.Origin, 0.8f);
        var me = PlayerAvatar.instance;
        // Nearby observers within 35 m get the chant banner; the caster does not.
        if (!c.Local && me != null && Vector3.Distance(me.transform.position, c.Origin) < 35f)
            Hud.Banner("\"WITH THIS TREASURE I SUMMON...\"", "", MegumiStats.Glow, 1.8f);
        var fx = new GameObject("Mahoraga Chant");
        var follow = fx.AddComponent<FollowHand>();
        follow.Target = c.Caster;
        if (c.Hostile) follow.Anchor = c.Enemy.HandPoint;
        Vfx.Emitter("Chant Shadows", fx.transform.position, fx.transform, Vfx.SmokeMat,
            MegumiStats.Shadow, Color.black, 40, 0.8f, 0.2f, 0.7f, 0.25f, -0.2f, ParticleSystemShapeType.Sphere).transform.localPosition = Vector3.zero;
        // The effect destroys itself after 3 s even if StopChant never runs. The dictionary entry
        // then points at a destroyed object, and StopChant's null check handles that.
        Object.Destroy(fx, 3f);
        chanting[c.Key] = fx;
    }

    internal static void StopChant(Object key)
    {
        // Null or unknown keys do nothing.
        if (key == null || !chanting.TryGetValue(key, out var go)) return;
        chanting.Remove(key);
        if (go != null) Object.Destroy(go);
    }

    internal static void Summon(Cast c)
    {
        StopChant(c.Key);
        Vector3 at = ShadowFx.Ground(c.Origin, 6f);
        ShadowFx.Pool(at, 2f, 2f);
        Vfx.Shake(at, 10f, 0.8f);
        Sfx.Play(SfxId.Boom, at, 0.7f);
        Sfx.Play(SfxId.Domain, at, 0.6f);
        var me = PlayerAvatar.instance;
        if (me != null && (c.Local || Vector3.Distance(me.transform.position, at) < 35f))
            Hud.Banner("MAHORAGA", "Eight-Handled Sword Divergent Sila Divine General", MegumiStats.Gold, 3.5f);
        var go = new GameObject("Mahoraga");
        // Faces the cast direction flattened onto the ground plane.
        go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(TenShadows.Flat(c.Dir)));
        go.AddComponent<MahoragaActor>().Init(c);
    }
}

internal sealed class MahoragaActor : MonoBehaviour
{
    private Summon summon;
    private Cast c;
    private ShikigamiModels.General g;
    private readonly NavFollower nav = new();
    /// <summary>
    /// t counts from spawn and life is when sinking starts. Hostile casts last 14 s and friendly
    /// ones 15 s.
    /// </summary>
    private float life, t, strikeCd, retarget, phase, scale;
    /// <summary>
    /// swing is -1 while idle; otherwise it holds seconds into the current attack. The wheel angle
    /// eases toward wheelTarget.
    /// </summary>
    private float swing = -1f, wheelAngle, wheelTarget;
    /// <summary>
    /// Number of strikes made so far. It sets the damage multiplier of the next strike.
    /// </summary>
    private int adapted;
    private Enemy foe;
    private PlayerAvatar prey;
    private Vector3 ground;
    private const float Rise = 0.8f, Sink = 0.8f, Windup = 0.35f, Recover = 0.4f;

    internal void Init(Cast cast)
    {
        c = cast;
        life = c.Hostile ? 14f : 15f;
        ground = transform.position;
        // Shrink to fit under a low ceiling, capped at 1.6x.
        float roof = 5f;
        if (Physics.Raycast(ground + Vector3.up * 0.3f, Vector3.up, out var rh, 5f,
            Combat.WorldMask, QueryTriggerInteraction.Ignore)) roof = rh.distance + 0.3f;
        // Example: a ceiling hit 2.7 m up gives roof 3.0 and scale 2.9/2.45 ≈ 1.18. With no hit,
        // roof 5 gives 2.0, which is clamped to 1.6. Very low ceilings clamp to 0.95.
        scale = Mathf.Clamp((roof - 0.1f) / 2.45f, 0.95f, 1.6f);
        g = ShikigamiModels.BuildMahoraga(transform);
        g.Root.localScale = Vector3.one * scale;
        ShikigamiModels.Layer(transform, 0);
        // The model starts 2.5 × scale below ground, hidden, and Update raises it during Rise.
        g.Root.localPosition = Vector3.down * (2.5f * scale);
        summon = Summon.Attach(gameObject, c, 0, 300f, g.Chest, 1f, true);
        BossModel.PointLight(g.Chest, new Vector3(0f, 0.4f, 0.6f), new Color(1f, 0.92f, 0.75f), 4f, 1.2f);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        t += dt;
        // t is advanced before this check, so the lifetime keeps running while the summon is
        // frozen.
        if (summon != null && summon.Frozen) return;
        // For the first 0.8 s the model only rises from -2.5 × scale to ground level. It neither
        // moves nor attacks.
        if (t < Rise)
        {
            // Rise out of the shadows.
            g.Root.localPosition = Vector3.down * (2.5f * scale) * (1f - t / Rise);
            return;
        }
        // After life ends, the model sinks over 0.8 s, leaves a shadow pool and destroys itself.
        if (t > life)
        {
            float gone = Mathf.Clamp01((t - life) / Sink);
            g.Root.localPosition = Vector3.down * (2.5f * scale) * gone;
            if (gone >= 1f)
            {
                ShadowFx.Pool(transform.position, 1.6f, 1.2f);
                Destroy(gameObject);
            }
            return;
        }
        g.Root.localPosition = Vector3.zero;
        retarget -= dt;
        // Retargets every 0.5 s. Hostile casts track the nearest player within 35 m; friendly
        // casts track the nearest enemy within 30 m.
        if (retarget <= 0f)
        {
            retarget = 0.5f;
            if (c.Hostile) prey = BossHits.NearestPlayer(transform.position + Vector3.up, 35f);
            else foe = TenShadows.NearestEnemy(transform.position + Vector3.up, 30f);
        }
        // A foe that was disabled or killed between retargets is dropped at once.
        if (foe != null && (!foe.isActiveAndEnabled || (foe.HasHealth && foe.Health.dead))) foe = null;
        bool hasFoe = c.Hostile ? prey != null && !prey.deadSet : foe != null;
        Vector3 fc = hasFoe ? (c.Hostile ? BossHits.Center(prey) : Combat.Center(foe)) : Vector3.zero;
        var owner = TenShadows.Owner(c);
        // With no target, the actor heads 2 m behind its owner, or holds its place if there is no
        // owner.
        Vector3 goal = hasFoe ? fc : (owner != null ? owner.position - owner.forward * 2f : transform.position);
        // Stands still while swinging; stops 2.2 m short of a foe and 2.5 m from the owner.
        Vector3 start = transform.position;
        float speed = c.Hostile ? 4.2f : 5.5f;
        Vector3 feet = swing >= 0f ? start : nav.Step(start, goal, speed, dt, hasFoe ? 2.2f : 2.5f);
        // run is the fraction of full speed actually covered this frame, from 0 to 1, and it
        // drives the gait. The dt floor guards against dividing by zero.
        float run = Mathf.Clamp01((feet - start).magnitude / Mathf.Max(dt, 1e-4f) / speed);
        transform.position = feet;
        // Faces the target when there is one, otherwise the direction it just moved.
        var flatTo = hasFoe ? Vector3.ProjectOnPlane(fc - feet, Vector3.up)
            : Vector3.ProjectOnPlane(feet - start, Vector3.up);
        if (flatTo.sqrMagnitude > 1e-4f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flatTo), dt * 6f);

        strikeCd -= dt;
        // An attack starts only when idle, off cooldown, and with the target within 3.2 m of a
        // point 1.2 m above the feet.
        if (swing < 0f && hasFoe && strikeCd <= 0f &&
            Vector3.Distance(feet + Vector3.up * 1.2f, fc) < 3.2f) swing = 0f;
        if (swing >= 0f)
        {
            // Wind up, strike, then recover.
            float prev = swing;
            swing += dt;
            // Strike fires once, on the frame that crosses 0.35 s. The swing ends at 0.75 s and
            // then sets a 1.1 s cooldown.
            if (prev < Windup && swing >= Windup)
                Strike(hasFoe ? fc : feet + transform.forward * 2f + Vector3.up);
            if (swing >= 0.75f)
            { swing = -1f; strikeCd = 1.1f; }
        }
        Animate(run, dt);
    }

    private void Strike(Vector3 at)
    {
        var toward = Vector3.ProjectOnPlane(at - transform.position, Vector3.up).normalized;
        Vfx.SlashLine(at, Quaternion.AngleAxis(60f, toward) * Vector3.up, 3.2f, 0.16f, Color.white, 0.4f, 0f);
        Vfx.Burst(at, Color.white, MegumiStats.Gold, 18, 6f, 0.15f, 0.4f, 0f, Vfx.GlowMat, 0.3f);
        Vfx.Shake(at, 7f, 0.35f);
        Sfx.Play(SfxId.HeavySlash, at);
        Sfx.Play(SfxId.BlackFlash, at, 0.5f);
        // The multiplier uses the count before this strike: 1.0, 1.25, 1.5, and so on.
        float mul = 1f + 0.25f * adapted;
        // Each strike adapts: more damage next time, and the wheel turns.
        adapted++;
        wheelTarget += 45f;
        Sfx.Play(SfxId.Chant, transform.position + Vector3.up * 3f, 0.25f);
        if (!c.Hostile)
        {
            // Non-host clients return after the visuals and the adaptation counter update, so only
            // the host applies friendly damage.
            if (!Combat.IsHost) return;
            if (foe != null && Vector3.Distance(Combat.Center(foe), at) < 3.2f)
                Combat.HurtEnemy(foe, 140f * MegumiStats.Power * mul,
                    toward + Vector3.up * 0.3f, 2.5f, 10f);
            // Doors and props near the strike point are hit even when no foe is in reach.
            Combat.DamageDoorsSphere(at, 2f, 80f, transform.position);
            Combat.HitObjectsSphere(at, 2.5f, Combat.Impact.Heavy, 8f);
        }
        else if (BossHits.LocalNear(at, 3f, false, out var pl))
            BossHits.Hurt(c, pl, Mathf.RoundToInt(30f * Mathf.Min(mul, 1.6f)), toward * 14f + Vector3.up * 4f);
    }

    private void Animate(float run, float dt)
    {
        // The gait cycles faster the closer the actor runs to full speed. Leg and knee swing also
        // scale with run, so the legs stand still at rest.
        phase += dt * (3f + run * 5f);
        float gait = Mathf.Sin(phase);
        g.LegL.localRotation = Quaternion.Euler(gait * 28f * run, 0f, 0f);
        g.LegR.localRotation = Quaternion.Euler(-gait * 28f * run, 0f, 0f);
        // Each knee bends only during its leg's back half of the gait.
        g.KneeL.localRotation = Quaternion.Euler(-Mathf.Max(0f, -gait) * 35f * run, 0f, 0f);
        g.KneeR.localRotation = Quaternion.Euler(-Mathf.Max(0f, gait) * 35f * run, 0f, 0f);
        // Left arm at rest with the elbow bent.
        g.ArmL.localRotation = Quaternion.Slerp(g.ArmL.localRotation,
            Quaternion.Euler(-30f + gait * 15f * run, 0f, 15f), dt * 8f);
        g.ElbowL.localRotation = Quaternion.Euler(-40f, 0f, 0f);
        var ready = Quaternion.Euler(-20f - gait * 10f * run, 0f, -10f);
        if (swing >= 0f)
            ready = swing < Windup ? Quaternion.Euler(-150f, 0f, -20f) : Quaternion.Euler(-40f, 0f, 30f);
        g.ArmR.localRotation = Quaternion.Slerp(g.ArmR.localRotation, ready, dt * (swing >= 0f ? 20f : 8f));
        g.ElbowR.localRotation = Quaternion.Slerp(g.ElbowR.localRotation,
            Quaternion.Euler(swing >= 0f && swing < Windup ? -30f : -10f, 0f, 0f), dt * 12f);
        // The wheel turns at 180°/s, so each 45° step from Strike takes 0.25 s.
        wheelAngle = Mathf.MoveTowards(wheelAngle, wheelTarget, dt * 180f);
        g.Wheel.localRotation = Quaternion.Euler(-6f, wheelAngle, 0f);
    }
}
