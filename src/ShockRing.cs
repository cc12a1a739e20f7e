using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace SukunaMod
{
    /// <summary>A glowing ring in the plane across a given normal, either outward from a detonation (a hit) or inward toward a gathering charge.</summary>
    public class ShockRing : MonoBehaviour
    {
        LineRenderer line;
        float maxRadius;
        float width;
        float age;
        float life;
        bool inward;
        const int Points = 64;

        Vector3 axisA, axisB;

        /// <summary>
        /// A ring that sweeps outward over <paramref name="life"/> seconds, thinning as it goes - the
        /// shock wave of hitting for real. <paramref name="inward"/> collapses it back instead: a
        /// ring closing in on a gathering charge, growing thicker as it shrinks.
        /// </summary>
        public static void Create(Vector3 position, Vector3 normal, float maxRadius, float charge, float life, bool inward)
        {
            // The material is shared, so rings neither own nor destroy it.
            var material = SukunaFx.SharedMaterial(new Color(5f, 2.2f, 0.6f));
            if (material == null)
            {
                return;
            }
            var go = new GameObject("SukunaShockRing");
            go.transform.position = position;
            var ring = go.AddComponent<ShockRing>();
            ring.maxRadius = maxRadius;
            ring.life = Mathf.Max(0.1f, life);
            ring.inward = inward;
            ring.width = (inward ? 0.1f : 0.25f) + 0.6f * charge;

            // The reference axis switches to forward when the normal is nearly vertical, since
            // crossing with a near-parallel up would give a near-zero axis.
            ring.axisA = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            ring.axisB = Vector3.Cross(normal, ring.axisA).normalized;
            ring.line = SukunaFx.AddLine(go, material, ring.width);
            // A constant width curve lets widthMultiplier alone control the thickness over time.
            ring.line.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            ring.line.positionCount = Points;
            ring.line.loop = true;
            // Setting the shape at t = 0 right away avoids drawing one frame with the line's
            // default points.
            ring.Apply(0f);
        }

        void Update()
        {
            age += Time.deltaTime;
            float t = age / life;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            Apply(t);
        }

        void Apply(float t)
        {
            float r;

            // Outward: ease-out, fast at first and then settling. Inward: the ring closes
            // slowly at first and faster toward the end.
            r = inward ? maxRadius * (1f - t * t) : maxRadius * (1f - Mathf.Pow(1f - t, 3f));

            for (int i = 0; i < Points; i++)
            {
                float a = i / (float)Points * Mathf.PI * 2f;
                // Positions are relative to the object, since the points are not offset by its
                // position; the line must therefore use local space.
                Vector3 point = (axisA * Mathf.Cos(a) + axisB * Mathf.Sin(a)) * r;
                line.SetPosition(i, point);
            }

            // Inward rings thicken from 40% to full width as they close; outward ones thin to
            // nothing by the end of their life.
            line.widthMultiplier = inward ? width * (0.4f + 0.6f * t) : width * (1f - t);
        }
    }
}
