/*
 * Builds every blast sound in code: seven mono clips from seeded noise and oscillators, normalized
 * to the same peak. Play then layers them at a blast by spawning short-lived AudioSource objects.
 * Init must run first; until then the clips are null, and Layer and Spawn return null without
 * playing anything. Play chooses layers, volumes and low-pass cutoffs from charge, distance, line
 * of sight and indoors. Layer places, filters, delays and times the destruction of each sound, and
 * Spawn builds the object that holds it. SoundFade reduces a layer's volume once its set time has
 * passed.
 */
using System;
using UnityEngine;

namespace SukunaMod
{
    // 충격음 합성 — 음원 파일 없이 전부 코드로 만든다: 슬램, 포효, 저음, 잔해, 후풍, 크랙.
    public static class NukeSound
    {
        /// <summary>
        /// Used both as the clip sample rate and in the time and filter-coefficient arithmetic, so
        /// all synthesis assumes this rate.
        /// </summary>
        private const int Rate = 44100;
        private static AudioClip slam, roar, sub, debris, afterwind, crack, whipCrack;

        /// <summary>
        /// Roar and rumble lengths come from config, clamped to 2–15 s and 3–20 s. The two cracks
        /// differ in length and in seed, so their noise differs.
        /// </summary>
        public static void Init()
        {
            slam = Make("SukunaNukeSlam", Slam());
            roar = Make("SukunaNukeRoar", Roar(Mathf.Clamp(Plugin.Instance.FugaRoarSeconds.Value, 2f, 15f)));
            sub = Make("SukunaNukeSub", Sub(Mathf.Clamp(Plugin.Instance.FugaRumbleSeconds.Value, 3f, 20f)));
            debris = Make("SukunaNukeDebris", Debris());
            afterwind = Make("SukunaNukeAfterwind", Afterwind());
            crack = Make("SukunaNukeCrack", Crack(0.4f, 1));
            whipCrack = Make("SukunaWhipCrack", Crack(0.18f, 2));
        }

        /// <summary>
        /// Charge is used through Lerp, so it acts as if clamped to 0–1. A zero volume setting
        /// silences everything.
        /// </summary>
        public static void Play(Vector3 point, float charge, float distance, bool lineOfSight, bool indoors)
        {
            float mix = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value);
            if (mix <= 0f) return;

            // 들리는 범위는 충전량을 따른다
            float range = Mathf.Lerp(90f, Mathf.Max(100f, Plugin.Instance.FugaRumbleRange.Value), charge);

            // Hearing range is 90 m at charge 0 and the configured range, at least 100 m, at
            // charge 1.
            if (distance > range) return;

            float far = Mathf.Clamp01(distance / range);
            float sight = lineOfSight ? 1f : 0f;
            // With line of sight the cutoff falls from 18 kHz near the blast to 1.2 kHz at the
            // edge of range (sqrt makes it drop early, e.g. far 0.25 gives about 9.6 kHz).
            // Without line of sight it is always 300 Hz.
            float cutoff = Mathf.Lerp(Mathf.Lerp(18000f, 1200f, Mathf.Sqrt(far)), 300f, 1f - sight);
            // Sets the roar layer's length: 2 s at charge 0, the configured roar seconds at charge
            // 1.
            float roarLength = Mathf.Lerp(2f, Plugin.Instance.FugaRoarSeconds.Value, charge);
            // Below charge 0.35, only the crack, slam and roar play.
            bool mighty = charge >= 0.35f;

            // 크랙 — 45m 밖에서는 섞이지 않음
            if (distance < 45f)
                Layer(crack, point, distance, mix * Mathf.Lerp(0.5f, 0.9f, charge) * (1f - distance / 45f),
                    0f, 99999f, 1f);
            // Example for the slam at charge 1 and far 0.5: volume is mix × 1 × 0.675 and pitch is
            // 0.9. At charge 0 the pitch is 1.25.
            Layer(slam, point, distance, mix * Mathf.Lerp(0.55f, 1f, charge) * Mathf.Lerp(1f, 0.35f, far),
                0f, cutoff, Mathf.Lerp(1.25f, 0.9f, charge));
            // Passing a length makes Layer attach a fade, so the roar ends at roarLength even if
            // the clip is longer.
            Layer(roar, point, distance, mix * Mathf.Lerp(0.4f, 0.85f, charge) * Mathf.Lerp(1f, 0.25f, far),
                0.04f, cutoff * 0.8f, 1f, roarLength);
            if (!mighty) return;
            // A cutoff of 99999 is above Layer's 20 kHz threshold, so the rumble is never
            // low-passed.
            Layer(sub, point, distance, mix * charge * Mathf.Lerp(1f, 0.55f, far), 0.08f, 99999f, 1f);
            if (distance < 60f)
                Layer(debris, point, distance, mix * 0.5f * charge * (1f - distance / 60f), 0.7f, cutoff, 1f);
            if (distance < 120f)
                Layer(afterwind, point, distance, mix * 0.45f * charge * (1f - distance / 120f), 1.3f, cutoff, 1f);

            // 실내: 벽의 잔향 — 점점 약해지며 되풀이되는 슬램
            if (indoors)
            {
                // Five echoes, each 0.7 times as loud as the one before (the fifth is about 0.084
                // × mix × charge). They start 0.11 s to 0.47 s after the blast plus up to 0.04 s
                // of jitter, and pitch rises from 1.4 to 1.8. Each echo carries its own Cave
                // reverb filter.
                for (int i = 0; i < 5; i++)
                {
                    AudioSource s = Layer(slam, point, distance, mix * 0.35f * charge * Mathf.Pow(0.7f, i),
                        0.11f + 0.09f * i + UnityEngine.Random.Range(0f, 0.04f), cutoff, 1.4f + 0.1f * i);
                    if (s != null)
                    {
                        var reverb = s.gameObject.AddComponent<AudioReverbFilter>();
                        reverb.reverbPreset = AudioReverbPreset.Cave;
                    }
                }
            }
            else
            {
                // 야외: 포효의 여운 — 세 번 되풀이
                float[] offsets = { 0.9f, 1.9f, 3.2f };
                // Three roar tails at 0.9, 1.9 and 3.2 s. Volumes are 0.5, 0.37 and 0.24 × mix ×
                // charge, pitch falls from 0.75 to 0.65, each is cut off at 500 Hz at most, and
                // each fades within 2.5 s.
                for (int i = 0; i < offsets.Length; i++)
                    Layer(roar, point, distance, mix * charge * (0.5f - 0.13f * i), offsets[i],
                        Mathf.Min(cutoff, 500f), 0.75f - 0.05f * i, 2.5f);
            }
        }

        // 화살이 지나칠 때의 채찍 소리
        public static void WhipCrack(Vector3 position, float charge)
        {
            // Volume ranges from 0.3 × mix at charge 0 to 0.8 × mix at charge 1, audible 2–40 m
            // away. Spawn returns null before Init has run.
            float mix = Mathf.Clamp01(Plugin.Instance.FugaVolume.Value);
            AudioSource s = Spawn(whipCrack, position, mix * Mathf.Lerp(0.3f, 0.8f, charge), 2f, 40f);
            if (s != null) s.Play();
        }

        // 레이어 배치: 60m 밖은 청자 위치로 끌어당긴다
        private static AudioSource Layer(AudioClip clip, Vector3 point, float distance, float volume,
            float delay, float cutoff, float pitch, float? seconds = null)
        {
            // Near-silent layers are skipped, which is also how a zero charge drops the
            // charge-scaled layers.
            if (clip == null || volume <= 0.001f) return null;
            Vector3 listener = Listener(point);
            bool near = distance < 60f;
            // Blasts 60 m or more away are replayed 4 m from the listener, in the blast's
            // direction, so they stay audible. If the listener is at the point itself, the
            // direction is zero and the origin is the listener.
            Vector3 origin = near ? point : listener + (point - listener).normalized * 4f;
            AudioSource source = Spawn(clip, origin, volume, near ? 12f : 1f, near ? 120f : 600f);
            if (source == null) return null;
            if (!near) source.spatialBlend = 0.5f; // 먼 곳: 방향은 들리되 반쯤만 공간화
            source.pitch = pitch;
            // Only a real cutoff adds a filter; callers pass 99999 to skip it.
            if (cutoff < 20000f)
            {
                var filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = cutoff;
            }
            if (delay > 0f) source.PlayDelayed(delay); else source.Play();
            // Raising pitch plays the clip faster, so the clip length is divided by pitch (floored
            // at 0.1). Example: the 1.2 s slam at pitch 1.4 lasts about 0.86 s, plus its delay.
            float life = (seconds ?? clip.length / Mathf.Max(0.1f, pitch)) + delay;
            // Fading starts at 60% of the given length and takes the remaining 40%; a 2.5 s roar
            // fades from delay + 1.5 s to delay + 2.5 s.
            if (seconds != null)
            {
                var fade = source.gameObject.AddComponent<SoundFade>();
                fade.Set(delay + seconds.Value * 0.6f, seconds.Value * 0.4f);
            }
            // Spawn has already scheduled a longer timer of three clip lengths plus 1 s; this one
            // is usually the earlier of the two.
            UnityEngine.Object.Destroy(source.gameObject, life + 0.5f);
            return source;
        }

        /// <summary>
        /// Uses the active camera as the listener. Without one, the fallback makes far layers sit
        /// at the blast point itself.
        /// </summary>
        private static Vector3 Listener(Vector3 fallback)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null)
                return StartOfRound.Instance.activeCamera.transform.position;
            return fallback;
        }

        /// <summary>
        /// Creates a fully 3D, linear-rolloff source with Unity's doppler turned off, but does not
        /// start it; callers call Play or PlayDelayed. The destroy timer removes holders that
        /// nothing else cleans up.
        /// </summary>
        private static AudioSource Spawn(AudioClip clip, Vector3 position, float volume, float minDistance, float maxDistance)
        {
            if (clip == null) return null;
            GameObject holder = new GameObject("SukunaNukeSound");
            holder.transform.position = position;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = minDistance;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.playOnAwake = false;
            UnityEngine.Object.Destroy(holder, clip.length * 3f + 1f);
            return source;
        }

        /// <summary>
        /// An all-zero buffer is left as it is rather than divided by zero. The clip is mono and
        /// not streamed.
        /// </summary>
        private static AudioClip Make(string name, float[] data)
        {
            // 피크 정규화 — 합성 방식이 달라도 같은 피크 세기가 되게 한다
            float peak = 0f;
            for (int i = 0; i < data.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            if (peak > 0f)
                for (int i = 0; i < data.Length; i++) data[i] *= 0.85f / peak;
            AudioClip clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Coefficient for a one-pole low-pass y += K·(x − y). K(150) ≈ 0.021 at this rate.
        /// Subtracting a lower-cutoff stage from a higher one gives the band-pass used by the roar,
        /// debris, wind and crack.
        /// </summary>
        private static float K(float hz) { return 1f - Mathf.Exp(-2f * Mathf.PI * hz / Rate); }
        /// <summary>
        /// Rises from 0 and reaches about 0.63 after one time constant.
        /// </summary>
        private static float Attack(float t, float time) { return 1f - Mathf.Exp(-t / time); }
        /// <summary>
        /// Returns 0 for negative time.
        /// </summary>
        private static float Decay(float t, float time) { return t < 0f ? 0f : Mathf.Exp(-t / time); }
        /// <summary>
        /// Stays at 1 until the last fade seconds, then falls linearly to 0; for the slam (1.2 s,
        /// fade 0.2 s) that is from 1.0 s on.
        /// </summary>
        private static float Tail(float t, float length, float fade) { return Mathf.Clamp01((length - t) / fade); }

        // 1) 슬램 — 저역 스윕 타격 + 노이즈 크랙
        private static float[] Slam()
        {
            // The fixed seed makes each call produce the same waveform.
            System.Random rand = new System.Random(21);
            float length = 1.2f;
            float[] data = new float[(int)(length * Rate)];
            float phase = 0f, crackLow = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // The frequency glides from 60 Hz at the start toward 40 Hz as Decay shrinks.
                // Accumulating phase, instead of computing sin(f·t), keeps the wave continuous
                // while f changes.
                phase += 2f * Mathf.PI * Mathf.Lerp(40f, 60f, Decay(time, 0.12f)) / Rate;
                crackLow += K(150f) * (noise - crackLow);
                float thump = Mathf.Sin(phase) * Attack(time, 0.004f) * Decay(time, 0.35f);
                float crack = crackLow * 4f * Attack(time, 0.002f) * Decay(time, 0.12f);
                // Tanh soft-clips the sum of the thump and the crack before the end-of-clip ramp.
                data[t] = (float)Math.Tanh(1.6f * (thump + crack)) * Tail(time, length, 0.2f);
            }
            return data;
        }

        // 2) 포효 — 필터 노이즈의 울림 + 불길 버스트
        private static float[] Roar(float length)
        {
            System.Random rand = new System.Random(22);
            float[] data = new float[(int)(length * Rate)];
            float growl1 = 0f, growl2 = 0f;
            float lowpass = 0f, highpass = 0f;
            float flame = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // Two cascaded low-passes at 400 Hz and 220 Hz give the growl body, and the darker
                // second stage is weighted heavier.
                growl1 += K(400f) * (noise - growl1);
                growl2 += K(220f) * (growl1 - growl2);
                float body = (growl1 * 0.6f + growl2 * 2.2f) * Attack(time, 0.08f) * Decay(time, length * 0.35f);
                // Bursts trigger about 90 times per second at the start, thinning as Decay falls.
                // Each burst then shrinks by 0.992 per sample, halving in about 86 samples (about
                // 2 ms).
                if (rand.NextDouble() < 90.0 * Decay(time, length * 0.3f) / Rate) flame = 1f;
                flame *= 0.992f;
                lowpass += K(5000f) * (noise - lowpass);
                highpass += K(1500f) * (lowpass - highpass);
                // The burst is band-limited noise between the 1500 Hz and 5000 Hz stages.
                float burst = (lowpass - highpass) * flame * 1.8f;
                data[t] = (float)Math.Tanh(1.3f * (body + burst)) * Tail(time, length, 1f);
            }
            return data;
        }

        // 3) 저음 울림 — 낮은 드론 + 깊은 노이즈
        private static float[] Sub(float length)
        {
            System.Random rand = new System.Random(23);
            float[] data = new float[(int)(length * Rate)];
            float phase = 0f, lowpass = 0f, deep = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // The drone glides from 40 Hz down toward 25 Hz with a 2 s time constant.
                phase += 2f * Mathf.PI * Mathf.Lerp(25f, 40f, Decay(time, 2.0f)) / Rate;
                lowpass += K(70f) * (noise - lowpass);
                deep += K(45f) * (lowpass - deep);
                float drone = Mathf.Sin(phase) * Attack(time, 0.05f) * Decay(time, length * 0.3f);
                // Noise through 70 Hz and 45 Hz stages is very quiet, so it is scaled by 16. The
                // sine term adds a slow swell of about 0.5 Hz.
                float bass = deep * 16f * Attack(time, 0.2f) * Decay(time, length * 0.35f) * (1f + 0.3f * Mathf.Sin(time * 3.1f));
                data[t] = (float)Math.Tanh(1.4f * (drone + bass)) * Tail(time, length, 1.5f);
            }
            return data;
        }

        // 4) 잔해 — 점점 드물어지는 틱 소리
        private static float[] Debris()
        {
            System.Random rand = new System.Random(24);
            float length = 3.0f;
            float[] data = new float[(int)(length * Rate)];
            float popLevel = 0f;
            float lowpass = 0f, highpass = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // Pops start at about 40 per second and thin out with a 1.1 s time constant. Each
                // pop starts between 0.3 and 1.0 and halves in about 173 samples (about 4 ms) at
                // 0.996 per sample.
                if (rand.NextDouble() < 40.0 * Decay(time, 1.1f) / Rate) popLevel = 0.3f + (float)rand.NextDouble() * 0.7f;
                popLevel *= 0.996f;
                lowpass += K(4500f) * (noise - lowpass);
                highpass += K(900f) * (lowpass - highpass);
                data[t] = (lowpass - highpass) * popLevel * Tail(time, length, 0.5f);
            }
            return data;
        }

        // 5) 후풍 — 5초 동안 이어지는 바람
        private static float[] Afterwind()
        {
            System.Random rand = new System.Random(25);
            float length = 5.0f;
            float[] data = new float[(int)(length * Rate)];
            float gust = 0f, low = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                // The cutoff sweeps between 500 and 800 Hz at 1.3 rad/s. Subtracting the 250 Hz
                // stage below leaves a moving band.
                gust += K(Mathf.Lerp(500f, 800f, 0.5f + 0.5f * Mathf.Sin(time * 1.3f))) * (noise - gust); // 바람의 흔들림
                low += K(250f) * (gust - low);
                // The slow attack and 1.8 s decay make the wind swell in over about a second, then
                // die away.
                float envelope = Attack(time, 1f) * Decay(time, 1.8f) * 2.4f;
                data[t] = (gust - low) * envelope * Tail(time, length, 1f);
            }
            return data;
        }

        // 6) 크랙 — 짧은 고역 노이즈 파열음
        private static float[] Crack(float length, int seed)
        {
            // The offset seed keeps each crack length on its own noise.
            System.Random rand = new System.Random(26 + seed);
            float[] data = new float[(int)(length * Rate)];
            float highpass = 0f, glass = 0f;
            for (int t = 0; t < data.Length; t++)
            {
                float time = t / (float)Rate;
                float noise = (float)(rand.NextDouble() * 2.0 - 1.0);
                highpass += K(7000f) * (noise - highpass);
                glass += K(900f) * (highpass - glass);
                // The decay time is 15% of the length: 0.06 s for the 0.4 s crack and 0.027 s for
                // the 0.18 s whip crack. Tanh with gain 2.5 hardens the transient.
                data[t] = (float)Math.Tanh(2.5f * (highpass - glass) * Attack(time, 0.0008f) * Decay(time, length * 0.15f)) * Tail(time, length, 0.05f);
            }
            return data;
        }
    }

    // 음원을 일정 시간 뒤부터 서서히 줄이는 컴포넌트
    public class SoundFade : MonoBehaviour
    {
        private AudioSource source;
        private float start, fade, age;
        private float volume;
        /// <summary>
        /// Needs the AudioSource to exist already: the starting volume is captured here and all
        /// fading scales from it. The fade length is floored at 0.05 s to avoid dividing by zero.
        /// </summary>
        public void Set(float startAfter, float fadeSeconds)
        {
            source = GetComponent<AudioSource>();
            volume = source != null ? source.volume : 0f;
            start = startAfter;
            fade = Mathf.Max(0.05f, fadeSeconds);
        }
        private void Update()
        {
            if (source == null) return;
            // Unscaled time keeps the fade running when the game's time scale is zero. Age is
            // counted from the first Update, not from the moment Set is called.
            age += Time.unscaledDeltaTime;
            if (age < start) return;
            float k = Mathf.Clamp01((age - start) / fade);
            source.volume = volume * (1f - k);
            // Stopping at full fade frees the source before its holder is destroyed.
            if (k >= 1f) source.Stop();
        }
    }
}
