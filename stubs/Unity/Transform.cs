// Stand-in for UnityEngine.Transform (UnityEngine.CoreModule): the hierarchy and local/world position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException in this stub; Unity
        /// throws a UnityException for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentT is null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT is null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentT is null ? v : parentT.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (!(parentT is null)) position = parentT.InverseTransformPoint(position);
            return Unscale(Quaternion.Inverse(localRotation) * (position - localPosition), localScale);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotation * Vector3.Scale(localScale, vector);
            return parentT is null ? v : parentT.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (!(parentT is null)) vector = parentT.InverseTransformVector(vector);
            return Unscale(Quaternion.Inverse(localRotation) * vector, localScale);
        }

        static Vector3 Unscale(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);

        // Moving under an inactive parent puts the object to sleep (OnDisable); moving out wakes it.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            if (ReferenceEquals(parent, parentT)) return;
            for (var a = parent; !(a is null); a = a.parentT)
                if (a == this) { Debug.LogError("Can't make '" + name + "' a child of itself."); return; }
            var wp = position;
            var wr = rotation;
            var ws = lossyScale;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                this.position = wp;
                this.rotation = wr;
                localScale = parent is null ? ws : Unscale(ws, parent.lossyScale);
            }
            gameObject.Propagate();
        }
    }
}
