/*
 * Draws a short-lived line segment in the world, centred on a point along an axis, whose colour
 * cools from hot to cold and whose width collapses near the end of its life before it destroys
 * itself. Create builds and configures the object, Update ages it each frame, and OnDestroy undoes
 * the scar count and frees the per-glow material.
 */
using UnityEngine;

namespace SukunaMod
{
    /// <summary>Light that lives in the world, for the ray and the scars.</summary>
    public class Glow : MonoBehaviour
    {
        LineRenderer line;
        Material material;
        Color hot, cold;
        float life, width, age;
        bool countsAsScar;

        /// <summary>
        /// Returns without creating anything when no material can be made, so LiveScars is only
        /// incremented for glows that actually exist.
        /// </summary>
        public static void Create(Transform parent, Vector3 position, Vector3 axis,
                                  float length, float width, Color hot, Color cold,
                                  float life, bool countsAsScar)
        {
            Material material = SukunaFx.NewMaterial(hot);
            if (material == null)
            {
                return;
            }
            GameObject go = new GameObject("SukunaGlow");
            go.transform.position = position;
            if (parent != null)
            {
                go.transform.SetParent(parent, true);
            }
            Glow glow = go.AddComponent<Glow>();
            glow.material = material;
            glow.hot = hot;
            glow.cold = cold;
            // Lifetime is held to at least half a second, which also keeps Update's age / life
            // from dividing by zero: a life of 0 becomes 0.5.
            glow.life = Mathf.Max(0.5f, life);
            glow.width = width;
            glow.countsAsScar = countsAsScar;
            if (countsAsScar)
            {
                // Paired with the decrement in OnDestroy, so the count follows flagged glows from
                // creation to destruction.
                SukunaFx.LiveScars++;
            }
            glow.line = SukunaFx.AddLine(go, material, width);
            glow.line.useWorldSpace = true;
            // Half-length offset along the unit axis: length 4 gives a segment running 2 units
            // either side of position.
            Vector3 half = axis.normalized * (length * 0.5f);
            SukunaFx.SetSegment(glow.line, position - half, position + half);
            if (parent != null)
            {
                // Parented: the segment lives in local space and follows the parent.
                glow.line.useWorldSpace = false;
                // The endpoints are converted into this object's local space after parenting, so
                // the segment moves with the parent.
                SukunaFx.SetSegment(glow.line,
                                    go.transform.InverseTransformPoint(position - half),
                                    go.transform.InverseTransformPoint(position + half));
            }
        }

        void Update()
        {
            age += Time.deltaTime;
            float progress = age / life;
            if (progress >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // The square root moves the colour toward cold early: at a quarter of the lifetime it
            // is already halfway.
            SukunaFx.SetColor(material, Color.Lerp(hot, cold, Mathf.Sqrt(progress)));
            // Width stays full until 80% of the lifetime, then shrinks linearly: at 90% it is half
            // width, at 100% zero.
            line.widthMultiplier = width * Mathf.Clamp01((1f - progress) * 5f);
        }

        void OnDestroy()
        {
            if (countsAsScar)
            {
                SukunaFx.LiveScars--;
            }
            if (material != null)
            {
                // Each glow gets its own material in Create, so it is destroyed here with the
                // glow.
                Destroy(material);
            }
        }
    }
}
