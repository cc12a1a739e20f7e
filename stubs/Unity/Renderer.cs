// Stand-in for UnityEngine's renderers and lights (Renderer, MeshRenderer, LineRenderer, Light, Animator): they hold their settings; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only TransformZ is defined here; Unity also has View, value 0, which is a new line's default
    /// alignment and is this stub's unnamed default too.
    /// </summary>
    public enum LineAlignment { TransformZ = 1 }

    public enum LightType { Point = 2 }

    public enum LightShadows { None = 0 }

    public class Renderer : Component
    {
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                Refresh();
            }
        }

        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = { Vector3.zero, Vector3.forward };

        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;

        /// <summary>Growing keeps the existing points and adds points at the origin.</summary>
        public int positionCount
        {
            get => positions.Length;
            set
            {
                var p = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(positions, p, Mathf.Min(p.Length, positions.Length));
                positions = p;
            }
        }

        /// <summary>An index outside the line is ignored (Unity only logs it).</summary>
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < positions.Length) positions[index] = position;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    /// <summary>
    /// This Animator has no members, unlike Unity's, which plays and blends animations.
    /// </summary>
    public class Animator : Behaviour { }
}
