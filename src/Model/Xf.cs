namespace SukunaMod.Model
{
    /// <summary>
    /// Rigid frame: origin O and the unit axes X, Y, Z it maps local coordinates onto.
    /// </summary>
    public struct Xf
    {
        public V3 O, X, Y, Z;

        public static Xf At(V3 p) => new Xf { O = p, X = V3.Right, Y = V3.Up, Z = V3.Fwd };
        public static Xf At(float x, float y, float z) => At(new V3(x, y, z));

        /// <summary>
        /// Euler degrees in Unity's Quaternion.Euler order (Z, then X, then Y), as V3.Euler.
        /// </summary>
        public static Xf Rot(V3 pos, float ex, float ey, float ez) => new Xf
        {
            O = pos,
            X = V3.Euler(V3.Right, ex, ey, ez),
            Y = V3.Euler(V3.Up, ex, ey, ez),
            Z = V3.Euler(V3.Fwd, ex, ey, ez)
        };

        /// <summary>
        /// As Unity's LookRotation: Z along fwd, X square to up and Z, Y completing the frame.
        /// </summary>
        public static Xf Look(V3 pos, V3 fwd, V3 up)
        {
            V3 z = fwd.Norm;
            V3 x = V3.Cross(up, z).Norm;
            return new Xf { O = pos, X = x, Y = V3.Cross(z, x), Z = z };
        }

        public V3 P(V3 p) => O + D(p);
        public V3 P(float x, float y, float z) => P(new V3(x, y, z));
        // Direction: the axes only, no origin.
        public V3 D(V3 d) => X * d.X + Y * d.Y + Z * d.Z;
    }
}
