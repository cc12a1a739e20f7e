using System;

namespace SukunaMod.Model
{
    /// <summary>
    /// Three-float vector for the Unity-free model code. Axes follow Unity: +Y up, +Z forward.
    /// </summary>
    public struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static readonly V3 Zero = new V3(0f, 0f, 0f);
        public static readonly V3 Up = new V3(0f, 1f, 0f);
        public static readonly V3 Down = new V3(0f, -1f, 0f);
        public static readonly V3 Fwd = new V3(0f, 0f, 1f);
        public static readonly V3 Back = new V3(0f, 0f, -1f);
        public static readonly V3 Right = new V3(1f, 0f, 0f);

        public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V3 operator *(V3 a, float s) => new V3(a.X * s, a.Y * s, a.Z * s);

        public float Len => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>
        /// A zero-length vector stays zero.
        /// </summary>
        public V3 Norm
        {
            get
            {
                float l = Len;
                return l > 1e-12f ? this * (1f / l) : Zero;
            }
        }

        public static float Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static V3 Cross(V3 a, V3 b) =>
            new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static V3 Lerp(V3 a, V3 b, float t) => a + (b - a) * t;

        /// <summary>
        /// Rotates v by Euler degrees as Unity's Quaternion.Euler does: about Z, then X, then Y.
        /// </summary>
        public static V3 Euler(V3 v, float ex, float ey, float ez)
        {
            double k = Math.PI / 180.0;
            float cz = (float)Math.Cos(ez * k), sz = (float)Math.Sin(ez * k);
            float cx = (float)Math.Cos(ex * k), sx = (float)Math.Sin(ex * k);
            float cy = (float)Math.Cos(ey * k), sy = (float)Math.Sin(ey * k);
            // Z turns +X toward +Y, X turns +Y toward +Z, Y turns +Z toward +X.
            float x = v.X * cz - v.Y * sz, y = v.X * sz + v.Y * cz, z = v.Z;
            float y2 = y * cx - z * sx, z2 = y * sx + z * cx;
            return new V3(x * cy + z2 * sy, y2, z2 * cy - x * sy);
        }
    }
}
