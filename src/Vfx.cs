using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace SukunaMod;

// Shared shaders, materials, meshes and the tiny animator every juice effect uses.
internal static class Vfx
{
    internal static readonly Color Red = new Color(1f, 0.08f, 0.1f);
    internal static readonly Color DarkRed = new Color(0.4f, 0f, 0.03f);
    internal static readonly Color Blood = new Color(0.55f, 0.01f, 0.03f);
    internal static readonly Color FireOrange = new Color(1f, 0.45f, 0.08f);
    internal static readonly Color FireYellow = new Color(1f, 0.85f, 0.4f);

    private static Shader spriteShader;
    private static Shader additiveShader;
    private static Material lineMat;
    private static Material glowMat;
    private static Material fireMat;
    private static Texture2D softDot;
    private static Mesh crescent;
    private static Mesh disk;
    private static GameObject explosionPrefab;
    private static readonly Dictionary<Color, Material> litCache = new Dictionary<Color, Material>();
    private static readonly AnimationCurve Taper = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));

    // Sprites/Default: two-sided, unlit, no cull, no depth writes - the canonical "draws everywhere" sprite shader.
    private static Shader SpriteShader => spriteShader
        ? spriteShader
        : spriteShader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
    /// <summary>
    /// Shader.Find returns null for a shader not in the build, so each ?? moves on to the next
    /// candidate, ending at the sprite shader.
    /// </summary>
    private static Shader AdditiveShader => additiveShader
        ? additiveShader
        : additiveShader = Shader.Find("Legacy Shaders/Particles/Additive")
                           ?? Shader.Find("Particles/Additive")
                           ?? Shader.Find("Mobile/Particles/Additive")
                           ?? SpriteShader;

    internal static Material LineMat => lineMat
        ? lineMat
        : lineMat = Keep(new Material(SpriteShader) { name = "Sukuna Line" });

    // A soft white dot: the only texture the mod makes itself (64x64 RGBA).
    internal static Texture2D SoftDot
    {
        get
        {
            if (softDot) return softDot;
            const int s = 64;
            softDot = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "Sukuna Soft Dot", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[s * s];
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Maps pixel centres onto -1..1: x = 0 gives -0.984 and x = 63 gives 0.984, so
                    // the dot is symmetric with no pixel exactly on the edge.
                    float dx = (x + 0.5f) / s * 2 - 1, dy = (y + 0.5f) / s * 2 - 1;
                    // Distances beyond 1 (the corners) clamp to zero, leaving a round dot inside a
                    // square texture.
                    float r = Mathf.Clamp01(1 - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring softens the falloff: halfway out (r = 0.5) alpha is 63, not 127.
                    px[y * s + x] = new Color32(255, 255, 255, (byte)(r * r * 255));
                }
            softDot.SetPixels32(px);
            softDot.Apply();
            return Keep(softDot);
        }
    }

    internal static Material GlowMat
    {
        get
        {
            if (glowMat) return glowMat;
            glowMat = Keep(new Material(AdditiveShader) { name = "Sukuna Glow", mainTexture = SoftDot });
            // The legacy additive particle shaders double the tint, so mid-grey at half alpha
            // leaves particle colours unscaled.
            if (glowMat.HasProperty("_TintColor")) glowMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return glowMat;
        }
    }

    private static Material smokeMat;
    internal static Material SmokeMat => smokeMat
        ? smokeMat
        : smokeMat = Keep(new Material(SpriteShader) { name = "Sukuna Smoke", mainTexture = SoftDot });

    // The game's own bomb explosion prefab.
    private static GameObject ExplosionPrefab => explosionPrefab
        ? explosionPrefab
        : explosionPrefab = Resources.Load<GameObject>("Effects/Part Prefab Explosion");

    // The explosion prefab's flame material; GlowMat is the fallback when the prefab can't be resolved.
    internal static Material FireMat
    {
        get
        {
            if (fireMat) return fireMat;
            var pre = ExplosionPrefab;
            var pe = pre ? pre.GetComponent<ParticlePrefabExplosion>() : null;
            var psr = pe && pe.particleFire ? pe.particleFire.GetComponent<ParticleSystemRenderer>() : null;
            // When the prefab, its explosion component, fire system or renderer material is
            // missing, GlowMat is cached as the fire material instead.
            fireMat = psr && psr.sharedMaterial ? psr.sharedMaterial : GlowMat;
            return fireMat;
        }
    }

    // Full dump of a material's shader and properties, for the log.
    internal static string Describe(Material m)
    {
        var sb = new StringBuilder();
        Shader sh = m.shader;
        sb.Append("shader '").Append(sh ? sh.name : "null").Append("', keywords [").Append(string.Join(",", m.shaderKeywords)).Append(']');
        // Without a shader there are no properties to list, so only the name placeholder and
        // keywords are returned.
        if (!sh) return sb.ToString();
        for (int i = 0; i < sh.GetPropertyCount(); i++)
        {
            string pn = sh.GetPropertyName(i);
            sb.Append("\n    ").Append(pn).Append(" (").Append(sh.GetPropertyType(i)).Append(") = ");
            switch (sh.GetPropertyType(i))
            {
                case ShaderPropertyType.Texture:
                    Texture t = m.GetTexture(pn);
                    sb.Append(t ? t.name : "none");
                    break;
                case ShaderPropertyType.Color:
                    sb.Append(m.GetColor(pn));
                    break;
                case ShaderPropertyType.Vector:
                    sb.Append(m.GetVector(pn));
                    break;
                default:
                    sb.Append(m.GetFloat(pn));
                    break;
            }
        }
        return sb.ToString();
    }

    // A copy of `source` with `albedo` on its first albedo-like texture slot (or mainTexture if none), every other
    // texture slot cleared, and its colour set to `tint` with no emission, no metal and low gloss.
    internal static Material Retexture(Material source, Texture albedo, Color tint)
    {
        var m = new Material(source);
        string primary = null;
        foreach (string pn in m.GetTexturePropertyNames())
        {
            string l = pn.ToLowerInvariant();
            // "_maintex" must match exactly, while the other names match as substrings in any
            // case.
            bool isPrimary = l == "_maintex" || l.Contains("albedo") || l.Contains("basemap") || l.Contains("basecolor") || l.Contains("diffuse");
            // Only the first albedo-like slot in the shader's property order is kept; later
            // albedo-like slots are cleared along with every other texture.
            if (primary == null && isPrimary) primary = pn;
            else m.SetTexture(pn, null);
        }
        if (primary != null) m.SetTexture(primary, albedo);
        else m.mainTexture = albedo;
        foreach (string cn in new[] { "_Color", "_BaseColor" })
            if (m.HasProperty(cn)) m.SetColor(cn, tint);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.25f);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
        return m;
    }

    // A flat-colour lit surface, cached per colour: ItemFactory.LitTemplate retinted.  No template: raw Standard.
    internal static Material Lit(Color c)
    {
        // Keyed on the exact colour value: colours that differ in any channel, alpha included, get
        // separate materials; an entry whose material was destroyed is rebuilt.
        if (litCache.TryGetValue(c, out Material m) && m) return m;
        var tpl = ItemFactory.LitTemplate;
        m = tpl ? Retexture(tpl, Texture2D.whiteTexture, c) : new Material(Shader.Find("Standard") ?? SpriteShader) { name = "Sukuna Lit", color = c };
        // Retexture copies the template's name, so it is overwritten to keep the same name as the
        // fallback path.
        if (tpl) m.name = "Sukuna Lit";
        litCache[c] = Keep(m);
        return m;
    }

    internal static Material LitGlow(Color c, Color emission)
    {
        // A new material is built on every call; only the underlying Lit colour is shared.
        var m = Keep(new Material(Lit(c)) { name = "Sukuna Lit Glow" });
        if (m.HasProperty("_EmissionColor"))
        {
            // Standard-style shaders skip emission unless this keyword is on, even with a
            // non-black emission colour.
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
        }
        return m;
    }

    private static T Keep<T>(T asset) where T : UnityEngine.Object
    {
        // Cached assets are referenced only from static fields, so without this flag an unload of
        // unused assets would destroy them; the getters test Unity truthiness, so anything
        // destroyed anyway is rebuilt on next use.
        asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return asset;
    }

    // A small object-bound coroutine: run `step(progress)` over `life`, begin after `delay`.
    internal static VfxAnim Animate(GameObject go, float life, Action<float> step, float delay = 0f)
    {
        // Each call adds another animator component, so one object can run several animations at
        // once.
        var a = go.AddComponent<VfxAnim>();
        a.Life = life;
        a.Step = step;
        a.Delay = delay;
        return a;
    }

    // Camera shake + the game's own impact kick, both falling off with distance from `at`.
    internal static void Shake(Vector3 at, float strength, float time = 0.3f)
    {
        var gd = GameDirector.instance;
        if (!gd) return;
        if (gd.CameraShake) gd.CameraShake.ShakeDistance(strength, 3f, 25f, at, time);
        // The impact kick uses 60% of the strength and a tighter 20-unit outer distance, and
        // always lasts 0.15 s whatever `time` is.
        if (gd.CameraImpact) gd.CameraImpact.ShakeDistance(strength * 0.6f, 3f, 20f, at, 0.15f);
    }

    // A world-space line on the two-sided sprite line material, without shadows.
    internal static LineRenderer Line(string name, int points, float width, Color c)
    {
        var go = new GameObject(name);
        var lr = go.AddComponent<LineRenderer>();
        lr.sharedMaterial = LineMat;
        lr.positionCount = points;
        lr.useWorldSpace = true;
        lr.widthMultiplier = width;
        lr.startColor = c;
        lr.endColor = c;
        // Two cap vertices round off the line ends.
        lr.numCapVertices = 2;
        lr.shadowCastingMode = ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    // The defining cutting-motion shape: a slash segment through `center` along `axis`, extending then
    // fading away.  `delay` staggers it (hit-stop: the slash lands AFTER the strike that caused it).
    internal static void SlashLine(Vector3 center, Vector3 axis, float length, float width, Color tint, float life = 0.35f, float delay = 0f)
    {
        // A zero-length axis can't be normalised, so it falls back to right.
        axis = axis.sqrMagnitude < 1e-6f ? Vector3.right : axis.normalized;
        var lr = Line("Sukuna Slash", 3, width, Color.white);
        lr.widthCurve = Taper;   // thick at the cut, thin at the tips
        // A delayed slash starts hidden so its three collapsed points don't show as a dot before
        // it starts.
        lr.enabled = delay <= 0f;
        for (int i = 0; i < 3; i++) lr.SetPosition(i, center);
        Animate(lr.gameObject, life, k =>
        {
            lr.enabled = true;
            // The segment reaches full length at k ≈ 0.14, 0.05 s into the default 0.35 s life.
            float ext = Mathf.Clamp01(k * 7f);  // snaps to full length instantly
            lr.SetPosition(0, center - axis * (length * 0.5f * ext));
            lr.SetPosition(1, center);
            lr.SetPosition(2, center + axis * (length * 0.5f * ext));
            // White at the strike, fully `tint` by k = 0.4.
            Color c = Color.Lerp(Color.white, tint, Mathf.Clamp01(k * 2.5f));
            // Quadratic fade: alpha is still 0.75 at mid-life and reaches 0 only at the end.
            c.a = 1f - k * k;
            lr.startColor = lr.endColor = c;
            // Thins to 40% of `width` by the end.
            lr.widthMultiplier = width * (1f - 0.6f * k);
        }, delay);
    }

    // Several slash segments with different orientations: what Divergent Fist actually *looks* like.
    internal static void SlashBurst(Vector3 center, int count, float size, Color tint, float life = 0.35f, float stagger = 0.04f)
    {
        for (int i = 0; i < count; i++)
        {
            Vector3 axis = UnityEngine.Random.onUnitSphere;
            Vector3 off = UnityEngine.Random.insideUnitSphere * size * 0.25f;
            // Width grows with size: size 1 gives 0.08. With the default stagger, slash i starts i
            // × 0.04 s late, so five slashes span 0.16 s; count 0 or less draws nothing.
            SlashLine(center + off, axis, size * UnityEngine.Random.Range(0.8f, 1.3f), 0.06f + 0.02f * size, tint, life, i * stagger);
        }
    }

    // Black Flash: short-lived black JAGGED arcs (each frame different) edged in red, around the strike.
    internal static void BlackLightning(Vector3 center, int bolts, float radius, float life = 0.4f)
    {
        for (int b = 0; b < bolts; b++)
        {
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            float len = radius * UnityEngine.Random.Range(0.6f, 1.2f);
            var bolt = Line("Black Flash Bolt", 9, 0.07f, Color.black);
            var edge = Line("Black Flash Edge", 9, 0.025f, Red);
            Animate(bolt.gameObject, life, k =>
            {
                // jagged: a new random zigzag every frame rather than one fixed crack
                Vector3 perp = Vector3.Cross(dir, Vector3.up);
                // When `dir` is near vertical the cross with up is too short (sine of the angle
                // below 0.1), so right is used for the edge offset.
                if (perp.sqrMagnitude < 0.01f) perp = Vector3.right;
                for (int i = 0; i < 9; i++)
                {
                    float f = i / 8f;
                    // The jitter is scaled by sin(f·π), so the end points sit exactly on the
                    // bolt's axis and the middle strays most, up to 0.12 × radius.
                    Vector3 pos = center + dir * (len * f) + UnityEngine.Random.insideUnitSphere * (0.12f * radius * Mathf.Sin(f * Mathf.PI));
                    bolt.SetPosition(i, pos);
                    if (edge) edge.SetPosition(i, pos + perp.normalized * 0.02f);
                }
                // Full opacity until k = 0.7, then linear to zero: k = 0.85 gives 0.5.
                float a = k < 0.7f ? 1f : (1f - k) / 0.3f;
                // Each frame the bolt and its edge are hidden together with a 25% chance.
                bool flick = UnityEngine.Random.value > 0.25f;   // strobe
                bolt.enabled = flick;
                bolt.startColor = bolt.endColor = new Color(0, 0, 0, a);
                if (edge)
                {
                    edge.enabled = flick;
                    edge.startColor = edge.endColor = new Color(Red.r, Red.g, Red.b, a);
                    // The edge line has no animator of its own, so it is removed here when
                    // progress reaches 1; the `if (edge)` checks cover frames after that.
                    if (k >= 1f) UnityEngine.Object.Destroy(edge.gameObject);
                }
            });
        }
    }

    // A red slash mark painted on a surface where it was cut.  It fades from burning red to a dark blood stain
    // over its life, then clears itself up.
    internal static void CutMark(Vector3 point, Vector3 normal, Vector3 along, float length, float life = 8f)
    {
        along = Vector3.ProjectOnPlane(along, normal);
        // If `along` is parallel to the normal its projection vanishes, so right projected onto
        // the surface is used instead.
        if (along.sqrMagnitude < 0.0001f) along = Vector3.ProjectOnPlane(Vector3.right, normal);
        along = along.normalized;
        var lr = Line("Sukuna Cut Mark", 3, 0.05f, Red);
        lr.alignment = LineAlignment.TransformZ;    // ribbon lies flat on the surface
        lr.transform.rotation = Quaternion.LookRotation(-normal);   // transform Z = into the surface
        lr.widthCurve = Taper;
        // Lifted 12 mm off the surface so the ribbon doesn't z-fight with it.
        Vector3 p = point + normal * 0.012f;
        lr.SetPosition(0, p - along * length * 0.5f);
        lr.SetPosition(1, p);
        lr.SetPosition(2, p + along * length * 0.5f);
        Animate(lr.gameObject, life, k =>
        {
            Color fresh = Color.Lerp(new Color(1f, 0.6f, 0.5f), Red, Mathf.Clamp01(k * 20f));
            Color dried = new Color(0.08f, 0.01f, 0.01f, 0.9f);
            // Over the default 8 s: pale to red by 0.4 s, then darkening to the dried stain by
            // about 1.7 s.
            Color c = Color.Lerp(fresh, dried, Mathf.Clamp01((k - 0.05f) * 6f));
            // The last 20% of the life (from 6.4 s at the default) fades alpha to zero.
            if (k > 0.8f) c.a *= (1f - k) / 0.2f;
            lr.startColor = lr.endColor = c;
        });
    }

    // ---------- meshes ----------

    // A sickle slash: thin crescent arc spanning 124deg, thickest mid-span and tapering to the tips.  The middle
    // of the arc sits at the local origin; the tips curve back toward -y and -z.
    internal static Mesh Crescent
    {
        get
        {
            if (crescent) return crescent;
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            const int seg = 28;
            for (int i = 0; i <= seg; i++)
            {
                float f = i / (float)seg;
                float ang = Mathf.Lerp(-62f, 62f, f) * Mathf.Deg2Rad;
                // Half-width is 0.089 mid-span and 0.004 at the tips, so the tips never collapse
                // to zero width.
                float half = Mathf.Sin(f * Mathf.PI) * 0.085f + 0.004f;   // taper from a thin tip to the fat middle
                // At f = 0.5 the angle is 0 and the spine point is the origin; at the ±62° tips it
                // is at about (±0.88, -0.29, -0.48).
                Vector3 c = new Vector3(Mathf.Sin(ang), (Mathf.Cos(ang) - 1f) * 0.55f, -(1f - Mathf.Cos(ang)) * 0.9f);
                Vector3 n = new Vector3(0.55f * Mathf.Sin(ang), Mathf.Cos(ang), 0f).normalized; // ~spine normal
                float brightness = Mathf.Sin(f * Mathf.PI);   // brightest in the middle, dark at the tips
                // Each row adds three vertices in the order leading edge, spine, trailing edge;
                // the triangle indices below depend on this order.
                verts.Add(c + n * half); cols.Add(new Color(1f, 0.15f, 0.15f, 0f));   // leading edge: fades out
                verts.Add(c);            cols.Add(new Color(1f, 0.95f, 0.95f, brightness));   // spine: white-hot
                // The trailing edge is 70% as wide as the leading edge, making the crescent
                // asymmetric.
                verts.Add(c - n * half * 0.7f); cols.Add(new Color(1f, 0.1f, 0.12f, 0f));      // trailing edge: fades out
            }
            for (int i = 0; i < seg; i++)
            {
                int v = i * 3, v2 = v + 3;
                // Two quads per segment join row i to row i + 1: this one leading edge to spine,
                // the next spine to trailing edge; 29 rows give 87 vertices and 112 triangles.
                tris.AddRange(new[] { v, v2, v2 + 1, v, v2 + 1, v + 1 });
                tris.AddRange(new[] { v + 1, v2 + 1, v2 + 2, v + 1, v2 + 2, v + 2 });
            }
            crescent = Keep(new Mesh { name = "Dismantle Crescent" });
            crescent.SetVertices(verts);
            crescent.SetColors(cols);
            crescent.SetTriangles(tris, 0);
            crescent.RecalculateBounds();
            return crescent;
        }
    }

    // A flat vertex-coloured disk on the XZ plane (radius 1, faint centre, stronger red towards the rim):
    // the shrine's standing patch of domain.
    internal static Mesh Disk
    {
        get
        {
            if (disk) return disk;
            // Vertex 0 is the centre; the inner ring then takes indices 1..72 and the outer rim
            // 73..144.
            var verts = new List<Vector3> { Vector3.zero };
            var cols = new List<Color> { new Color(0.6f, 0f, 0.02f, 0.05f) };
            var tris = new List<int>();
            const int n = 72;
            // two rings: a faint inner ring and the stronger outer rim
            for (int ring = 1; ring <= 2; ring++)
            {
                float r = ring == 1 ? 0.8f : 1f;
                float a = ring == 1 ? 0.18f : 0.5f;
                for (int i = 0; i < n; i++)
                {
                    float ang = i / (float)n * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r));
                    cols.Add(new Color(0.75f, 0.02f, 0.04f, a));
                }
            }
            for (int i = 0; i < n; i++)
            {
                // The modulo wraps the last segment back to the first vertex of each ring, closing
                // the circle.
                int c0 = 1 + i, c1 = 1 + (i + 1) % n, o0 = 1 + n + i, o1 = 1 + n + (i + 1) % n;
                // The centre fan and the ring quads below share the same winding, so the whole
                // disk faces one way.
                tris.AddRange(new[] { 0, c1, c0 });
                tris.AddRange(new[] { c0, c1, o1, c0, o1, o0 });
            }
            disk = Keep(new Mesh { name = "Shrine Disk" });
            disk.SetVertices(verts);
            disk.SetColors(cols);
            disk.SetTriangles(tris, 0);
            disk.RecalculateBounds();
            return disk;
        }
    }

    // A one-off mesh object with the given material, placed, rotated and scaled, without shadows.
    internal static GameObject MeshObject(string name, Mesh mesh, Material mat, Vector3 pos, Quaternion rot, Vector3 scale)
    {
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }
    // ---------- domain expansion primitives ----------

    // A primitive-mesh child under `parent` with its collider removed, already positioned/scaled/material-ized.
    internal static GameObject Prim(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Quaternion localRot, Material mat)
    {
        var go = GameObject.CreatePrimitive(type);
        var col = go.GetComponent<Collider>();
        // DestroyImmediate because Destroy is deferred to the end of the frame, which would leave
        // the collider active for physics until then.
        if (col) UnityEngine.Object.DestroyImmediate(col);
        // Parent first without keeping world position, so the local values below are taken
        // relative to `parent`.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = localRot;
        go.transform.localScale = localScale;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    // An inactive object + ParticleSystem with the shared render setup: billboards, no shadows, world space,
    // not playing on awake.
    private static ParticleSystem NewSystem(string name, Vector3 pos, Transform parent, Material mat)
    {
        var go = new GameObject(name);
        go.SetActive(false);   // stays inactive until the caller has finished configuring it
        if (parent) go.transform.SetParent(parent, false);
        // Set after parenting, so this is a world position even under a parent.
        go.transform.position = pos;
        var ps = go.AddComponent<ParticleSystem>();
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = mat ? mat : GlowMat;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        var main = ps.main;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        return ps;
    }

    /// <summary>
    /// Both colour keys are white, so the particle start colour shows through; only the alpha
    /// envelope (1, 0.8 at mid-life, 0) applies.
    /// </summary>
    private static Gradient FadeGradient(Color a, Color b)
    {
        var g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
        return g;
    }

    // Self-destructing one-shot burst of soft additive dots.
    internal static void Burst(Vector3 pos, Color a, Color b, int count, float speed, float size, float life,
        float gravity = 0f, Material mat = null, float radius = 0.1f)
    {
        var ps = NewSystem("Sukuna Burst", pos, null, mat);
        var main = ps.main;
        main.loop = false;
        main.duration = life;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        main.gravityModifier = gravity;
        // Eight spare slots above `count`.
        main.maxParticles = count + 8;
        var em = ps.emission;
        // All particles come from the single Emit call below, so rate-based emission is off and
        // `count` is exact.
        em.enabled = false;
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Sphere;   // ALL directions, so the burst reads from any angle
        sh.radius = radius;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(FadeGradient(Color.white, Color.white));
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 1f), new Keyframe(1f, 0.2f)));
        ps.gameObject.SetActive(true);
        ps.Emit(count);
        ps.Play();
        // The longest particle lifetime is `life`, so the extra half second lets the last ones
        // finish fading before the object goes.
        UnityEngine.Object.Destroy(ps.gameObject, life + 0.5f);
    }

    // Continuous controllable emitter; returns it for StopEmitter and further tweaking (e.g. EmissionRate).
    internal static ParticleSystem Emitter(string name, Vector3 pos, Transform parent, Material mat,
        Color a, Color b, float rate, float speed, float size, float life, float radius,
        float gravity = 0f, ParticleSystemShapeType shape = ParticleSystemShapeType.Sphere)
    {
        var ps = NewSystem(name, pos, parent, mat);
        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
        main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        main.gravityModifier = gravity;
        // Steady state holds about rate × life particles; 50% headroom plus 10 covers the random
        // lifetimes, e.g. rate 20, life 1 gives 40.
        main.maxParticles = Mathf.CeilToInt(rate * life * 1.5f) + 10;
        var em = ps.emission;
        em.rateOverTime = rate;
        var sh = ps.shape;
        sh.shapeType = shape;
        sh.radius = radius;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(FadeGradient(Color.white, Color.white));
        var sol = ps.sizeOverLifetime;
        sol.enabled = true;
        // Grows to full size at 30% of the lifetime, then shrinks to 10%.
        sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.1f)));
        ps.gameObject.SetActive(true);
        ps.Play();
        return ps;
    }

    internal static void StopEmitter(ParticleSystem ps, float linger = 1.5f)
    {
        if (!ps) return;
        ps.transform.SetParent(null, true);   // detach so it outlives its host object and fades in place
        ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // `linger` should be at least the emitter's particle lifetime, or the remaining particles
        // are cut off early.
        UnityEngine.Object.Destroy(ps.gameObject, linger);
    }

    // A close, drifting crimson haze (domain skin, cursed-technique corona).
    internal static void MakeAura(GameObject go, float size, float speed, float spread)
    {
        var ps = go.AddComponent<ParticleSystem>();
        // An active object starts the new system at once, and a playing system keeps its duration;
        // it is stopped here and played once set up.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = SmokeMat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        var main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.playOnAwake = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.55f, 0f, 0.05f, 0.8f), new Color(0.05f, 0f, 0f, 0.7f));
        main.gravityModifier = -0.05f;   // gentle drift up off the subject
        // At 14 per second and at most 1.2 s each, about 17 particles are alive, well under this
        // cap.
        main.maxParticles = 40;
        var em = ps.emission;
        em.rateOverTime = 14f;
        var sh = ps.shape;
        sh.shapeType = ParticleSystemShapeType.Box;
        // A thin box stretched along local Z by `spread`: the haze hangs along that axis of the
        // host.
        sh.scale = new Vector3(0.05f, 0.04f, spread);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        col.color = new ParticleSystem.MinMaxGradient(FadeGradient(Color.white, Color.white));
        ps.Play();
    }

    // A short point-light flash that fades out over `life`.
    internal static void LightFlash(Vector3 pos, Color c, float intensity, float range, float life = 0.4f)
    {
        var go = new GameObject("Sukuna Flash");
        go.transform.position = pos;
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = c;
        l.range = range;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        // Quadratic falloff: intensity is 25% at mid-life.
        Animate(go, life, k => l.intensity = intensity * (1f - k) * (1f - k));
    }

    internal static void Explosion(Vector3 pos, float size)
    {
        var pre = ExplosionPrefab;
        if (!pre)
        {
            Burst(pos, FireYellow, FireOrange, 80, 9f, 1.2f, 1f, -0.2f, FireMat, 0.5f);
            return;
        }
        // Instantiate runs Awake and OnEnable at once but Start only later, so the fields below
        // are set before the prefab's Start runs.
        var go = UnityEngine.Object.Instantiate(pre, pos, Quaternion.identity);
        var pe = go.GetComponent<ParticlePrefabExplosion>();
        if (!pe) return;
        pe.onlyParticleEffect = true;   // visual effect only
        pe.explosionSize = size;
        pe.explosionDamage = 0;         // it deals no damage to players...
        pe.explosionDamageEnemy = 0;    // ...nor to enemies
        if (pe.HurtCollider) pe.HurtCollider.gameObject.SetActive(false);
        // fire flashes orange->dark red, smoke fades through deep red
        var fire = new Gradient();
        fire.SetKeys(
            new[] { new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0f), new GradientColorKey(FireOrange, 0.25f), new GradientColorKey(new Color(0.85f, 0.1f, 0.05f), 0.6f), new GradientColorKey(new Color(0.2f, 0.02f, 0.02f), 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        var smoke = new Gradient();
        smoke.SetKeys(
            new[] { new GradientColorKey(new Color(0.25f, 0.06f, 0.05f), 0f), new GradientColorKey(new Color(0.08f, 0.05f, 0.05f), 1f) },
            new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
        if (pe.particleFire)
        {
            var fireCol = pe.particleFire.colorOverLifetime;
            fireCol.color = fire;
        }
        if (pe.particleSmoke)
        {
            var smokeCol = pe.particleSmoke.colorOverLifetime;
            smokeCol.color = smoke;
        }
        // The light follows the same white-orange-red-dark ramp as the fire.
        pe.lightColorOverTime = fire;
    }

    // ---------- unlit toon surfaces + domain dressing ----------

    private static readonly Dictionary<Color, Material> unlitCache = new Dictionary<Color, Material>();

    // A flat, UNSHADED colour: the sprite shader ignores scene lighting entirely.  Shared per colour.
    internal static Material Unlit(Color c)
    {
        // Shared per exact colour value, the same as Lit; a destroyed entry is rebuilt.
        if (unlitCache.TryGetValue(c, out Material m) && m) return m;
        m = Keep(new Material(SpriteShader) { name = "Sukuna Unlit", color = c });
        unlitCache[c] = m;
        return m;
    }

    // A glowing orb for lobby pedestals: bright unlit core + see-through outer shell + tiny always-on orb light.
    internal static GameObject Orb(string name, Vector3 pos, float radius, Color core, Color shell, float light)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        Prim(PrimitiveType.Sphere, go.transform, Vector3.zero, Vector3.one * (radius * 2f), Quaternion.identity, Unlit(core));
        var outer = shell;
        // Shell alpha is capped at 0.35 so the core stays visible through it; the light below uses
        // the uncapped shell colour.
        outer.a = Mathf.Min(outer.a, 0.35f);
        Prim(PrimitiveType.Sphere, go.transform, Vector3.zero, Vector3.one * (radius * 3.2f), Quaternion.identity, Unlit(outer));
        if (light > 0f)
        {
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = shell;
            // Range grows with size: radius 0.2 gives 5. A `light` of zero or less adds no light.
            l.range = radius * 10f + 3f;
            l.intensity = light;
            l.shadows = LightShadows.None;
        }
        return go;
    }

    // An inward-facing copy of the primitive sphere, for a skydome: seen from the dome's centre (the player),
    // it renders.  The primitive's mesh is shared, hence the private instantiated copy.
    private static Mesh insideSphere;
    internal static Mesh InsideSphere
    {
        get
        {
            if (insideSphere) return insideSphere;
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh src = tmp.GetComponent<MeshFilter>().sharedMesh;
            // DestroyImmediate, because Destroy is deferred to the end of the frame and would
            // leave a stray sphere in the scene for that frame.
            UnityEngine.Object.DestroyImmediate(tmp);
            // The primitive sphere's mesh is shared by every sphere CreatePrimitive makes, so the
            // flip happens on an instantiated copy; editing `src` would turn all of them inside
            // out.
            insideSphere = Keep(UnityEngine.Object.Instantiate(src));
            insideSphere.name = "Inside Sphere";
            int[] tris = insideSphere.triangles;
            // Swapping the first two indices of each triangle reverses its winding, so the faces
            // that were culled from inside now render from inside.
            for (int i = 0; i < tris.Length; i += 3) { int t = tris[i]; tris[i] = tris[i + 1]; tris[i + 1] = t; }
            insideSphere.triangles = tris;
            var normals = insideSphere.normals;
            // Negated normals make lighting treat the inner face as the front.
            for (int i = 0; i < normals.Length; i++) normals[i] = -normals[i];
            insideSphere.normals = normals;
            return insideSphere;
        }
    }

    // An expanding ring in the plane facing `normal`: it eases out to `radius`, fading and thinning as it goes.
    internal static void Shockwave(Vector3 center, Vector3 normal, float radius, float width, Color color, float life)
    {
        const int n = 49;
        var lr = Line("Shockwave", n, width, color);
        lr.loop = true;
        lr.alignment = LineAlignment.TransformZ;
        lr.transform.rotation = Quaternion.LookRotation(normal);
        Vector3 u = Vector3.Cross(normal, Vector3.up);
        // When `normal` is within about 6 degrees of vertical the cross with up is too short to
        // normalise reliably, so right is used instead.
        if (u.sqrMagnitude < 0.01f) u = Vector3.Cross(normal, Vector3.right);
        u.Normalize();
        Vector3 v = Vector3.Cross(normal, u).normalized;
        Animate(lr.gameObject, life, k =>
        {
            // Ease-out: at k = 0.5 the ring is already at 0.75 of `radius`, then it slows into the
            // full size.
            float r = radius * (1f - (1f - k) * (1f - k));
            for (int i = 0; i < n; i++)
            {
                // Dividing by n - 1 makes the last point land on 2π, repeating the first point, so
                // the ring has 48 real segments and the loop's closing segment has zero length.
                float ang = i / (float)(n - 1) * Mathf.PI * 2f;
                lr.SetPosition(i, center + (u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * r);
            }
            Color c = color;
            c.a *= 1f - k;
            lr.startColor = lr.endColor = c;
            lr.widthMultiplier = width * (1f - 0.5f * k);
        });
    }
}
