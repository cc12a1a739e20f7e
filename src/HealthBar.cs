/*
 * Builds a two-layer bar that floats over an enemy: a dark back line and a narrower red fill line,
 * both children of one object. Create places it using MarkVisual.EnemyTop and returns null if
 * either shared material is unavailable. Set moves the bar and lays both lines along the camera's
 * right axis. It also eases the fill toward the given fraction using Time.deltaTime, so the bar
 * has to be called once per frame to animate.
 */
using UnityEngine;

namespace SukunaMod
{
    // A thin red bar above an enemy showing the fraction of health left.
    public class HealthBar : MonoBehaviour
    {
        private Transform enemy;
        private float height;
        private LineRenderer back;
        private LineRenderer fill;
        /// <summary>
        /// Fraction actually drawn, eased toward the target at 2 per second; it starts full.
        /// </summary>
        private float shown = 1f;
        private const float Width = 1.1f;

        public static HealthBar Create(EnemyAI enemy)
        {
            Material iron = SukunaFx.SharedMaterial(new Color(0.03f, 0.02f, 0.02f));
            Material red = SukunaFx.SharedMaterial(new Color(2.2f, 0.12f, 0.08f));
            if (iron == null || red == null) return null;

            var go = new GameObject("SukunaHealthBar");
            HealthBar bar = go.AddComponent<HealthBar>();
            bar.enemy = enemy.transform;
            // This is 0.75 above the enemy's top, which places it above the sigil's 0.35 offset.
            bar.height = MarkVisual.EnemyTop(enemy) + 0.75f;
            bar.back = Flat(go, "Back", iron, 0.11f);
            bar.fill = Flat(go, "Fill", red, 0.07f);
            return bar;
        }

        private static LineRenderer Flat(GameObject parent, string name, Material material, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            LineRenderer line = SukunaFx.AddLine(go, material, width);
            // A constant curve leaves widthMultiplier as the only width control, and Set scales it
            // by alpha.
            line.widthCurve = AnimationCurve.Constant(0f, 1f, 1f);
            line.positionCount = 2;
            return line;
        }

        public void Set(float fraction, float alpha)
        {
            if (enemy == null) return;
            // At 2 per second, a drop from 1 to 0.5 takes a quarter of a second of frames.
            shown = Mathf.MoveTowards(shown, fraction, Time.deltaTime * 2f);

            Camera camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            transform.position = enemy.position + Vector3.up * height;

            Vector3 right = camera != null ? camera.transform.right : Vector3.right;
            // Half of Width along the camera's right, so the bar is centred on this object and
            // fills left to right on screen.
            Vector3 start = -right * (Width / 2f);
            back.SetPosition(0, start);
            back.SetPosition(1, -start);

            fill.SetPosition(0, start);
            // For example, with shown at 0.4 the fill is 0.44 long and ends 0.11 left of centre.
            fill.SetPosition(1, start + right * (Width * shown));
            // Nudges the fill 0.02 toward the camera so it draws in front of the back line.
            if (camera != null) fill.transform.position = transform.position + (camera.transform.position - transform.position).normalized * 0.02f;

            back.widthMultiplier = 0.11f * alpha;
            fill.widthMultiplier = 0.07f * alpha;
            // Hides the fill once it has eased to almost nothing, so no sliver is left.
            fill.enabled = shown > 0.001f;
        }
    }
}
