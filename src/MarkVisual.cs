/*
 * Spawns a two-stroke X sigil that follows an enemy, sitting above its highest collider, faces the
 * active camera, spins and pulses. Create returns null when the shared material is unavailable.
 * Otherwise Update drives everything each frame and destroys the sigil once the enemy's transform
 * is gone. HealthBar also uses EnemyTop to place its bar.
 */
using UnityEngine;

namespace SukunaMod
{
    // A glowing red sigil that floats above an enemy and turns to face the camera.
    public class MarkVisual : MonoBehaviour
    {
        /// <summary>
        /// Channels above 1 make this an HDR color, brighter than plain full red.
        /// </summary>
        private static readonly Color MarkColor = new Color(4.0f, 0.25f, 0.12f);

        private Transform enemy;
        private float height;
        private LineRenderer first;
        private LineRenderer second;

        public static MarkVisual Create(EnemyAI enemy)
        {
            Material material = SukunaFx.SharedMaterial(MarkColor);
            if (material == null) return null;

            var go = new GameObject("SukunaCutMark");
            MarkVisual mark = go.AddComponent<MarkVisual>();
            mark.enemy = enemy.transform;
            mark.height = EnemyTop(enemy) + 0.35f;

            mark.first = Line(go, material);
            mark.second = Line(go, material);
            return mark;
        }

        private static LineRenderer Line(GameObject parent, Material material)
        {
            var go = new GameObject("Stroke");
            go.transform.SetParent(parent.transform, false);
            return SukunaFx.AddLine(go, material, 0.08f);
        }

        // Height of the enemy above its foot, so the mark sits over its head.
        internal static float EnemyTop(EnemyAI enemy)
        {
            // This fallback of 2 is used only when no enabled collider is found.
            float top = 2f;
            bool found = false;
            foreach (Collider collider in enemy.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled) continue;
                float above = collider.bounds.max.y - enemy.transform.position.y;
                // The first enabled collider sets top even when it is below 2, and later ones can
                // only raise it; colliders reaching 1.2 and 0.8 give 1.2.
                if (!found || above > top) top = above;
                found = true;
            }
            // The clamp keeps a tiny or huge collider from putting the mark at the feet or far
            // overhead.
            return Mathf.Clamp(top, 0.5f, 12f);
        }

        private void Update()
        {
            if (enemy == null)
            {
                // Once the enemy's transform is destroyed, the sigil removes itself instead of
                // hanging in place.
                Destroy(gameObject);
                return;
            }

            Camera camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            transform.position = enemy.position + Vector3.up * height;
            // Forward points from the camera toward the mark, so the local XY plane faces the
            // viewer.
            if (camera != null) transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position);

            // Spin is 60 degrees per second, a full turn every 6 seconds. Pulse swings the width
            // by 20 percent at about 1.4 cycles per second.
            float spin = Time.time * 60f;
            float pulse = 1f + 0.2f * Mathf.Sin(Time.time * 9f);

            // The two strokes cross at right angles through the centre, each 0.6 long, forming a
            // turning X.
            Vector3 ap = Quaternion.Euler(0f, 0f, spin + 45f) * Vector3.up * 0.3f;
            Vector3 bp = Quaternion.Euler(0f, 0f, spin - 45f) * Vector3.up * 0.3f;
            SukunaFx.SetSegment(first, -ap, ap);
            SukunaFx.SetSegment(second, -bp, bp);
            first.widthMultiplier = second.widthMultiplier = 0.08f * pulse;
        }
    }
}
