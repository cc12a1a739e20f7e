/*
 * Builds two kinds of runtime assets without loading anything: a tube mesh regenerated from
 * world-space points and radii, and a fixed set of synthesised sound clips. DynamicTube.Create
 * sets up the object, renderer, material and a dynamic mesh once. Each later Set call runs a
 * MeshBuilder over the points and copies its flat position, normal and UV arrays into that same
 * mesh. Sfx.Init must run before Play makes any sound. It renders each clip into a float buffer
 * with seeded noise, filters and oscillators, normalises it, wraps it in an AudioClip and stores
 * one Sound per SfxId in the dictionary that Play reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using SukunaMod.Model;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace SukunaMod;

/// <summary>A tube mesh that is rebuilt along a centreline whenever an effect moves.</summary>
internal sealed class DynamicTube : MonoBehaviour
{
    /// <summary>
    /// Created once in Create and refilled in place by every Set call, so repeated rebuilds do not
    /// allocate new Mesh objects.
    /// </summary>
    private Mesh mesh;
    private MeshFilter filter;

    /// <summary>A reusable ring-tube mesh, child of <paramref name="parent"/>.</summary>
    internal static DynamicTube Create(Transform parent, string materialKind, Color color, Color emission)
    {
        GameObject g = new GameObject("Tube");
        g.transform.SetParent(parent, false);
        DynamicTube t = g.AddComponent<DynamicTube>();
        t.filter = g.AddComponent<MeshFilter>();
        MeshRenderer mr = g.AddComponent<MeshRenderer>();
        // Uses the lit template retextured when one exists, otherwise falls back to a plain
        // Standard-shader material tinted with the colour.
        Material m = ItemFactory.LitTemplate
            ? Vfx.Retexture(ItemFactory.LitTemplate, RigFactory.Texture(materialKind), color)
            : new Material(Shader.Find("Standard")) { color = color };
        // Emission is only set on materials whose shader has the property; the keyword must be
        // enabled or the colour has no visible effect.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
        }
        mr.sharedMaterial = m;
        t.mesh = new Mesh { name = "Dynamic Tube" };
        // Marks the mesh for frequent updates, since Set rewrites all of its data.
        t.mesh.MarkDynamic();
        t.filter.sharedMesh = t.mesh;
        return t;
    }

    /// <summary>Rebuild the tube through the given centreline points. Points are authored in
    /// world space; this removes inherited rotation and the parent's uneven scale so a bone-
    /// parented attack is still positioned correctly.</summary>
    internal void Set(IList<Vector3> pts, IList<float> radii)
    {
        // World position and rotation are zeroed so the world-space points can be used directly as
        // local vertex positions.
        transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        // Reset first so that, with no parent, the scale stays at one.
        transform.localScale = Vector3.one;
        // Cancels the parent's scale: a parent lossyScale of (2, 1, 0.5) gives a local scale of
        // (0.5, 1, 2).
        if (transform.parent)
            transform.localScale = new Vector3(
                1f / transform.parent.lossyScale.x,
                1f / transform.parent.lossyScale.y,
                1f / transform.parent.lossyScale.z);

        var mb = new MeshBuilder();
        var path = new System.Collections.Generic.List<V3>(pts.Count);
        foreach (Vector3 p in pts) path.Add(new V3(p.x, p.y, p.z));
        // The lambda returns a factor between 0.97 and 1.03 from its two arguments, giving the
        // surface a slight ripple.
        mb.Tube(path, radii, radii, V3.Up, 14, 0.6f, 1f,
            (ring, th) => 1f + 0.03f * Mathf.Sin(th * 6f + ring), false,
            false, 3f, 3f);
        ModelMeshData m = mb.Build();
        // The builder's arrays are flat: three floats per position and normal, and two per UV,
        // indexed by vertex.
        int n = m.VertexCount;
        Vector3[] v = new Vector3[n], nr = new Vector3[n];
        Vector2[] uv = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            v[i] = new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]);
            nr[i] = new Vector3(m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2]);
            uv[i] = new Vector2(m.Uvs[i * 2], m.Uvs[i * 2 + 1]);
        }
        // Cleared before the new vertices are assigned so the old triangle list never refers to
        // vertices that no longer exist.
        mesh.Clear();
        mesh.vertices = v;
        mesh.normals = nr;
        mesh.uv = uv;
        mesh.triangles = m.Triangles;
        // Bounds are recomputed so culling uses the new extent of the tube.
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        // Destroys the mesh from Create and the renderer's shared material, so the tube's assets
        // are released along with it.
        if (mesh) Destroy(mesh);
        MeshRenderer r = GetComponent<MeshRenderer>();
        if (r && r.sharedMaterial) Destroy(r.sharedMaterial);
    }
}

/// <summary>Sound effects for every ability. Built once at startup from plain noise and sine
/// oscillators and handed to the game's own <see cref="Sound"/> class, which plays it through
/// the game's mixer and spatialisation. Nothing here is a recording and nothing is loaded from
/// disk, so the file works anywhere the mod does.</summary>
internal static class Sfx
{
    /// <summary>
    /// Sample rate shared by every buffer, filter coefficient and the AudioClip itself.
    /// </summary>
    private const int Rate = 44100;

    private static readonly Dictionary<SfxId, Sound> sounds = new Dictionary<SfxId, Sound>();
    private static bool built;

    /// <summary>Build every clip once. Safe to call repeatedly.</summary>
    internal static void Init()
    {
        // The flag is set before the try block, so a failure during generation is not retried on
        // later calls.
        if (built) return;
        built = true;
        try
        {
            // Each clip gets its own fixed seed, so the generated audio is the same every run. The
            // last argument is the pitch randomisation passed to Sound.
            Add(SfxId.Slash, Slash(1), 0.55f, AudioManager.AudioType.Default, 0.08f);
            Add(SfxId.HeavySlash, HeavySlash(2), 0.7f, AudioManager.AudioType.Default, 0.06f);
            Add(SfxId.Web, Web(3), 0.75f, AudioManager.AudioType.LowFalloff, 0.05f);
            Add(SfxId.FireCharge, FireCharge(4), 0.5f, AudioManager.AudioType.Default, 0.03f);
            Add(SfxId.FireLaunch, FireLaunch(5), 0.75f, AudioManager.AudioType.Default, 0.05f);
            Add(SfxId.Boom, Boom(6), 1f, AudioManager.AudioType.LowFalloff, 0.05f);
            Add(SfxId.Domain, Domain(7), 0.9f, AudioManager.AudioType.LowFalloff, 0f);
            Add(SfxId.BlackFlash, BlackFlash(8), 0.9f, AudioManager.AudioType.Default, 0.04f);
            Add(SfxId.Heal, Heal(9), 0.35f, AudioManager.AudioType.Default, 0.08f);
            Add(SfxId.Tear, Tear(10), 1f, AudioManager.AudioType.LowFalloff, 0f);
            Add(SfxId.Chant, Chant(11), 0.6f, AudioManager.AudioType.Default, 0f);
            Add(SfxId.Eat, Eat(12), 0.8f, AudioManager.AudioType.Default, 0.05f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Sukuna sounds could not be generated: " + e.Message);
        }
    }

    /// <summary>Play a clip at a world position. Harmless when the clip is missing or no audio
    /// manager exists (early in a scene's load).</summary>
    internal static void Play(SfxId id, Vector3 at, float volume = 1f)
    {
        // Returns silently when there is no audio manager or the id was never added, for example
        // because Init failed partway.
        if (!AudioManager.instance || !sounds.TryGetValue(id, out Sound s)) return;
        try { s.Play(at, volume, 1f, 1f, 1f); }
        catch (Exception e) { Plugin.Log.LogWarning($"Sound {id} failed: {e.Message}"); }
    }

    private static void Add(SfxId id, float[] data, float volume, AudioManager.AudioType type, float pitchRandom)
    {
        // Scales every clip to the same peak before it becomes an AudioClip, so the per-clip
        // volume values set the loudness rather than the raw synthesis levels.
        Normalize(data, 0.9f);
        // Mono and not streamed: the whole buffer is copied into the clip by SetData.
        AudioClip clip = AudioClip.Create("Sukuna " + id, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        // Keeps the clip from being released by Unity's unused-asset cleanup, since nothing else
        // in a scene holds a reference to it.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        sounds[id] = new Sound
        {
            Sounds = new[] { clip },
            Type = type,
            Volume = volume,
            VolumeRandom = 0.05f,
            Pitch = 1f,
            PitchRandom = pitchRandom,
            SpatialBlend = 1f,
            Doppler = 0f,
            ReverbMix = 1f,
            FalloffMultiplier = 1f
        };
    }

    // ----------------------------------------------------------- synthesis primitives

    private static float[] Buffer(float seconds) => new float[(int)(seconds * Rate)];

    /// <summary>
    /// Uniform noise in the range -1 to 1.
    /// </summary>
    private static float Noise(System.Random r) => (float)(r.NextDouble() * 2.0 - 1.0);

    /// <summary>
    /// Linear attack ramp multiplied by an exponential decay. For example, t 0.002 with attack
    /// 0.004 and decay 18 gives 0.5 × e^-0.036 ≈ 0.48; an attack of 0 skips the ramp.
    /// </summary>
    private static float Env(float t, float attack, float decay)
        => (attack > 0f ? Mathf.Clamp01(t / attack) : 1f) * Mathf.Exp(-t * decay);

    private static void Normalize(float[] d, float peak)
    {
        // Starting above zero keeps a silent buffer from causing a division by zero.
        float m = 1e-6f;
        foreach (float x in d) m = Mathf.Max(m, Mathf.Abs(x));
        // For example, a buffer peaking at 2.0 is scaled by 0.45 so it peaks at 0.9.
        float s = peak / m;
        for (int i = 0; i < d.Length; i++) d[i] *= s;
        // Fades in and out over 132 samples (about 3 ms at 44100 Hz), or half the buffer when it
        // is shorter, so each clip starts and ends at zero without a click.
        int fade = Mathf.Min(d.Length / 2, 132);
        for (int i = 0; i < fade; i++)
        {
            d[i] *= i / (float)fade;
            d[d.Length - 1 - i] *= i / (float)fade;
        }
    }

    /// <summary>One-pole low-pass. The caller keeps the memory.</summary>
    private struct OnePole
    {
        private float y;

        internal float Low(float x, float cutoff)
        {
            // For example, a cutoff of 700 Hz gives k ≈ 0.095, so each sample moves the output
            // about a tenth of the way toward the input.
            float k = 1f - Mathf.Exp(-2f * Mathf.PI * cutoff / Rate);
            y += k * (x - y);
            return y;
        }
    }

    /// <summary>Biquad band-pass (RBJ cookbook). The caller keeps the memory.</summary>
    private struct Biquad
    {
        private float x1, x2, y1, y2;

        internal float BandPass(float x, float freq, float q)
        {
            // The frequency is clamped to 20–19845 Hz so w stays below the Nyquist angle.
            float w = 2f * Mathf.PI * Mathf.Clamp(freq, 20f, Rate * 0.45f) / Rate;
            float a = Mathf.Sin(w) / (2f * q);
            // This band-pass form has b1 equal to zero, which is why the x1 term is absent from
            // the output formula below.
            float b0 = a, b2 = -a;
            float a0 = 1f + a, a1 = -2f * Mathf.Cos(w), a2 = 1f - a;
            float y = (b0 * x + b2 * x2 - a1 * y1 - a2 * y2) / a0;
            // The history shifts oldest-first, so x2 takes the old x1 before x1 is overwritten.
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
            return y;
        }
    }

    // -------------------------------------------------------------------- the clips

    private static float[] Slash(int seed)
    {
        System.Random r = new System.Random(seed);
        // 0.32 s is 14112 samples.
        float[] d = Buffer(0.32f);
        Biquad f = new Biquad();
        Biquad tearBand = new Biquad();
        float ph = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            float air = f.BandPass(Noise(r), Mathf.Lerp(7000f, 2500f, t / 0.32f), 1.2f)
                        * Env(t, 0.004f, 18f);
            // Frequency is integrated into a phase instead of using sin(2πft), so the sweep from
            // 5200 to 3100 Hz over 0.2 s changes pitch smoothly without jumps.
            ph += 2f * Mathf.PI * Mathf.Lerp(5200f, 3100f, Mathf.Clamp01(t / 0.2f)) / Rate;
            float blade = Mathf.Sin(ph) * Env(t, 0.002f, 16f) * 0.35f;
            float tear = tearBand.BandPass(Noise(r), 1500f, 0.7f) * Mathf.Clamp01(t / 0.03f)
                         * Mathf.Exp(-t * 30f) * 0.5f;
            // The sum is unbounded here; Add's normalisation brings it back to the 0.9 peak.
            d[i] = air * 1.4f + blade + tear;
        }
        return d;
    }

    private static float[] HeavySlash(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(0.5f);
        OnePole lp = new OnePole();
        Biquad f = new Biquad();
        float ph = 0f, ring = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            float air = f.BandPass(Noise(r), Mathf.Lerp(5000f, 1200f, t / 0.5f), 0.9f)
                        * Env(t, 0.003f, 11f);
            // Pitch falls from 150 to 55 Hz over the first 0.15 s, then holds.
            ph += 2f * Mathf.PI * Mathf.Lerp(150f, 55f, Mathf.Clamp01(t / 0.15f)) / Rate;
            float body = Mathf.Sin(ph) * Env(t, 0.002f, 16f) * 0.9f;
            // A fixed 1850 Hz tone that decays more slowly than the body.
            ring += 2f * Mathf.PI * 1850f / Rate;
            float dissonance = Mathf.Sin(ring) * Env(t, 0.003f, 9f) * 0.12f;
            float thud = lp.Low(Noise(r), 700f) * Env(t, 0.002f, 20f) * 1.5f;
            d[i] = air * 1.3f + body + dissonance + thud;
        }
        return d;
    }

    private static float[] Web(int seed)
    {
        // A rapid series of slashes.
        System.Random r = new System.Random(seed);
        float[] d = Buffer(1.1f);
        // A single slash rendered with its own seed and layered nine times below.
        float[] one = Slash(seed + 100);
        for (int s = 0; s < 9; s++)
        {
            // Onsets fall every 0.07 s from 0.02 s, plus up to 0.03 s of jitter; the last one
            // starts by 0.61 s, so its 0.32 s copy ends before the 1.1 s buffer does.
            int at = (int)((0.02f + s * 0.07f + (float)r.NextDouble() * 0.03f) * Rate);
            // Each copy is quieter, from 0.6 down to 0.28.
            float level = 0.6f - s * 0.04f;
            for (int i = 0; i < one.Length && at + i < d.Length; i++) d[at + i] += one[i] * level;
        }
        OnePole lp = new OnePole();
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // A low rumble under the whole sequence.
            d[i] += lp.Low(Noise(r), 220f) * Env(t, 0.01f, 3.2f) * 3.5f;
        }
        return d;
    }

    private static float[] FireCharge(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(1.4f);
        OnePole air = new OnePole();
        OnePole low = new OnePole();
        float flame = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Rises from 0 to 1 over the first 1.1 s and drives both the wind's cutoff and its
            // level.
            float rise = Mathf.Clamp01(t / 1.1f);
            float wind = air.Low(Noise(r), Mathf.Lerp(300f, 1400f, rise)) * (0.4f + 0.8f * rise);
            // Each sample has a 0.12% chance, rising to 0.32%, of starting a new crackle at a
            // random 0.2–1.0 amplitude.
            if (r.NextDouble() < 0.0012 + 0.002 * rise) flame = (float)(r.NextDouble() * 0.8 + 0.2);
            // Decays about 1.5% per sample, halving in roughly 46 samples (about 1 ms), so each
            // crackle is a short pop.
            flame *= 0.985f;
            float crackle = low.Low(Noise(r), 4000f) * flame;
            // The last 0.15 s fades linearly to zero.
            d[i] = (wind * 2.2f + crackle) * Mathf.Clamp01((1.4f - t) / 0.15f);
        }
        return d;
    }

    private static float[] FireLaunch(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(0.9f);
        Biquad f = new Biquad();
        OnePole ember = new OnePole();
        const float dur = 0.9f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // A half-sine that is zero at both ends and peaks at 0.45 s.
            float sweep = Mathf.Sin(Mathf.Clamp01(t / dur) * Mathf.PI);
            float roar = f.BandPass(Noise(r), Mathf.Lerp(400f, 1800f, t / dur), 0.8f) * sweep;
            float embers = ember.Low(Noise(r), 500f) * Env(t, 0.01f, 3f) * 2.5f;
            d[i] = roar * 1.6f + embers;
        }
        return d;
    }

    private static float[] Boom(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(2.4f);
        OnePole lp = new OnePole();
        OnePole mid = new OnePole();
        float ph = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            ph += 2f * Mathf.PI * Mathf.Lerp(70f, 32f, Mathf.Clamp01(t / 0.8f)) / Rate;
            float sub = Mathf.Sin(ph) * Env(t, 0.003f, 2.5f);
            float rumble = lp.Low(Noise(r), 900f) * Env(t, 0.002f, 2.2f) * 3f;
            float shine = mid.Low(Noise(r), 6000f) * Env(t, 0.001f, 25f);
            float m = sub * 1.2f + rumble + shine;
            // Soft saturation so it sits loud without clipping.
            d[i] = (float)Math.Tanh(m * 1.8);
        }
        return d;
    }

    private static float[] Domain(int seed)
    {
        // Organ-like drone: detuned harmonic partials, slowly swelling.
        System.Random r = new System.Random(seed);
        float[] d = Buffer(4.5f);
        OnePole rumble = new OnePole();
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Fades in over 0.4 s and out over the final 1.4 s, reaching zero at 4.5 s.
            float swell = Mathf.Clamp01(t / 0.4f) * Mathf.Clamp01((4.5f - t) / 1.4f);
            float tone = 0f;
            // Six harmonics each of 55 Hz and 58.3 Hz; the two slightly different series beat
            // against each other.
            for (int h = 1; h <= 6; h++)
                tone += Mathf.Sin(2f * Mathf.PI * 55f * h * t) / h
                        + Mathf.Sin(2f * Mathf.PI * 58.3f * h * t) / (h * 1.5f);
            // A 0.7 Hz wobble that moves the level between 0.6 and 1.0.
            tone *= 0.35f * (0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * 0.7f * t));
            float choir = (Mathf.Sin(2f * Mathf.PI * 92f * t)
                           + 0.6f * Mathf.Sin(2f * Mathf.PI * 139f * t + 0.4f)
                           + 0.35f * Mathf.Sin(2f * Mathf.PI * 221f * t + 1.1f))
                          * Env(t, 0.004f, 1.1f);
            float floor = rumble.Low(Noise(r), 120f) * 3f;
            // The choir decays on its own envelope and is added outside the swell.
            d[i] = (tone + floor) * swell + choir * 0.9f;
        }
        return d;
    }

    private static float[] BlackFlash(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(0.8f);
        Biquad f = new Biquad();
        float ph = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // The impact snap.
            float snap = t < 0.003f ? Noise(r) * 2f : 0f;
            // The crackle: band-passed noise draining away.
            float b = f.BandPass(Noise(r), Mathf.Lerp(9000f, 2000f, Mathf.Clamp01(t / 0.25f)), 1.5f)
                      * Env(t, 0.001f, 14f) * 2f;
            // A descending woosh.
            ph += 2f * Mathf.PI * Mathf.Lerp(90f, 40f, Mathf.Clamp01(t / 0.3f)) / Rate;
            float woosh = Mathf.Sin(ph) * Env(t, 0.001f, 7f) * 1.3f;
            // A decaying square wave built from the sign of a 220 Hz sine.
            float sting = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 220f * t)) * Env(t, 0.001f, 22f) * 0.25f;
            float m = snap + b + woosh + sting;
            d[i] = (float)Math.Tanh(m * 1.5);
        }
        return d;
    }

    private static float[] Heal(int seed)
    {
        float[] d = Buffer(0.9f);
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Heal uses no noise, so its samples do not depend on randomness.
            float env = Env(t, 0.06f, 4f);
            // A 9 Hz tremolo between 0.6 and 1.0.
            float flutter = 0.8f + 0.2f * Mathf.Sin(2f * Mathf.PI * 9f * t);
            d[i] = (Mathf.Sin(2f * Mathf.PI * 1046.5f * t)
                    + 0.6f * Mathf.Sin(2f * Mathf.PI * 1568f * t)
                    + 0.3f * Mathf.Sin(2f * Mathf.PI * 2093f * t)) * env * flutter;
        }
        return d;
    }

    private static float[] Tear(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(2.6f);
        Biquad f = new Biquad();
        OnePole lp = new OnePole();
        float ph = 0f, drone = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Rising rip.
            float rip = f.BandPass(Noise(r), Mathf.Lerp(250f, 7000f, Mathf.Clamp01(t / 0.22f)), 2f)
                        * Env(t, 0.01f, 4f) * 2.2f;
            // Impact.
            ph += 2f * Mathf.PI * Mathf.Lerp(60f, 28f, Mathf.Clamp01(t / 1.2f)) / Rate;
            // Silent until 0.15 s; the envelope is then measured from that moment, so the impact
            // hits with its own attack.
            float impact = Mathf.Sin(ph) * Env(Mathf.Max(0f, t - 0.15f), 0.01f, 1.4f)
                           * (t > 0.15f ? 1.2f : 0f);
            drone += 2f * Mathf.PI * 3150f / Rate;
            float collapse = Mathf.Sin(drone) * Env(t, 0.002f, 2f) * 0.18f;
            // The air layer also starts its envelope at 0.15 s.
            float air = lp.Low(Noise(r), 600f) * Env(Mathf.Max(0f, t - 0.15f), 0.01f, 1.8f) * 2f;
            d[i] = (float)Math.Tanh((rip + impact + collapse + air) * 1.4);
        }
        return d;
    }

    private static float[] Chant(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(1.7f);
        OnePole lp = new OnePole();
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Reaches full level at 1.4 s, starting from a floor of 0.2.
            float swell = Mathf.Clamp01(t / 1.4f);
            float sig = Mathf.Sin(2f * Mathf.PI * 98f * t)
                        + 0.5f * Mathf.Sin(2f * Mathf.PI * 147f * t)
                        + 0.25f * Mathf.Sin(2f * Mathf.PI * 196f * t + 0.3f);
            float air = lp.Low(Noise(r), 900f) * 1.5f;
            // The last 0.1 s fades linearly to zero.
            d[i] = (sig * 0.6f + air) * (0.2f + 0.8f * swell) * Mathf.Clamp01((1.7f - t) / 0.1f);
        }
        return d;
    }

    private static float[] Eat(int seed)
    {
        System.Random r = new System.Random(seed);
        float[] d = Buffer(1.1f);
        OnePole lp = new OnePole();
        Biquad f = new Biquad();
        float ph = 0f;
        for (int i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            // Three swallow clicks (wet bursts).
            float clicks = 0f;
            // Clicks start at 0.05, 0.27 and 0.49 s and last 0.12 s each. The windows never
            // overlap, so one filter can be shared among them.
            for (int c = 0; c < 3; c++)
            {
                float u = t - 0.05f - c * 0.22f;
                if (u >= 0f && u < 0.12f)
                    clicks += f.BandPass(Noise(r) * (r.NextDouble() < 0.08 ? 3f : 1f), 1800f, 0.6f)
                              * Env(u, 0.002f, 30f) * 2f;
            }
            // A choked groan under it.
            float wobble = 1f + 0.06f * Mathf.Sin(2f * Mathf.PI * 6f * t);
            // Pitch wobbles ±6% around 72 Hz at 6 Hz; the phase is accumulated so the wobble stays
            // continuous.
            ph += 2f * Mathf.PI * 72f * wobble / Rate;
            float groan = (Mathf.Sin(ph) + 0.5f * Mathf.Sin(ph * 2f) + 0.3f * Mathf.Sign(Mathf.Sin(ph)))
                          * 0.35f * Mathf.Clamp01((t - 0.5f) / 0.15f) * Mathf.Clamp01((1.1f - t) / 0.3f);
            // Noise shaped by the groan itself, so it appears only while the groan sounds.
            float body = lp.Low(Noise(r), 400f) * groan * 2f;
            d[i] = clicks + groan + body;
        }
        return d;
    }
}
