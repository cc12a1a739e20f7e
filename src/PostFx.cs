/*
 * Drives one global HDRP Volume for two timed screen effects: a slow darkening while charging and
 * a brief bright flash with bloom and colour split on impact. The volume is built lazily by the
 * first Inhale or Punch; Tick must then run every frame to advance both timers and write the
 * blended values. When neither effect is active, the volume's weight is zero. A failed build is
 * remembered, and both effects stay off from then on.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SukunaMod
{
    // 화면 연출: 전역 HDRP Volume 하나로 노출 어둡게/밝게 + 블룸 + 색수차.
    public static class PostFx
    {
        private static Volume volume;
        private static Bloom bloom;
        private static ColorAdjustments color;
        private static ChromaticAberration chroma;
        private static bool failed;
        private static float dim, punch;
        /// <summary>
        /// Ages start past their durations, so both effects begin idle.
        /// </summary>
        private static float dimTime = 1f, dimAge = 99f, punchAge = 99f;
        private const float PunchTime = 0.30f;

        // 충전 중: 화면을 서서히 어둡게
        public static void Inhale(float strength, float seconds)
        {
            if (!Plugin.Instance.FugaScreenEffects.Value || !Build()) return;
            dim = Mathf.Clamp01(strength);
            dimTime = Mathf.Max(0.1f, seconds);
            dimAge = 0f;
        }

        // 충격: 짧은 섬광, 어둡게 하기는 끝낸다
        public static void Punch(float strength)
        {
            if (!Plugin.Instance.FugaScreenEffects.Value || !Build()) return;
            // A new punch during an active flash keeps the stronger of the old and new strengths
            // instead of restarting weaker.
            punch = Mathf.Max(Mathf.Clamp01(strength), punchAge < PunchTime ? punch : 0f);
            punchAge = 0f;
            // Pushing the dim age past any duration ends the darkening at once.
            dimAge = 99f;
        }

        public static void Tick()
        {
            if (volume == null) return;
            float exposure = 0f, blaze = 0f, split = 0f;
            // Darkening grows quadratically: with dim 1 over 2 s, at 1 s k = 0.5 gives −0.4 EV.
            // Once the age reaches the duration the branch stops contributing, so exposure snaps
            // back to 0.
            if (dimAge < dimTime)
            {
                dimAge += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(dimAge / dimTime);
                exposure -= 1.6f * dim * k * k;
            }
            // The flash rises over the first 15% of 0.30 s, then falls quadratically to zero. At k
            // = 0.5 the curve is about 0.35, giving +0.76 EV at full strength. The branch runs
            // until 0.5 s, but the curve is already 0 after 0.30 s.
            if (punchAge < 0.5f)
            {
                punchAge += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(punchAge / PunchTime);
                float curve = k < 0.15f ? k / 0.15f : Mathf.Pow(1f - (k - 0.15f) / 0.85f, 2f);
                exposure += 2.2f * punch * curve;
                blaze = punch * curve;
                split = punch * curve;
            }
            // With no effect active, the volume is weighted out entirely and its parameters are
            // left as they were.
            bool on = exposure != 0f || blaze > 0f;
            volume.weight = on ? 1f : 0f;
            if (!on) return;
            color.postExposure.value = exposure;
            bloom.intensity.value = Mathf.Clamp01(0.15f + 0.85f * blaze);
            chroma.intensity.value = Mathf.Clamp01(split);
        }

        /// <summary>
        /// The holder survives scene loads. Priority 200 lets it override other global volumes. Any
        /// exception sets the failure flag, so the build is never retried.
        /// </summary>
        private static bool Build()
        {
            if (volume != null) return true;
            if (failed) return false;
            try
            {
                GameObject holder = new GameObject("SukunaPostFx");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                HUDManager hud = HUDManager.Instance;
                if (hud != null && hud.flashbangScreenFilter != null)
                    holder.layer = hud.flashbangScreenFilter.gameObject.layer;
                volume = holder.AddComponent<Volume>();
                volume.isGlobal = true;
                volume.priority = 200f;
                volume.weight = 0f;
                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                // Each parameter that Tick writes also has its override turned on; without this,
                // the values set in Tick would not apply.
                bloom = profile.Add<Bloom>(true);
                color = profile.Add<ColorAdjustments>(true);
                chroma = profile.Add<ChromaticAberration>(true);
                color.postExposure.overrideState = true;
                bloom.intensity.overrideState = true;
                chroma.intensity.overrideState = true;
                volume.sharedProfile = profile;
                Plugin.Trace(string.Format("post fx built on layer {0}", holder.layer));
                return true;
            }
            catch (Exception e)
            {
                failed = true;
                Plugin.Trace("post fx FAILED: " + e.Message);
                return false;
            }
        }
    }
}
