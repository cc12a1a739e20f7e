/*
 * Synthesizes each sound effect at startup from seeded noise and sine oscillators, then plays the
 * results as one-shot or looping 3D sources. Init runs the generators, which return raw float
 * samples at 44.1 kHz. The shared filter and envelope helpers shape those samples, Loop crossfades
 * the two kettle layers, and MakeClip normalizes them and uploads them into the static AudioClip
 * fields. The Play methods read volumes from the plugin config and scale them by charge or
 * distance. They hand the clip to PlayAt, which spawns a self-destroying GameObject routed into
 * the local player's mixer group. Until Init runs, the clip fields are null, so PlayAt and the
 * looping Loop return null and nothing sounds.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace SukunaMod;

/// <summary>
/// Procedurally generated SFX clips - decaying noise with swept filters and
/// sine thuds. No audio files, so the assembly stays self-contained.
/// </summary>
public static class SukunaAudio
{
    /// <summary>
    /// Sample rate shared by every generator, by the filter coefficient math and by
    /// AudioClip.Create. Buffer lengths are computed as seconds times Rate, so changing it changes
    /// clip sizes in samples but not in seconds.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>
    /// Filled once by Init and reused for every play. Each stays null until then.
    /// </summary>
    private static AudioClip dismantle, cleave, boom, launch, gather, crack, deepBoom;
    /// <summary>
    /// Internal so other code can start them through the looping Loop overload. Both are built with
    /// a crossfaded seam.
    /// </summary>
    internal static AudioClip KettleRush, KettleWhistle;

    /// <summary>
    /// Must run before any play call. It allocates every clip's full sample buffer; the 6 s deep
    /// boom alone is 264,600 floats.
    /// </summary>
    public static void Init()
    {
        dismantle = MakeClip("SukunaDismantle", Dismantle());
        cleave = MakeClip("SukunaCleave", Cleave());
        boom = MakeClip("SukunaFugaBoom", Boom());
        launch = MakeClip("SukunaFugaLaunch", Launch());
        gather = MakeClip("SukunaFugaGather", GatherClip());
        crack = MakeClip("SukunaFugaCrack", CrackClip());
        deepBoom = MakeClip("SukunaFugaDeepBoom", DeepBoomClip());
        KettleRush = MakeClip("SukunaKettleRush", Loop(RushClip(), 0.2f));
        KettleWhistle = MakeClip("SukunaKettleWhistle", Loop(WhistleClip(), 0.2f));
    }

    // charge 0 = 0.72x pitch, 1 = the configured top pitch. Anything above
    // 1.3x eases in over the last 40% of the charge.
    internal static float WhistlePitch(float charge)
    {
        // Clamping top to at least 1.3 keeps the added term from going negative. With top 2,
        // charge 0.8 gives Lerp 1.184 plus 0.7 times SmoothStep(0.5) = 0.35, so 1.534. Below
        // charge 0.6 the added term is zero.
        float top = Mathf.Clamp(Plugin.Instance.FugaKettleTopPitch.Value, 1.3f, 3f);
        return Mathf.Lerp(0.72f, 1.3f, charge)
             + (top - 1.3f) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1f, charge));
    }

    public static void Play(SlashKind kind, Vector3 position)
    {
        AudioClip clip = kind == SlashKind.Dismantle ? dismantle : cleave;
        // The slider is clamped to 0..1 before the per-kind factor, so Dismantle tops out at 0.55
        // and Cleave at 0.7.
        float vol = Mathf.Clamp01(Plugin.Instance.SlashVolume.Value) * (kind == SlashKind.Dismantle ? 0.55f : 0.7f);
        PlayAt(clip, position, vol, 3f, 40f);
    }

    public static void PlayBoom(Vector3 position, float charge)
    {
        // A charge of 0 plays at 45% of the configured volume, and a full charge at 100%.
        float vol = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value) * Mathf.Lerp(0.45f, 1f, charge);
        PlayAt(boom, position, vol, 10f, 150f);
    }

    public static void PlayLaunch(Vector3 position, float charge)
    {
        float vol = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value) * Mathf.Lerp(0.35f, 0.6f, charge);
        PlayAt(launch, position, vol, 3f, 40f);
    }

    // Two zones around the listener:
    //   near (< 60u): the boom plays at the impact, with a dry crack on top
    //     inside 45u that fades out with distance
    //   distant: the boom is relayed from just in front of the camera, half
    //     spatial, low-pass filtered harder with distance and without line of
    //     sight, pitched down when charged
    // Strong charges get a second, deep layer in both zones.
    public static void PlayBlast(Vector3 point, float charge, float distance,
        float audibleRange, bool lineOfSight)
    {
        float vol = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value);
        if (vol <= 0f) return;
        // far runs from 0 at the listener to 1 at or beyond the audible range. The Max guards
        // against a zero or tiny range.
        float far = Mathf.Clamp01(distance / Mathf.Max(1f, audibleRange));
        // Higher charge lowers the pitch, from 1.15 at charge 0 to 0.78 at full charge.
        float pitch = Mathf.Lerp(1.15f, 0.78f, charge);
        // cannon stays 0 up to charge 0.4 and ramps to 1 at full charge. For example, charge 0.7
        // gives 0.5, so the deep layer plays at half volume.
        float cannon = Mathf.Clamp01((charge - 0.4f) / 0.6f);
        
        // At 30 units with full charge, the crack plays at 0.7 times (1 - 30/45), about 23% of
        // volume. It reaches zero at 45.
        if (distance < 45f)
        {
            PlayAt(crack, point,
                vol * Mathf.Lerp(0.35f, 0.7f, charge) * (1f - distance / 45f),
                4f, 45f);
        }
        
        if (distance < 60f)
        {
            SetPitch(PlayAt(boom, point, vol * Mathf.Lerp(0.45f, 1f, charge), 10f, 60f), pitch);
            if (cannon > 0f) PlayAt(deepBoom, point, vol * cannon, 15f, 80f);
            // Near blasts return here, so the relayed layers below never double up with the
            // positional ones.
            return;
        }
        // Without an active camera the relay falls back to the impact point itself. dir then
        // becomes zero and the sound plays at the point.
        Vector3 from = (StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null)
            ? StartOfRound.Instance.activeCamera.transform.position : point;
        Vector3 dir = (point - from).normalized;
        // Cutoff falls from 3000 Hz at the listener to 250 Hz at the range edge and is halved when
        // blocked. For example, far 0.5 without sight gives 1625 Hz, then 812.5 Hz.
        float cutoff = Mathf.Lerp(3000f, 250f, far) * (lineOfSight ? 1f : 0.5f);
        

        // The relay source sits 4 units toward the blast, and with a 1-to-500 rolloff the distance
        // attenuation is slight. Loudness instead comes from the far term, which drops the boom to
        // 30% at the range edge.
        Distant(PlayAt(boom, from + dir * 4f,
            vol * Mathf.Lerp(0.4f, 1f, charge) * Mathf.Lerp(1f, 0.3f, far),
            1f, 500f), cutoff, pitch);
        if (cannon > 0f)
            Distant(PlayAt(deepBoom, from + dir * 4f,
                vol * cannon * Mathf.Lerp(1f, 0.45f, far), 1f, 500f), cutoff, 1f);
        
    }

    private static void SetPitch(AudioSource source, float pitch)
    {
        // PlayAt returns null for a missing clip or zero volume, hence the guard.
        if (source != null) source.pitch = pitch;
    }

    private static void Distant(AudioSource source, float cutoff, float pitch)
    {
        if (source == null) return;
        // The source is half 2D and half 3D. The filter is added to the source's own temporary
        // GameObject, so it goes away with it when PlayAt's timed destroy fires.
        source.spatialBlend = 0.5f;
        source.pitch = pitch;
        source.gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = cutoff;
    }

    public static void PlayGather(Vector3 position, float charge, float seconds)
    {
        float vol = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value) * Mathf.Lerp(0.3f, 0.55f, charge);
        // The 0.6 s clip over a 1.2 s cook gives pitch 0.5. Cooks shorter than 0.2 s hit the 3x
        // cap, and a zero or negative time is treated as 0.1 s before clamping.
        AudioSource src = PlayAt(gather, position, vol, 5f, 80f);
        // The swell stretches to the full cook so the gather sound lands on it.
        if (src != null && gather != null)
            src.pitch = Mathf.Clamp(gather.length / Mathf.Max(0.1f, seconds), 0.5f, 3f);
    }

    private static AudioSource PlayAt(AudioClip clip, Vector3 position, float volume,
        float minDistance, float maxDistance)
    {
        // Callers rely on this null return for muted sounds and for clips Init has not built yet.
        if (clip == null || volume <= 0f) return null;
        // Each play gets its own GameObject, so overlapping sounds never cut each other off.
        GameObject go = new("SukunaSound") { transform = { position = position } };
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        // Fully 3D with linear rolloff: full volume inside minDistance and silent past
        // maxDistance. Doppler is off, so motion does not bend the pitch.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = minDistance;
        src.maxDistance = maxDistance;
        src.dopplerLevel = 0f;
        src.volume = volume;
        // Route into the same mixer group as the local player's movement audio.
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && local.movementAudio != null)
            src.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
        src.Play();
        // The lifetime is twice the clip length plus 0.1 s. That covers playback at pitches down
        // to 0.5, the lowest PlayGather sets.
        UnityEngine.Object.Destroy(go, clip.length * 2f + 0.1f);
        return src;
    }

    // A gapless looping voice parented so it follows its source.
    internal static AudioSource Loop(AudioClip clip, Transform parent, float maxDistance)
    {
        // Otherwise the source starts playing at zero volume, so the caller must raise it. Nothing
        // here destroys the voice; it lives until it or its parent is destroyed.
        if (clip == null || parent == null) return null;
        GameObject go = new("SukunaLoop");
        // Passing false as the second argument places the voice exactly at the parent's origin.
        go.transform.SetParent(parent, false);
        AudioSource src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = true;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 2f;
        src.maxDistance = maxDistance;
        src.dopplerLevel = 0f;
        src.volume = 0f;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && local.movementAudio != null)
            src.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
        src.Play();
        return src;
    }

    // Crossfades the clip's tail over its head so it loops without a seam.
    private static float[] Loop(float[] data, float fadeSeconds)
    {
        // The fade is 0.2 s, capped at a third of the clip. A 2.2 s clip of 97,020 samples gives a
        // fade of 8,820 and a result of 88,200 samples.
        int fade = Mathf.Min((int)(fadeSeconds * Rate), data.Length / 3);
        int n = data.Length - fade;
        float[] result = new float[n];
        for (int i = 0; i < n; i++)
            result[i] = data[i];
        for (int i = 0; i < fade; i++)
        {
            float t = i / (float)fade;
            // The head fades in while the tail past n fades out. result[0] equals data[n], so
            // wrapping from result[n-1] = data[n-1] continues the original waveform without a
            // jump.
            result[i] = data[i] * t + data[n + i] * (1f - t);
        }
        return result;
    }

    private static float[] RushClip()
    {
        // A fixed seed makes the clip identical on every run.
        System.Random rng = new(8);
        float[] data = new float[(int)(2.2f * Rate)];
        float l1 = 0f, l2 = 0f, hp = 0f, crackEnv = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float white = (float)(rng.NextDouble() * 2 - 1);
            // Subtracting the 250 Hz low-pass from the 1400 Hz one leaves a band of roughly 250 to
            // 1400 Hz of rushing noise.
            l1 += Coefficient(1400f) * (white - l1);
            l2 += Coefficient(250f) * (l1 - l2);
            if (rng.NextDouble() < 18.0 / Rate)   // ~18 crackles a second
                crackEnv = 1f;
            // Multiplying by 0.9985 each sample decays a crackle to 1/e in about 667 samples,
            // roughly 15 ms.
            crackEnv *= 0.9985f;
            hp += Coefficient(500f) * (white - hp);
            // The crackle layer is the 500 Hz low-passed noise gated by crackEnv, laid over the
            // band-passed rush.
            data[i] = (l1 - l2) * 0.7f + hp * crackEnv * 1.5f;
        }
        return data;
    }

    private static float[] WhistleClip()
    {
        System.Random rng = new(9);
        float[] data = new float[(int)(2.2f * Rate)];

        // A steady tone beating against a slightly detuned partner, an octave
        // above it, a 5.5 Hz vibrato and a band of hiss.
        const float tone = 1850f, beat = 1873f;
        // k is the vibrato's angular rate. mult swings each frequency by 0.4%, about 7.4 Hz at
        // 1850 Hz.
        const float k = 2 * Mathf.PI * 5.5f;
        float phase = 0f, beatPhase = 0f, octavePhase = 0f, noiseHp = 0f, noiseHp2 = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float mult = 1f + 0.004f * Mathf.Sin(k * t);    // lungs wobbling on a rebreath
            // Phases accumulate per sample rather than computing sin(2πft), so the vibrato bends
            // frequency without phase jumps. The 1850 and 1873 Hz tones beat 23 times a second.
            phase += 2 * Mathf.PI * tone * mult / Rate;
            beatPhase += 2 * Mathf.PI * beat * mult / Rate;
            octavePhase += 2 * Mathf.PI * 2 * tone * mult / Rate;
            float white = (float)(rng.NextDouble() * 2 - 1);
            noiseHp += Coefficient(2600f) * (white - noiseHp);
            // noiseHp minus noiseHp2 band-passes the hiss to roughly 1300 to 2600 Hz.
            noiseHp2 += Coefficient(1300f) * (noiseHp - noiseHp2);
            data[i] = Mathf.Sin(phase) * 0.5f + Mathf.Sin(beatPhase) * 0.35f
                  + Mathf.Sin(octavePhase) * 0.08f + (noiseHp - noiseHp2) * 0.5f;
        }
        return data;
    }

    private static float[] DeepBoomClip()
    {
        System.Random rng = new(10);
        float[] data = new float[(int)(6f * Rate)];
        float l1 = 0f, l2 = 0f, phase = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(90f) * (white - l1);
            l2 += Coefficient(60f) * (l1 - l2);
            // The sine starts at 47 Hz and sinks toward 22 Hz with a 0.6 s time constant.
            phase += 2 * Mathf.PI * (22f + 25f * Decay(t, 0.6f)) / Rate;
            float thud = Mathf.Sin(phase) * Attack(t, 0.03f) * Decay(t, 2.0f);
            float rumble = l2 * 14f * Attack(t, 0.15f) * Decay(t, 2.4f);
            // tanh soft-saturates the sum of thud and rumble, keeping samples within ±1.
            data[i] = (float)Math.Tanh(1.4f * (thud + rumble));
        }
        return data;
    }

    private static AudioClip MakeClip(string name, float[] data)
    {
        float peak = 0f;
        foreach (float s in data)
            peak = Mathf.Max(peak, Mathf.Abs(s));
        // Scales the loudest sample to 0.8. A silent buffer is left untouched instead of dividing
        // by zero.
        if (peak > 0f)
            for (int i = 0; i < data.Length; i++)
                data[i] *= 0.8f / peak;
        // Creates a mono, non-streamed clip at Rate, then fills it from offset 0.
        AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// This is the smoothing factor of a one-pole low-pass, y += c * (x - y). A 1400 Hz cutoff
    /// gives c ≈ 0.18, and higher cutoffs let more of each new sample through.
    /// </summary>
    private static float Coefficient(float cutoffHz)
        => 1f - Mathf.Exp(-2f * Mathf.PI * cutoffHz / Rate);

    /// <summary>
    /// Rises from 0 toward 1, reaching about 63% after one time constant.
    /// </summary>
    private static float Attack(float t, float time)
        => 1f - Mathf.Exp(-t / time);

    /// <summary>
    /// Returns 0 for negative t, so a layer offset in time stays silent until it starts, as
    /// Cleave's thud does.
    /// </summary>
    private static float Decay(float t, float time)
        => t < 0f ? 0f : Mathf.Exp(-t / time);

    // Panicked sawmill.
    private static float[] Dismantle()
    {
        System.Random rng = new(1);
        float[] data = new float[(int)(0.4f * Rate)];
        float l1 = 0f, l2 = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // Cutoff opens from 2500 to 9000 Hz over the first 0.1 s. The 1800 Hz second stage
            // then removes the low end.
            float cutoff = Mathf.Lerp(2500f, 9000f, Mathf.Clamp01(t / 0.1f));
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(cutoff) * (white - l1);
            l2 += Coefficient(1800f) * (l1 - l2);
            float hiss = (l1 - l2) * Attack(t, 0.002f) * Decay(t, 0.05f);
            // A metallic ring that a filtered-noise clip can not do.
            float ring = Mathf.Sin(2 * Mathf.PI * 3300f * t) * Decay(t, 0.1f) * 0.12f
                + Mathf.Sin(2 * Mathf.PI * 4950f * t) * Decay(t, 0.06f) * 0.07f;
            data[i] = hiss + ring * Attack(t, 0.001f);
        }
        return data;
    }

    // Sub bass whoomp: a falling sine, a low rumble and a noise click.
    private static float[] Boom()
    {
        System.Random rng = new(3);
        float[] data = new float[(int)(3f * Rate)];
        float l1 = 0f, l2 = 0f, hp = 0f, phase = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(220f) * (white - l1);
            l2 += Coefficient(120f) * (l1 - l2);
            hp += Coefficient(900f) * (white - hp);

            // Pitch glides from 78 Hz down to 28 Hz; by 0.5 s it is already near 35 Hz.
            phase += 2 * Mathf.PI * (28f + 50f * Decay(t, 0.25f)) / Rate;
            float thud = Mathf.Sin(phase) * Attack(t, 0.012f) * Decay(t, 0.9f);
            float rumble = l2 * 6f * Attack(t, 0.03f) * Decay(t, 1.1f);
            float click = hp * Attack(t, 0.004f) * Decay(t, 0.12f) * 0.6f;

            // tanh keeps the thud from clipping the way a Mathf.Clamp would.
            data[i] = (float)Math.Tanh(1.2f * (thud + rumble + click));
        }
        return data;
    }

    // A dry, high transient layered over close blasts.
    private static float[] CrackClip()
    {
        System.Random rng = new(6);
        float[] data = new float[(int)(0.35f * Rate)];
        float l1 = 0f, l2 = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(6000f) * (white - l1);
            // The band spans roughly 700 to 6000 Hz. Doubling before tanh lets the transient
            // saturate softly.
            l2 += Coefficient(700f) * (l1 - l2);
            data[i] = (float)Math.Tanh(
                2.0f * (l1 - l2) * Attack(t, 0.001f) * Decay(t, 0.05f));
        }
        return data;
    }

    // Rising howl over 0.6s - the gather clip is stretched to the actual
    // charge time at play.
    private static float[] GatherClip()
    {
        System.Random rng = new(5);
        float[] data = new float[(int)(0.6f * Rate)];
        float l1 = 0f, l2 = 0f, phase = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float u = t / 0.6f;
            float white = (float)(rng.NextDouble() * 2 - 1);
            // Squaring u keeps both the noise cutoff and the sine pitch low for most of the clip
            // and sweeps them up late: 300 to 3000 Hz and 60 to 220 Hz.
            l1 += Coefficient(Mathf.Lerp(300f, 3000f, u * u)) * (white - l1);
            l2 += Coefficient(150f) * (l1 - l2);
            phase += 2 * Mathf.PI * Mathf.Lerp(60f, 220f, u * u) / Rate;
            // The envelope grows as u squared and is pulled to zero over the last 4%. For example,
            // u 0.98 gives 0.96 × 0.5 ≈ 0.48, and the clip ends silent.
            float env = u * u * (1f - Mathf.Clamp01((u - 0.96f) / 0.04f));
            data[i] = ((l1 - l2) * 0.8f + Mathf.Sin(phase) * 0.35f) * env;
        }
        return data;
    }

    // Upward whoosh.
    private static float[] Launch()
    {
        System.Random rng = new(4);
        float[] data = new float[(int)(0.7f * Rate)];
        float l1 = 0f, l2 = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // The upper cutoff rises from 600 to 2500 Hz over 0.25 s while the 250 Hz lower edge
            // stays fixed.
            float cutoff = Mathf.Lerp(600f, 2500f, Mathf.Clamp01(t / 0.25f));
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(cutoff) * (white - l1);
            l2 += Coefficient(250f) * (l1 - l2);
            data[i] = (l1 - l2) * Attack(t, 0.04f) * Decay(t, 0.18f);
        }
        return data;
    }

    // Two quick band-passed noise ticks over a falling sine thud.
    private static float[] Cleave()
    {
        System.Random rng = new(2);
        float[] data = new float[(int)(0.75f * Rate)];
        float l1 = 0f, l2 = 0f, thudPhase = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float white = (float)(rng.NextDouble() * 2 - 1);
            l1 += Coefficient(4500f) * (white - l1);
            l2 += Coefficient(500f) * (l1 - l2);

            float creak = 0f;
            // The ticks start at 0 and 0.1 s and are summed, so the second rides on the first
            // one's tail.
            foreach (float tickStart in new[] { 0f, 0.1f })
            {
                float lt = t - tickStart;
                if (lt >= 0f) creak += Attack(lt, 0.003f) * Decay(lt, 0.07f);
            }

            float ti = t - 0.02f;
            // Before 20 ms, Decay returns 0 and the phase runs at 45 Hz unheard. At 20 ms the thud
            // starts at 115 Hz and falls back toward 45 Hz.
            thudPhase += 2 * Mathf.PI * (45f + 70f * Decay(ti, 0.05f)) / Rate;
            float thud = ti >= 0f
                ? Mathf.Sin(thudPhase) * Attack(ti, 0.004f) * Decay(ti, 0.2f) : 0f;

            data[i] = (float)Math.Tanh(1.4f * ((l1 - l2) * creak + 0.6f * thud));
        }
        return data;
    }
}
