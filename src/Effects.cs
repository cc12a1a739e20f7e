/*
 * Attack effects for cursed-technique casts: a slash that flies forward each frame, Cleave's close
 * cut with an optional Black Flash, a radial Spiderweb net on the floor, and a heal pulse. Every
 * routine takes a Cast and first plays its visuals and sounds on each client that runs it. Damage
 * to enemies, doors and loose objects is applied only where Combat.IsHost is true. A hostile
 * (boss) cast never searches for enemies; it hurts only the local player through BossHits. A
 * friendly cast can still hit the local player when Combat.CanTakeFriendlyFire allows it.
 */
namespace SukunaMod;

using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

// ------------------------------------------------------------------
//  A slash that travels outward, cuts what it crosses and stops at walls.
// ------------------------------------------------------------------
internal sealed class SlashProjectile : MonoBehaviour
{
    Cast c;
    bool barrage;
    float range;
    float speed = 48f;
    float radius;
    float damage;
    float stun;
    float traveled;
    float width;
    float fade = 1f;
    bool dying;
    /// <summary>
    /// Set on the first player hit in either branch, so one projectile hurts the local player at
    /// most once in its whole flight.
    /// </summary>
    bool friendlyFireDone;
    /// <summary>
    /// Each enemy is cut at most once per projectile, even though its centre stays near the swept
    /// segment for several frames.
    /// </summary>
    readonly HashSet<Enemy> hit = new();
    /// <summary>
    /// The same set goes to both host capsule calls on every frame, so they can tell which doors
    /// and objects this slash has already struck.
    /// </summary>
    readonly HashSet<Object> hitObjects = new();
    /// <summary>
    /// The cut orientation is read once in Init, so it stays fixed even if the transform turns
    /// later.
    /// </summary>
    Vector3 cutAxis;

    /// <summary>
    /// Update reads c on its first frame, so this must be called right after the component is
    /// added, once the transform already faces the cut. Example with w = 2: a barrage sliver gets
    /// range 24, radius 1.1, damage 18 × Power and stun 0.35; a single slash gets range 34 and
    /// damage 36 × Power.
    /// </summary>
    internal void Init(Cast cast, bool isBarrage, float w)
    {
        c = cast;
        barrage = isBarrage;
        width = w;
        range = barrage ? 24f : 34f;
        radius = 0.55f * w;
        damage = (barrage ? 18f : 36f) * c.Power;
        stun = barrage ? 0.35f : 1f;
        cutAxis = transform.right;
    }

    void Update()
    {
        var dt = Time.deltaTime;
        // Once dying, the slash stops moving and only fades. At 7 per second the fade lasts about
        // 0.14 s, and the scale grows to 1.4 × width before the object is destroyed.
        if (dying)
        {
            fade -= dt * 7f;
            transform.localScale = Vector3.one * width * (1f + (1f - fade) * 0.4f);
            if (fade <= 0f)
                Destroy(gameObject);
            return;
        }

        // Each frame the slash sweeps the segment from pos to tip, for example 48 × 1/60 = 0.8 m
        // at 60 fps. A thin sphere cast against world geometry shortens tip to the wall point, so
        // hits are never tested past a wall.
        var pos = transform.position;
        var step = speed * dt;
        var tip = pos + c.Dir * step;
        var wall = Physics.SphereCast(pos, 0.06f, c.Dir, out var wh, step,
            Combat.WorldMask, QueryTriggerInteraction.Ignore);
        if (wall)
            tip = wh.point;

        // A boss blade sweeps at the local player for everyone watching.
        if (c.Hostile)
        {
            // The swept segment is tested against the local player's centre rather than a point,
            // so a fast blade cannot skip over the player between frames.
            if (!friendlyFireDone && BossHits.LocalTarget(out var me)
                                  && Combat.DistanceToSegment(BossHits.Center(me), pos, tip) < radius + 0.35f)
            {
                friendlyFireDone = true;
                Vfx.SlashLine(BossHits.Center(me), cutAxis, 1.4f, 0.08f, Vfx.Red, 0.35f);
                BossHits.Hurt(c, me, barrage ? 4 : 12, c.Dir * (barrage ? 2f : 6f), 0.6f);
            }
        }
        else
        {
        // An enemy counts as cut when its centre lies within radius + 0.5 of this frame's segment.
        foreach (var e in Combat.Enemies())
        {
            if (hit.Contains(e)) continue;
            var ec = Combat.Center(e);
            if (Combat.DistanceToSegment(ec, pos, tip) > radius + 0.5f) continue;
            hit.Add(e);
            Vfx.SlashLine(ec, cutAxis, 1.7f, 0.09f, Vfx.Red, 0.35f);
            Vfx.Burst(ec, Vfx.Blood, Vfx.DarkRed, barrage ? 6 : 14, 4f, 0.12f, 0.6f, 1f, Vfx.SmokeMat, 0.1f);
            if (!barrage) Sfx.Play(SfxId.HeavySlash, ec, 0.6f);
            Combat.HurtEnemy(e, damage, c.Dir, stun, barrage ? 1f : 3f);
        }
        }

        // Door and object damage runs only on the host. Each capsule is narrower than the enemy
        // test: 0.7 × radius for doors and 0.8 × radius for objects.
        if (Combat.IsHost)
        {
            // Fast slivers do little; the close cut does most.
            Combat.DamageDoorsCapsule(pos, tip, radius * 0.7f, barrage ? 13f : 34f, hitObjects);
            Combat.HitObjectsCapsule(pos, tip, radius * 0.8f, barrage ? Combat.Impact.Slash : Combat.Impact.Heavy, barrage ? 1.5f : 3f, hitObjects);
        }

        // Seamless modes: the slash bites a player without the mode.
        if (!friendlyFireDone && !c.Hostile
            && Combat.CanTakeFriendlyFire(c, out var victim)
            && Combat.DistanceToSegment(Combat.LocalPlayerCenter(out _), pos, tip) < radius + 0.3f)
        {
            // The flag is set before the hurt call, so this player can only be struck once per
            // projectile.
            friendlyFireDone = true;
            Combat.HurtLocalPlayer(victim!, barrage ? 5 : 12);
        }

        // The slash moves only after every hit test, so the next frame's segment starts where this
        // one ended and no gap is left uncovered.
        transform.position = tip;
        traveled += Vector3.Distance(pos, tip);

        // The tip was clamped to the hit point, so the scar and debris appear on the wall surface.
        // Running out of range ends the slash with no mark.
        if (wall)
        {
            Vfx.CutMark(wh.point, wh.normal, cutAxis, 1.3f * width, 8f);
            Vfx.Burst(wh.point, new Color(0.5f, 0.45f, 0.4f, 0.8f), new Color(0.25f, 0.2f, 0.2f, 0.6f),
                8, 2.5f, 0.07f, 0.6f, 1f, Vfx.SmokeMat, 0.1f);
            if (!barrage) Sfx.Play(SfxId.Slash, wh.point, 0.45f);
            dying = true;
        }
        else if (traveled >= range)
        {
            dying = true;
        }
    }
}

// ------------------------------------------------------------------
//  Cleave: a close cut on the best target in front, with an optional
//  Black Flash.
// ------------------------------------------------------------------
internal static class Cleave
{
    /// <summary>
    /// Bit in Cast.Flags that turns a Cleave into a Black Flash.
    /// </summary>
    internal const int BlackFlashFlag = 1;

    /// <summary>
    /// Picks the enemy with the lowest distance + 0.03 × angle. Enemies closer than 1.3 m skip the
    /// angle and line-of-sight checks. Example: one enemy at 3 m and 20° scores 3.6, another at 2 m
    /// and 45° scores 3.35, so the second is chosen. The 0.7 slack added to range lets enemies
    /// whose centre sits just beyond reach still count.
    /// </summary>
    internal static Enemy? FindTarget(Vector3 origin, Vector3 dir, float range, float maxAngle)
    {
        Enemy? best = null;
        var bestScore = float.MaxValue;
        foreach (var e in Combat.Enemies())
        {
            var to = Combat.Center(e) - origin;
            var d = to.magnitude;
            if (d > range + 0.7f) continue;
            var ang = Vector3.Angle(dir, to);
            if (ang > maxAngle && d > 1.3f) continue;
            if (d > 1.3f && !Combat.LineOfSight(origin, Combat.Center(e))) continue;
            var score = d + ang * 0.03f;
            if (score < bestScore)
            {
                bestScore = score;
                best = e;
            }
        }
        return best;
    }

    internal static void Run(Cast c)
    {
        // The flag check comes first so that hostile and friendly casts both get the Black Flash
        // effect.
        var black = (c.Flags & BlackFlashFlag) != 0;
        if (c.Hostile) { RunHostile(c, black); return; }

        var target = FindTarget(c.Origin, c.Dir, 5f, 50f);
        // With no target, the cut is drawn 2.2 m ahead of the caster, and the doors and objects
        // there can still be hit.
        var at = target ? Combat.Center(target) : c.Origin + c.Dir * 2.2f;

        // The cut: three sharp-edged marks hang in the air before anything
        // hurts - the instant tell the other players react to.
        Vfx.SlashBurst(at, black ? 5 : 3, 1.5f, Vfx.Red, 0.35f, 0.05f);
        Sfx.Play(SfxId.HeavySlash, at, 1f);
        if (target)
            Vfx.Burst(at, Vfx.Blood, Vfx.DarkRed, 22, 5f, 0.14f, 0.7f, 1.2f, Vfx.SmokeMat, 0.1f);
        if (black) BlackFlash(c, at);

        // All the effects above play on every client. Health, door and object damage below happen
        // only on the host.
        if (!Combat.IsHost) return;

        if (target)
        {
            // Damage grows with the target's maximum health. Example: max health 200 at Power 1
            // gives 25 + 44 = 69, and a Black Flash raises that to 172.5.
            var damage = (25f + 0.22f * Combat.MaxHealth(target)) * c.Power * (black ? 2.5f : 1f);
            Combat.HurtEnemy(target, damage, c.Dir, black ? 4f : 2.2f, black ? 16f : 5f, black ? 0.25f : 0f);
        }
        Combat.DamageDoorsSphere(at, 1.4f, black ? 100f : 50f, c.Origin);
        Combat.HitObjectsSphere(at, black ? 2.5f : 1.3f, black ? Combat.Impact.Sever : Combat.Impact.Heavy,
            black ? 8f : 4f, 0.3f);
    }

    // A boss does not hunt enemies - its cut goes where it is facing and
    // hurts the local player it lands on.
    static void RunHostile(Cast c, bool black)
    {
        // The cut is centred 1.8 m ahead and takes the nearest player within 3.2 m of that point.
        // Each client hurts only its own avatar, and only when it is the chosen target.
        var target = BossHits.NearestPlayer(c.Origin + c.Dir * 1.8f, 3.2f);
        var at = target ? BossHits.Center(target) : c.Origin + c.Dir * 2.2f;

        Vfx.SlashBurst(at, black ? 5 : 3, 1.5f, Vfx.Red, 0.35f, 0.05f);
        Sfx.Play(SfxId.HeavySlash, at, 1f);
        if (black) BlackFlash(c, at);

        if (target && target == PlayerAvatar.instance && BossHits.LocalTarget(out var me))
        {
            Vfx.Burst(at, Vfx.Blood, Vfx.DarkRed, 16, 5f, 0.14f, 0.7f, 1.2f, Vfx.SmokeMat, 0.1f);
            BossHits.Hurt(c, me, black ? 45 : 24, (c.Dir + Vector3.up * 0.5f) * (black ? 18f : 9f),
                black ? 2f : 1f);
        }

        if (!Combat.IsHost) return;
        Combat.DamageDoorsSphere(at, 1.4f, black ? 100f : 50f, c.Origin);
        // On the host, the boss cut hits objects with a fixed Medium impact, whatever the Black
        // Flash flag.
        Combat.HitObjectsSphere(at, 1.3f, Combat.Impact.Medium, 4f, 0.3f);
    }

    /// <summary>
    /// Light, particles, shake and sound play for everyone. The screen flashes and the banner
    /// appear only on the caster's own client.
    /// </summary>
    static void BlackFlash(Cast c, Vector3 at)
    {
        Vfx.BlackLightning(at, 8, 1.7f, 0.45f);
        Vfx.Burst(at, Color.black, Vfx.Red, 30, 7f, 0.2f, 0.5f, 0f, Vfx.SmokeMat, 0.2f);
        Vfx.LightFlash(at, Vfx.Red, 8f, 8f, 0.35f);
        Vfx.Shake(at, 6f, 0.35f);
        Sfx.Play(SfxId.BlackFlash, at, 1f);
        if (!c.Local) return;
        Hud.Flash(new Color(0f, 0f, 0f, 0.6f), 0.12f);
        Hud.Flash(new Color(0.7f, 0f, 0.05f, 0.35f), 0.35f);
        Hud.Banner("BLACK FLASH", "Cursed energy surges  -  Black Flash chance up", Vfx.Red, 1.6f);
    }
}

// ------------------------------------------------------------------
//  Spiderweb - one radial cutting network in the world, not a
//  particle puff.
// ------------------------------------------------------------------
internal static class Spiderweb
{
    /// <summary>
    /// The net radius grows with Fingers: 10 fingers gives 6.5 + 1 = 7.5 m. The centre drops to the
    /// floor found within 3 m below a point 0.6 m above the origin.
    /// </summary>
    internal static void Run(Cast c)
    {
        var r = 6.5f + 0.1f * c.Fingers;
        var center = c.Origin;
        if (Physics.Raycast(center + Vector3.up * 0.6f, Vector3.down, out var floorHit, 3f,
                Combat.WorldMask, QueryTriggerInteraction.Ignore))
            center = floorHit.point;

        // Ten outward lines with jitter - irregular live strands.
        var aim = Vector3.ProjectOnPlane(c.Dir, Vector3.up);
        // If the cast points straight up or down, the flattened aim is near zero and world forward
        // is used instead.
        if (aim.sqrMagnitude < 0.0001f) aim = Vector3.forward;
        aim.Normalize();
        // The generator is seeded from c.Extra, so the same Extra always produces the same strand
        // angles, lengths and jitter.
        var rng = new System.Random((int)(c.Extra * 1000f));
        const int N = 10;
        var dir = new Vector3[N];
        var len = new float[N];
        for (var i = 0; i < N; i++)
        {
            // The strands sit 36° apart with up to ±8° of jitter. Each length falls between 0.85 r
            // and 1.05 r.
            var yaw = i * (360f / N) + (float)((rng.NextDouble() * 16) - 8);
            dir[i] = Quaternion.AngleAxis(yaw, Vector3.up) * aim;
            len[i] = r * (0.85f + 0.2f * (float)rng.NextDouble());
        }

        var lift = Vector3.up * 0.03f;
        // 1) The cut itself: ten outward lines plus staggered cuts, each
        //    a faint path that brightens through the crimson bite and
        //    burns out as a blackened scar.
        for (var i = 0; i < N; i++)
        {
            // Six points run out along each strand. The sideways jitter grows with the distance
            // from the centre, up to ±0.125 m at the tip.
            var outer = new Vector3[6];
            for (var k = 0; k < 6; k++)
            {
                var f = k / 5f;
                var jit = Vector3.Cross(Vector3.up, dir[i])
                    * ((float)(rng.NextDouble() - 0.5) * 0.25f * f);
                outer[k] = center + lift + dir[i] * (len[i] * f) + jit;
            }

            GroundLine(outer, 0.08f, 0f);
            Vfx.SlashLine(outer[5] + Vector3.up * 0.6f, Vector3.up + dir[i] * 0.3f,
                1.4f, 0.07f, Vfx.Red, 0.4f, 0.15f);
        }

        foreach (var frac in new[] { 0.35f, 0.65f, 0.95f })
        {
            // Each ring alternates strand points with midpoints, 2N points in all, and the last
            // slot repeats the first so the loop closes.
            var ring = new Vector3[N * 2 + 1];
            for (var i = 0; i < N; i++)
            {
                var p0 = center + dir[i] * (len[i] * frac);
                var p1 = center + dir[(i + 1) % N] * (len[(i + 1) % N] * frac);
                var mid = Vector3.Lerp(p0, p1, 0.5f);
                // Pulling the midpoint to 86% of its distance from the centre makes each ring sag
                // inward between strands, like a web.
                mid = center + (mid - center) * 0.86f;
                ring[i * 2] = p0 + lift;
                ring[i * 2 + 1] = mid + lift;
            }

            ring[N * 2] = ring[0];
            // Inner rings start drawing sooner: the delays are about 0.10, 0.14 and 0.17 s for the
            // three fractions.
            GroundLine(ring, 0.05f, 0.06f + frac * 0.12f);
        }

        Sfx.Play(SfxId.Web, center);
        Vfx.Shake(center, 5f, 0.4f);
        Vfx.Burst(center + Vector3.up * 0.2f, new Color(0.45f, 0.4f, 0.35f, 0.8f), new Color(0.2f, 0.15f, 0.15f, 0.7f),
            45, 6f, 0.25f, 1.2f, 0.8f, Vfx.SmokeMat, r * 0.4f);
        Vfx.LightFlash(center + Vector3.up, Vfx.Red, 5f, r * 1.5f);

        // A boss's net cuts the local player standing inside it.
        if (c.Hostile && BossHits.LocalTarget(out var me))
        {
            var v = BossHits.Center(me) - center;
            var flat = Vector3.ProjectOnPlane(v, Vector3.up);
            // Only the horizontal distance is compared with r. Anyone more than 3 m above or below
            // the centre is missed.
            if (flat.magnitude < r && Mathf.Abs(v.y) < 3f)
            {
                Vfx.SlashBurst(BossHits.Center(me), 2, 1.3f, Vfx.Red, 0.35f, 0.04f);
                BossHits.Hurt(c, me, 22, (flat.normalized + Vector3.up * 0.9f) * 12f, 1.4f);
            }
        }

        // 2) Each enemy inside gets cut the moment the net fires - the
        //    whole pack is painted at once.
        if (!c.Hostile)
        foreach (var e in Combat.Enemies())
        {
            var ep = Combat.Center(e);
            var v = ep - center;
            var flat = Vector3.ProjectOnPlane(v, Vector3.up);
            if (flat.magnitude > r || Mathf.Abs(v.y) > 3f) continue;
            Vfx.SlashBurst(ep, 2, 1.3f, Vfx.Red, 0.35f, 0.04f);
            if (Combat.IsHost)
            {
                // Damage falls off linearly to 60% at the rim. Example: r = 7.5 and an enemy 3.75
                // m out gives a multiplier of 0.8, so 40 × Power.
                var mult = 1f - 0.4f * flat.magnitude / r;
                var dirOut = (flat.normalized + Vector3.up * 0.8f).normalized;
                Combat.HurtEnemy(e, 50f * c.Power * mult, dirOut, 2f, 6f);
            }
        }

        if (Combat.IsHost)
        {
            // The door sphere is raised 1 m above the floor and uses 0.8 r, so doors near the rim
            // can escape the cut.
            Combat.DamageDoorsSphere(center + Vector3.up, r * 0.8f, 45f, center);
            Combat.HitObjectsSphere(center, r, Combat.Impact.Medium, 5f, 0.8f);
        }

        // Seamless modes: the net cuts the player standing inside it.
        if (!c.Hostile && Combat.CanTakeFriendlyFire(c, out var victim)
            && Vector3.Distance(victim!.transform.position, center) < r)
            Combat.HurtLocalPlayer(victim!, 15);
    }

    // A fine ground line that draws progressively, then burns out.
    static void GroundLine(Vector3[] pts, float width, float delay)
    {
        // The line lies flat with its face turned up. The Animate callback reveals more points as
        // k grows, at least two and all of them once k reaches 0.125. The colour goes from pale to
        // red by k = 0.25, darkens to a scar between k = 0.4 and 0.9, and fades out after k = 0.7.
        var lr = Vfx.Line("Spiderweb Cut", pts.Length, width, Color.white);
        lr.alignment = LineAlignment.TransformZ;
        lr.transform.rotation = Quaternion.LookRotation(Vector3.up);
        lr.enabled = false;
        Vfx.Animate(lr.gameObject, 1.8f, k =>
        {
            lr.enabled = true;
            var n = Mathf.Clamp(Mathf.CeilToInt(pts.Length * Mathf.Clamp01(k * 8f)), 2, pts.Length);
            lr.positionCount = n;
            for (var i = 0; i < n; i++)
                lr.SetPosition(i, pts[i]);
            var col = Color.Lerp(new Color(1f, 0.7f, 0.65f), Vfx.Red, Mathf.Clamp01(k * 4f));
            col = Color.Lerp(col, new Color(0.15f, 0f, 0f), Mathf.Clamp01((k - 0.4f) * 2f));
            col.a = k < 0.7f ? 1f : (1f - k) / 0.3f;
            lr.startColor = lr.endColor = col;
        }, delay);
    }
}

// ------------------------------------------------------------------
//  Reverse Cursed Technique: seamless player heal pulse.
// ------------------------------------------------------------------
internal static class ReverseCursedTechnique
{
    internal static void Pulse(Cast c)
    {
        Vfx.Burst(c.Origin, new Color(0.85f, 1f, 0.9f, 0.7f), new Color(0.6f, 0.9f, 1f, 0.5f),
            10, 0.6f, 0.08f, 1f, -0.25f, Vfx.GlowMat, 0.45f);
        // The sparkle plays on every pulse, but the sound plays only when Extra is above 0.5. It
        // is quieter on clients other than the caster's.
        if (c.Extra > 0.5f)
            Sfx.Play(SfxId.Heal, c.Origin, c.Local ? 0.7f : 0.5f);
    }
}
