/*
 * Runs one area effect from a Cast. Init grounds the center, buries a shrine behind it, adds a
 * ground disk, a boundary ring and a red light, and registers the instance in Active. Update then
 * drives a timeline of Rise seconds emerging, duration seconds active and Sink seconds retreating.
 * While active it spawns slash effects and calls Tick every TickRate seconds to hurt the local
 * player or the enemies inside. OnDestroy unregisters the instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SukunaMod;

internal sealed class ShrineDomain : MonoBehaviour
{
    internal static readonly List<ShrineDomain> Active = new();
    private const float Rise = 1.1f, Sink = 1.2f, TickRate = 0.3f;

    private Cast c;
    private float radius, t, tick, shrineHeight, duration;
    private int ticks;
    private Transform shrine;
    private Vector3 center;
    private Vector3 shrineBase;
    private Material diskMat;
    private LineRenderer ring;
    private Light redLight;

    internal static void Run(Cast c)
    {
        new GameObject("Malevolent Shrine").AddComponent<ShrineDomain>().Init(c);
    }

    internal static bool LocalInside()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (!local) return false;
        foreach (ShrineDomain d in Active)
            if (d && d.Contains(local.transform.position) && d.t < Rise + d.duration) return true;
        return false;
    }

    /// <summary>
    /// A vertical cylinder: horizontal distance at most radius, and height difference under 6
    /// units.
    /// </summary>
    private bool Contains(Vector3 p) =>
        Vector3.ProjectOnPlane(p - center, Vector3.up).magnitude <= radius
        && Mathf.Abs(p.y - center.y) < 6f;

    private void Init(Cast cast)
    {
        c = cast;
        Active.Add(this);
        radius = SukunaStats.ShrineRadius(c.Fingers);
        // Hostile casts stay active 7 seconds and others 10, not counting rise and sink.
        duration = c.Hostile ? 7f : 10f;

        center = Ground(c.Origin);
        transform.position = center;

        Vector3 forward = Vector3.ProjectOnPlane(c.Dir, Vector3.up);
        // Falls back to world forward when the cast direction is nearly vertical, because its flat
        // projection is then too short to normalize into a facing.
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        forward.Normalize();

        shrineBase = Ground(center - forward * 3.4f);
        float roof = 12f;
        if (Physics.Raycast(shrineBase + Vector3.up * 0.3f, Vector3.up,
                out RaycastHit ceiling, 12f, Combat.WorldMask, QueryTriggerInteraction.Ignore))
            roof = ceiling.distance + 0.3f;
        // Fits the shrine under any ceiling. With a ceiling 4 units up, roof is 4.3 and the scale
        // is (4.3 - 0.2) / 7.4 ≈ 0.55. With none within 12 units, 11.8 / 7.4 ≈ 1.59 clamps to
        // 1.25.
        float shrineScale = Mathf.Clamp((roof - 0.2f) / ShrineModel.Height, 0.35f, 1.25f);
        shrineHeight = ShrineModel.Height * shrineScale;

        shrine = ShrineModel.Build(transform).transform;
        shrine.rotation = Quaternion.LookRotation(forward);
        shrine.localScale = Vector3.one * shrineScale;
        // Starts buried by its own height; Update raises it toward shrineBase.
        shrine.position = shrineBase - Vector3.up * shrineHeight;

        diskMat = new Material(Vfx.LineMat) { name = "Shrine Disk" };
        Vfx.MeshObject("Shrine Ground", Vfx.Disk, diskMat,
                center + Vector3.up * 0.04f, Quaternion.identity, new Vector3(radius, 1f, radius))
            .transform.SetParent(transform, true);

        const int segments = 72;
        ring = Vfx.Line("Shrine Boundary", segments + 1, 0.12f, Vfx.Red);
        ring.transform.SetParent(transform, false);
        ring.loop = true;
        ring.alignment = LineAlignment.TransformZ;
        ring.transform.rotation = Quaternion.LookRotation(Vector3.up);
        // Looping through segments inclusive writes 73 points, the last repeating the first at
        // angle 2π.
        for (int i = 0; i <= segments; i++)
        {
            float a = i / (float)segments * Mathf.PI * 2f;
            ring.SetPosition(i, center + new Vector3(Mathf.Cos(a) * radius, 0.06f, Mathf.Sin(a) * radius));
        }

        GameObject lightObj = new("Shrine Light");
        lightObj.transform.SetParent(transform, false);
        lightObj.transform.position = center + Vector3.up * 2.5f;
        redLight = lightObj.AddComponent<Light>();
        redLight.type = LightType.Point;
        redLight.color = new Color(1f, 0.05f, 0.05f);
        redLight.range = radius * 1.6f;
        redLight.intensity = 0f;
        redLight.shadows = LightShadows.None;

        Sfx.Play(SfxId.Domain, center, 1f);
        Vfx.Shake(center, 6f, 1.2f);

        PlayerAvatar local = PlayerAvatar.instance;
        // Shows to the caster, or to a local player within 2.5 radii of the center.
        if (local && (c.Local || Vector3.Distance(local.transform.position, center) < radius * 2.5f))
            Hud.Banner("DOMAIN EXPANSION", "Malevolent Shrine", Vfx.Red, 3.2f);

        if (Combat.IsHost)
            Combat.DamageDoorsSphere(center + Vector3.up, radius, 100f, center);
    }

    /// <summary>
    /// Casts 6 units down from 1 unit above p; with no hit, p is kept.
    /// </summary>
    private static Vector3 Ground(Vector3 p) =>
        Physics.Raycast(p + Vector3.up, Vector3.down, out RaycastHit h, 6f, Combat.WorldMask, QueryTriggerInteraction.Ignore)
            ? h.point : p;

    private void Update()
    {
        float dt = Time.deltaTime;
        t += dt;

        float progress = Mathf.Clamp01(t / Rise);
        float closing = Mathf.Clamp01((t - Rise - duration) / Sink);
        // Ease-out cubic rise times a quadratic close. At t = 0.55, progress is 0.5 and strength
        // is 1 - 0.5³ = 0.875. During the sink, closing 0.5 keeps 0.75 of that.
        float strength = (1f - Mathf.Pow(1f - progress, 3f)) * (1f - closing * closing);

        if (shrine) shrine.position = shrineBase - Vector3.up * (shrineHeight * (1f - strength));

        if (progress < 1f && Random.value < dt * 20f)
            Vfx.Burst(shrineBase + Random.insideUnitSphere * 2f,
                new Color(0.3f, 0.25f, 0.2f, 0.8f), new Color(0.1f, 0.08f, 0.08f, 0.6f),
                6, 3f, 0.3f, 1f, 0.6f, Vfx.SmokeMat, 1f);

        float fade = Mathf.Clamp01(t / 0.6f) * (1f - closing);
        if (diskMat) diskMat.color = new Color(1f, 1f, 1f, fade);
        if (ring)
        {
            Color rc = Vfx.Red;
            rc.a = fade * (0.7f + 0.3f * Mathf.Sin(t * 6f));
            ring.startColor = ring.endColor = rc;
        }
        if (redLight) redLight.intensity = 2.8f * fade;

        if (t >= 0.77f && t < Rise + duration)
        {
            // Averages 22 slashes per second at any frame rate: dt 0.1 gives 2.2, so 2 slashes
            // plus a third with 20% chance.
            int slashes = Mathf.FloorToInt(dt * 22f) + (Random.value < (dt * 22f % 1f) ? 1 : 0);
            for (int i = 0; i < slashes; i++)
            {
                Vector2 p = Random.insideUnitCircle * radius;
                Vfx.SlashLine(center + new Vector3(p.x, Random.Range(0.3f, 2.6f), p.y),
                    Random.onUnitSphere, Random.Range(0.8f, 2.2f), 0.05f, Vfx.Red, 0.25f);
            }

            tick -= dt;
            // tick starts at 0, so the first Tick fires on the first active frame and then every
            // 0.3 seconds.
            if (tick <= 0f)
            {
                tick = TickRate;
                Tick();
            }
        }

        // Total lifetime is Rise + duration + Sink, 9.3 seconds hostile and 12.3 otherwise.
        if (t >= Rise + duration + Sink) Destroy(gameObject);
    }

    private void Tick()
    {
        ticks++;
        bool sliced = false;

        if (c.Hostile && BossHits.LocalTarget(out PlayerAvatar local) && Contains(local.transform.position))
        {
            Vfx.SlashBurst(BossHits.Center(local), 2, 1.2f, Vfx.Red, TickRate);
            BossHits.Hurt(c, local, 3);
        }

        if (!c.Hostile)
        {
            foreach (Enemy e in Combat.Enemies())
            {
                Vector3 ec = Combat.Center(e);
                if (!Contains(ec)) continue;

                Vfx.SlashBurst(ec, 3, 1.4f, Vfx.Red, TickRate);
                Vfx.Burst(ec, Vfx.Blood, Vfx.DarkRed, 6, 3f, 0.1f, 0.5f, 1f, Vfx.SmokeMat, 0.1f);
                if (!sliced)
                {
                    Sfx.Play(SfxId.Slash, ec, 0.5f);
                    sliced = true;
                }
                Combat.HurtEnemy(e, 11f * c.Power, Random.onUnitSphere, 0.5f, 1.2f, 0f);
            }
        }

        // When no enemy was sliced, a quieter ambient slash plays every second tick; the host hits
        // objects every third tick.
        if (!sliced && ticks % 2 == 0)
            Sfx.Play(SfxId.Slash, center + Random.insideUnitSphere * radius * 0.5f, 0.35f);

        if (Combat.IsHost && ticks % 3 == 0)
            Combat.HitObjectsSphere(center, radius, Combat.Impact.Light, 1.2f, 0.3f);

        if (Combat.CanTakeFriendlyFire(c, out PlayerAvatar victim) && Contains(victim.transform.position))
            Combat.HurtLocalPlayer(victim, 3);
    }

    private void OnDestroy()
    {
        Active.Remove(this);
        // diskMat is the copy made in Init, so it is destroyed along with its owner.
        if (diskMat) Destroy(diskMat);
    }
}
