using System;
using UnityEngine;

namespace SukunaMod
{
    // Drives a timed effect: waits out Delay, then calls Step with progress 0..1 over Life
    // and destroys the object at the end or when a step fails.
    internal sealed class VfxAnim : MonoBehaviour
    {
        internal float Delay;
        internal Action<float> Step;
        internal float Life = 1f;
        private float t;

        private void Update()
        {
            if (Delay > 0f)
            {
                Delay -= Time.deltaTime;
                return;
            }
            t += Time.deltaTime;
            // A Life of 0 or less finishes on the first step, with progress 1.
            float progress = Life > 0f ? t / Life : 1f;
            try
            {
                // Progress is clamped, so the last call receives exactly 1.
                Step?.Invoke(Mathf.Min(progress, 1f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Effect step failed: " + e.Message);
                // A failing step ends the effect right away rather than throwing every frame.
                progress = 1f;
            }
            if (progress >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
}
