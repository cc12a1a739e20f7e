using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SukunaMod
{
    /// <summary>
    /// A point light for the effects, set in HDRP lumens, that fades out over its life
    /// and is then destroyed. Lingering (tracked) lights are capped in number; the oldest
    /// goes first when the cap is reached.
    /// </summary>
    public class SukunaLight : MonoBehaviour
    {
        HDAdditionalLightData hd;
        Light unityLight;
        float baseIntensity;
        float life;
        float age;
        bool flash;
        bool tracked;

        static readonly List<SukunaLight> lingering = new List<SukunaLight>();

        /// <param name="life">Seconds over which the light fades before it is destroyed; zero or less keeps it until destroyed from outside.</param>
        /// <param name="tracked">False for lights that end themselves (the flash, the gathering light) so they don't count toward or get removed by the fuga's overall cap.</param>
        /// <param name="flash">A short, bright flash: it casts shadows and fades out quickly without flicker.</param>
        public static SukunaLight Create(Transform parent, Vector3 position, Color color, float lumens, float range,
            float life, bool tracked, bool flash = false)
        {
            try
            {
                var go = new GameObject("SukunaLight");
                // The object stays inactive while its components are set up, and only activates
                // once the light and its HD data are fully configured.
                go.SetActive(false);

                if (parent != null)
                {
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = position;
                }
                else
                {
                    go.transform.position = position;
                }

                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = color;
                light.range = range;
                light.shadows = LightShadows.None;

                var hdData = go.AddComponent<HDAdditionalLightData>();

                var sukunaLight = go.AddComponent<SukunaLight>();
                sukunaLight.hd = hdData;
                sukunaLight.unityLight = light;
                sukunaLight.baseIntensity = lumens;
                sukunaLight.life = life;
                sukunaLight.flash = flash;
                sukunaLight.tracked = tracked;

                go.SetActive(true);
                // HD settings are applied after activation, when the HD light data has
                // initialised.
                hdData.affectsVolumetric = true;
                hdData.SetRange(range);
                hdData.SetIntensity(lumens, LightUnit.Lumen);

                // A flash casts its own shadows at a fixed resolution.
                if (flash)
                {
                    try
                    {
                        light.shadows = LightShadows.Hard;
                        hdData.EnableShadows(true);
                        hdData.SetShadowResolutionOverride(true);
                        hdData.SetShadowResolution(512);
                    }
                    catch (System.Exception e)
                    {
                        Plugin.Trace("flash shadows FAILED: " + e.Message);
                    }
                }

                if (tracked)
                {
                    // Entries for lights already destroyed elsewhere are dropped first, so they
                    // don't count toward the cap.
                    lingering.RemoveAll(l => l == null);
                    // The cap is at least 1, so a zero or negative setting cannot make this loop
                    // run forever on an empty list.
                    int cap = System.Math.Max(1, Plugin.Instance.FugaMaxLights.Value);
                    while (lingering.Count >= cap)
                    {
                        // The oldest lights are at the front, so the earliest lingering lights go
                        // first.
                        Destroy(lingering[0].gameObject);
                        lingering.RemoveAt(0);
                    }
                    lingering.Add(sukunaLight);
                }

                return sukunaLight;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Couldn't create a light: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Change this light's intensity after it has been created, for effects that
        /// ramp a light up gradually (see <see cref="FugaDetonation"/>'s gathering
        /// phase, which grows it over its whole charge time instead of starting at
        /// full brightness) rather than fading it out (handled in <see cref="Update"/>,
        /// via <c>age</c> once <c>life</c> is nonzero).
        /// </summary>
        /// <param name="lumens">New HDRP lumen value</param>
        /// <param name="range">New light range in metres</param>
        public void SetIntensity(float lumens, float range)
        {
            if (hd == null)
            {
                return;
            }
            hd.SetIntensity(lumens, LightUnit.Lumen);
            hd.SetRange(range);
        }

        void Update()
        {
            // A light with no life is never faded or destroyed here; its owner must destroy it.
            if (life <= 0f)
            {
                return;
            }

            age += Time.deltaTime;
            float f = age / life;

            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            // A flash fades from the start; other lights hold full power for the first
            // fifth of their life and then fade out.
            float fade = flash
                ? Mathf.Pow(1f - f, 3f)
                : (f < 0.2f ? 1f : Mathf.Pow(1f - (f - 0.2f) / 0.8f, 2f));
            // A slight flicker from a fast and a slow sine layered together, left out for
            // flashes, which must not strobe.
            float flicker = flash ? 1f : 1f + 0.06f * Mathf.Sin(age * 11f) * Mathf.Sin(age * 3.7f);
            hd.SetIntensity(baseIntensity * fade * flicker, LightUnit.Lumen);
        }

        void OnDestroy()
        {
            if (tracked)
            {
                // Only tracked lights were added to the list, so only they need removing.
                lingering.Remove(this);
            }
        }
    }
}
