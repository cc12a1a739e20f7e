using System;
using BepInEx.Configuration;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace SukunaMod;

/// <summary>Tuning values and colours for Megumi's techniques.</summary>
internal static class MegumiStats
{
    /// <summary>
    /// Read from the config on every access, so a changed multiplier applies to the next use.
    /// </summary>
    internal static float Power => 1.6f * SukunaConfig.DamageMultiplier.Value;
    internal const float MaxEnergy = 260f;
    internal const float Regen = 12f;

    internal static readonly Color Shadow = new Color(0.05f, 0.04f, 0.10f, 0.95f);
    internal static readonly Color Glow = new Color(0.55f, 0.50f, 1.0f);
    internal static readonly Color Lightning = new Color(0.75f, 0.88f, 1.0f);
    internal static readonly Color Water = new Color(0.6f, 0.8f, 1.0f, 0.8f);
    internal static readonly Color Gold = new Color(0.85f, 0.68f, 0.30f);
}

/// <summary>Cosmetic effects shared by Megumi's techniques.</summary>
internal static class ShadowFx
{
    /// <summary>Ground level under a point, or the point itself when nothing lies below.</summary>
    internal static Vector3 Ground(Vector3 p, float down = 6f)
        => Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out RaycastHit h, down,
            Combat.WorldMask, QueryTriggerInteraction.Ignore)
            ? h.point : p;

    /// <summary>The ground shadow under her, grown outward from nothing — shadow rising from the earth.</summary>
    internal static void Pool(Vector3 at, float radius, float life = 1.2f)
    {
        // Lifted 0.02 above the ground so the disk does not flicker against the floor.
        Vector3 p = Ground(at) + Vector3.up * 0.02f;
        var mat = new Material(Vfx.Unlit(MegumiStats.Shadow));
        // Starts almost invisible, and the animation grows it to full size.
        var disk = Vfx.Prim(PrimitiveType.Sphere, null, p, new Vector3(0.01f, 0.01f, 0.01f),
            Quaternion.identity, mat);
        disk.name = "Shadow Pool";
        Vfx.Animate(disk, life, k =>
        {
            // Grows to full in the first sixth of its life and shrinks over the last quarter. At k
            // = 0.5 the factor is 1.
            float a = Mathf.Clamp01(k * 6f) * Mathf.Clamp01((1f - k) * 4f);
            disk.transform.localScale = new Vector3(radius * 2f * a, 0.02f, radius * 2f * a);
            // The material was created for this pool only, so it is destroyed when the animation
            // ends.
            if (k >= 1f) UnityEngine.Object.Destroy(mat);
        });
        Vfx.Burst(p + Vector3.up * 0.1f, MegumiStats.Shadow, Color.black, 14, 1.2f, 0.25f, 0.9f,
            -0.15f, Vfx.SmokeMat, radius * 0.6f);
    }

    /// <summary>Dark demon cloud — shadow has form and weight.</summary>
    internal static void Smoke(Vector3 at, float size, int count = 30)
        => Vfx.Burst(at, MegumiStats.Shadow, new Color(0.15f, 0.12f, 0.30f, 0.8f),
            count, 2.5f, size, 1.1f, -0.2f, Vfx.SmokeMat, size);

    /// <summary>Nue-style lightning: a jagged bolt re-rolled every frame, stroked twice
    /// (white core + blue bloom), fading out over its life.</summary>
    internal static void Bolt(Vector3 a, Vector3 b, float width, float life)
    {
        var core = Vfx.Line("Nue Bolt", 10, width, Color.white);
        var glow = Vfx.Line("Nue Bolt Glow", 10, width * 3.5f,
            new Color(MegumiStats.Lightning.r, MegumiStats.Lightning.g, MegumiStats.Lightning.b, 0.35f));
        Vfx.Animate(core.gameObject, life, k =>
        {
            Vector3 span = b - a;
            for (int i = 0; i < 10; i++)
            {
                float u = i / 9f;
                Vector3 p = a + span * u;
                // The end points stay fixed so the bolt always joins a and b. Inner points jitter
                // by up to 8% of its length.
                Vector3 jag = (i == 0 || i == 9) ? Vector3.zero
                    : UnityEngine.Random.insideUnitSphere * span.magnitude * 0.08f;
                Vector3 pos = p + jag;
                core.SetPosition(i, pos);
                if (glow) glow.SetPosition(i, pos);
            }
            // Hidden on about 30% of frames so the bolt flickers.
            bool vis = UnityEngine.Random.value > 0.3f;
            float fade = 1f - k;
            core.enabled = vis;
            core.startColor = core.endColor = new Color(1f, 1f, 1f, fade);
            if (glow)
            {
                glow.enabled = vis;
                glow.startColor = glow.endColor = new Color(
                    MegumiStats.Lightning.r, MegumiStats.Lightning.g, MegumiStats.Lightning.b, 0.35f * fade);
                // Only the core's object is handed to Animate, so the glow line is removed here at
                // the end.
                if (k >= 1f) UnityEngine.Object.Destroy(glow.gameObject);
            }
        });
    }

    /// <summary>A burst of Nue bolts fanning out with a blue flash at the source.</summary>
    internal static void Sparks(Vector3 at, float radius, int bolts)
    {
        for (int i = 0; i < bolts; i++)
            Bolt(at, at + UnityEngine.Random.onUnitSphere * radius * UnityEngine.Random.Range(0.5f, 1f),
                0.035f, 0.35f);
        Vfx.Burst(at, Color.white, MegumiStats.Lightning, 25, 8f, 0.12f, 0.35f, 0f, Vfx.GlowMat, 0.3f);
        Vfx.LightFlash(at, MegumiStats.Lightning, 6f, radius * 3f, 0.35f);
    }
}

/// <summary>Moves toward a point along the NavMesh's path, repathing when the timer runs out
/// or the goal moves, and keeps the mover on the floor beneath each step.</summary>
internal sealed class NavFollower
{
    private readonly NavMeshPath path = new NavMeshPath();
    private int corner;
    private float repath;
    private Vector3 lastGoal;

    /// <summary>One step toward <paramref name="goal"/>. Returns the next position, or the
    /// current one when the last corner is reached and the goal is within
    /// <paramref name="stopAt"/>.</summary>
    internal Vector3 Step(Vector3 pos, Vector3 goal, float speed, float dt, float stopAt = 0f)
    {
        repath -= dt;
        // Repaths every 0.35 s, or at once when the goal has moved more than 2 m (squared distance
        // 4).
        if (repath <= 0f || (goal - lastGoal).sqrMagnitude > 4f)
        {
            repath = 0.35f;
            lastGoal = goal;
            // Corner 0 is the start point, so following begins at the next one.
            corner = 1;
            if (!NavMesh.SamplePosition(pos, out NavMeshHit ph, 2.5f, NavMesh.AllAreas)
                || !NavMesh.SamplePosition(goal, out NavMeshHit th, 3f, NavMesh.AllAreas)
                || !NavMesh.CalculatePath(ph.position, th.position, NavMesh.AllAreas, path)
                || path.corners.Length <= 1)
                path.ClearCorners();
        }
        Vector3[] c = path.corners;
        Vector3 aim = goal;
        if (c.Length > corner)
        {
            aim = c[corner];
            // Advance past waypoints already at hand, or the mesh's corner spacing will
            // steer the NPC into wobbling circles right next to the player.
            if ((Vector3.ProjectOnPlane(aim - pos, Vector3.up)).magnitude < 0.3f && corner < c.Length - 1)
                aim = c[++corner];
            // On the last leg it aims at the live goal rather than the sampled NavMesh point.
            if (corner == c.Length - 1) aim = goal;
        }
        Vector3 flat = Vector3.ProjectOnPlane(goal - pos, Vector3.up);
        // Stops only on the last leg and within stopAt horizontally. With stopAt at 0 it never
        // stops.
        if (corner >= c.Length - 1 && flat.magnitude < stopAt) return pos;
        // Moves horizontally at the current height, and the raycast below settles the height.
        Vector3 next = Vector3.MoveTowards(pos, new Vector3(aim.x, pos.y, aim.z), speed * dt);
        // Glue her to the level beneath that step. A bare MoveTowards ignores the floor.
        if (Physics.Raycast(next + Vector3.up * 0.9f, Vector3.down, out RaycastHit g, 2.5f,
                Combat.WorldMask, QueryTriggerInteraction.Ignore))
            next.y = Mathf.Lerp(next.y, g.point.y, Mathf.Clamp01(dt * 15f));
        return next;
    }
}
