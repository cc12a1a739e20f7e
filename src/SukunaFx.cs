using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SukunaMod;

// Dismantle / Cleave visuals: needles with a glowing edge, glowing scars on surfaces that
// linger, and wound glows with sparks on the enemy you cut.
public static class SukunaFx
{
    const int MaxScars = 80;
    // Points along each needle line.
    internal const int SegmentPoints = 9;

    static readonly Dictionary<Color, Material> sharedMaterials = new Dictionary<Color, Material>();
    static Shader shader;
    static bool shaderMissing;
    internal static int LiveScars;

    static readonly Color DismantleCore = new Color(0.02f, 0.02f, 0.02f);  // Deep black core
    static readonly Color DismantleEdge = new Color(1.6f, 1.6f, 1.6f); // Glowing White HDR edge
    static readonly Color CleaveCore = new Color(2.2f, 0.05f, 0.03f); // Slash
    static readonly Color CleaveEdge = new Color(1.6f, 0.55f, 0.5f);
    static readonly Color Spark = new Color(4f, 1.6f, 0.4f); // Glowing orange HDR spark

    public static void Slash(SlashKind kind, Vector3 origin, Vector3 direction, Vector3 up,
        float reach, int seed, bool hitSurface, Vector3 surfacePoint, Vector3 surfaceNormal)
    {
        // Network side: no material at all (dedicated/headless builds).
        if (SharedMaterial(Color.black) == null)
        {
            return;
        }
        var rng = new System.Random(seed);
        direction = direction.normalized;
        // Slash length from config is clamped to 0.25 to 5 and scales every needle length below.
        var length = Mathf.Clamp(Plugin.Instance.SlashLength.Value, 0.25f, 5f);

        if (kind == SlashKind.Dismantle)
        {
            // Main cut flies out along the swing, then a cluster of needles near the end of the reach.
            Needle.Create(origin, direction, direction, 4.0f * length, 0.035f,
                DismantleCore, DismantleEdge, 0.25f, 0.02f, direction * 180f, Mathf.Max(0f, reach - 2f));
            Cluster(origin + direction * Mathf.Max(1f, reach - 0.3f), direction, up, rng, 5, 1.8f * length, 4f * length, 0.06f, DismantleCore, DismantleEdge);
        }
        else
        {
            // One to four needle clusters spread along the reach, growing with distance.
            var count = Mathf.Clamp(Mathf.RoundToInt(reach / 3f), 1, 4);
            var near = Mathf.Min(reach, 2.2f);
            // far never falls below near, so short reaches keep the clusters ordered.
            var far = Mathf.Max(near, reach - 1.2f);
            for (int i = 0; i < count; i++)
            {
                // A single cluster sits at the near depth; avoids dividing by zero.
                var t = count == 1 ? 0f : (float)i / (count - 1);
                var depth = Mathf.Lerp(near, far, t);
                Cluster(origin + direction * depth, direction, up, rng, 5, Mathf.Lerp(2.2f, 3.5f, t) * length, Mathf.Lerp(5f, 8f, t) * length, 0.09f, CleaveCore, CleaveEdge);
            }
        }

        if (hitSurface)
        {
            // Cleave leaves six scars up to 1.6 long, dismantle three up to 1.1.
            Scars(surfacePoint, surfaceNormal, rng, kind == SlashKind.Cleave ? 6 : 3, kind == SlashKind.Cleave ? 1.6f : 1.1f);
        }
    }

    // Body cut: glows at the wound plus sparks thrown back from it.
    public static void EnemyCut(Transform enemy, SlashKind kind, Vector3 point, Vector3 direction, int seed)
    {
        // No material, no beam (dedicated servers).
        if (SharedMaterial(Color.black) == null)
        {
            return;
        }
        var rng = new System.Random(seed);
        direction = direction.normalized;
        var across = Vector3.Cross(direction, Vector3.up);
        // A slash almost straight up or down has no usable cross with up, so a fixed axis is used.
        if (across.sqrMagnitude < 0.01f)
        {
            across = Vector3.right;
        }
        var count = kind == SlashKind.Cleave ? 3 : 2;
        for (int i = 0; i < count; i++)
        {
            var tilt = Quaternion.AngleAxis(Range(rng, 0f, 180f), direction) * across.normalized;
            var offset = RandomInPlane(rng, direction, 0.25f);
            Glow.Create(enemy, point + offset - direction * 0.15f, tilt, Range(rng, 0.6f, 1.1f), 0.05f,
                new Color(4f, 0.25f, 0.1f), new Color(0.3f, 0.01f, 0f), 2.5f, false);
        }
        for (int i = 0; i < 10; i++)
        {
            // Sparks lean back against the cut at 5 to 11 units per second; travel is effectively
            // unlimited and their short life ends them.
            var dir = (-direction * 0.6f + Random3(rng)).normalized * Range(rng, 5f, 11f);
            Needle.Create(point, dir.normalized, -dir.normalized, 0.25f, 0.02f, Spark, Spark, 0.35f, 0f, dir, 100f, gravity: true);
        }
    }

    // Several needles around a common centre, each slightly turned about the shared axis.
    static void Cluster(Vector3 center, Vector3 direction, Vector3 up, System.Random rng, int count, float minLength, float maxLength, float width, Color core, Color edge)
    {
        for (int i = 0; i < count; i++)
        {
            var axis = Quaternion.AngleAxis(Range(rng, 0f, 180f), direction) * up;
            Needle.Create(center + RandomInPlane(rng, direction, 0.7f) + direction * Range(rng, -0.4f, 0.4f), axis, direction, Range(rng, minLength, maxLength), width * Range(rng, 0.6f, 1.2f), core, edge, Range(rng, 0.45f, 0.65f), 0.05f, Vector3.zero, 0f);
        }
    }

    // Glowing scars scattered around the impact point, lying in the surface's tangent plane
    // just above it.
    internal static void Scars(Vector3 point, Vector3 normal, System.Random rng, int count, float maxLength)
    {
        normal = normal.normalized;
        // Near-horizontal surfaces use forward as the reference, since crossing with up would
        // collapse.
        var tangentRef = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
        var across = Vector3.Cross(normal, tangentRef).normalized;
        for (int i = 0; i < count; i++)
        {
            // Overlapping slash swings would otherwise stack hundreds of these decals.
            if (LiveScars >= MaxScars)
            {
                return;
            }
            var tilt = Quaternion.AngleAxis(Range(rng, 0f, 180f), normal) * across;
            // Lifted 0.03 along the normal so the scar sits just above the surface.
            var offset = RandomInPlane(rng, normal, 0.5f) + normal * 0.03f;
            Glow.Create(null, point + offset, tilt, Range(rng, 0.5f, maxLength), Range(rng, 0.06f, 0.12f),
                new Color(6f, 1.8f, 0.3f), new Color(0.25f, 0.02f, 0f), Plugin.Instance.ScarSeconds.Value, true);
        }
    }

    // Needles and scars don't vary per instance, so one material per color serves every
    // instance instead of building a new material for each needle.
    internal static Material SharedMaterial(Color color)
    {
        // A destroyed cached material compares equal to null and is rebuilt.
        if (sharedMaterials.TryGetValue(color, out Material cached) && cached != null)
        {
            return cached;
        }
        var created = NewMaterial(color);
        if (created != null)
        {
            // Failures are not cached; shaderMissing stops further attempts instead.
            sharedMaterials[color] = created;
        }
        return created;
    }

    // null when the game has no unlit shader to build from (dedicated-server runtimes).
    internal static Material NewMaterial(Color color)
    {
        if (shaderMissing)
        {
            return null;
        }
        if (shader == null)
        {
            shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null)
            {
                // Remembered so the lookup and warning happen only once.
                shaderMissing = true;
                Plugin.Log.LogWarning("No unlit shader found; slash visuals are off.");
                return null;
            }
        }
        var material = new Material(shader);
        SetColor(material, color);
        return material;
    }

    // HDRP unlit tints through _UnlitColor, built-in unlit through _Color.
    internal static void SetColor(Material material, Color color)
    {
        material.SetColor("_UnlitColor", color);
        material.SetColor("_Color", color);
    }

    // Spreads the line's points evenly from a to b.
    internal static void SetSegment(LineRenderer line, Vector3 a, Vector3 b)
    {
        var points = line.positionCount;
        for (int i = 0; i < points; i++)
        {
            // With a single point it sits at a; avoids dividing by zero.
            line.SetPosition(i, Vector3.Lerp(a, b, points > 1 ? (float)i / (points - 1) : 0f));
        }
    }

    // A tapered line: the width curve narrows both ends to points.
    internal static LineRenderer AddLine(GameObject go, Material material, float width)
    {
        var line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        // Local space so the line moves with its transform as the needle travels.
        line.useWorldSpace = false;
        line.positionCount = SegmentPoints;
        line.widthCurve = new AnimationCurve(
            new Keyframe(0f, 0f),
            new Keyframe(0.5f, 1f),
            new Keyframe(1f, 0f));
        line.widthMultiplier = width;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    internal static float Range(System.Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);

    internal static Vector3 Random3(System.Random rng) => new Vector3(Range(rng, -1f, 1f), Range(rng, -1f, 1f), Range(rng, -1f, 1f));

    internal static Vector3 RandomInPlane(System.Random rng, Vector3 normal, float radius)
    {
        var v = Vector3.ProjectOnPlane(Random3(rng), normal);
        // Vectors longer than one are shortened to unit length, so the result is never farther
        // than radius from the centre.
        return (v.sqrMagnitude > 1f ? v.normalized : v) * radius;
    }
}
