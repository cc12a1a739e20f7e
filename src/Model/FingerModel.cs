using System;

namespace SukunaMod.Model
{
    /// <summary>
    /// The cursed finger: a dark jointed tube about 0.30 long along Z, centred, with a nail on top
    /// of the tip (a placeholder shape: the finger's art is missing). Also home of the normal
    /// computation every MeshBuilder mesh goes through.
    /// </summary>
    public static class FingerModel
    {
        public const int TexSize = 256;

        public static ModelMeshData BuildMesh()
        {
            MeshBuilder b = new MeshBuilder();
            // The caps add one end radius at each end: z runs from about -0.151 to 0.142.
            b.Tube(new[] { new V3(0f, 0f, -0.13f), new V3(0f, 0f, -0.05f), new V3(0f, 0f, 0.03f), new V3(0f, 0f, 0.125f) },
                   new[] { 0.021f, 0.023f, 0.020f, 0.017f }, V3.Up, 12);
            b.Blob(Xf.At(0f, 0.017f, 0.112f), 0.012f, 0.004f, 0.018f, 12, 6);
            return b.Build();
        }

        public static byte[] BuildTexture() => Plain(TexSize, 46, 30, 28);

        /// <summary>
        /// size² RGBA pixels of one opaque colour.
        /// </summary>
        internal static byte[] Plain(int size, byte r, byte g, byte b)
        {
            byte[] px = new byte[size * size * 4];
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = r; px[i + 1] = g; px[i + 2] = b; px[i + 3] = 255;
            }
            return px;
        }

        /// <summary>
        /// Per-vertex normals: the area-weighted face normals cross(p1-p0, p2-p0) of the triangles
        /// using a vertex, summed and normalised. With MeshBuilder's winding they point outward.
        /// Vertices no triangle uses, or whose sum vanishes, get (0,1,0).
        /// </summary>
        public static float[] ComputeNormals(float[] positions, int[] triangles)
        {
            float[] n = new float[positions.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int a = triangles[t] * 3, b = triangles[t + 1] * 3, c = triangles[t + 2] * 3;
                float ux = positions[b] - positions[a], uy = positions[b + 1] - positions[a + 1], uz = positions[b + 2] - positions[a + 2];
                float vx = positions[c] - positions[a], vy = positions[c + 1] - positions[a + 1], vz = positions[c + 2] - positions[a + 2];
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                Add(n, a, nx, ny, nz); Add(n, b, nx, ny, nz); Add(n, c, nx, ny, nz);
            }
            for (int i = 0; i + 2 < n.Length; i += 3)
            {
                float l = (float)Math.Sqrt(n[i] * n[i] + n[i + 1] * n[i + 1] + n[i + 2] * n[i + 2]);
                if (l > 1e-20f) { n[i] /= l; n[i + 1] /= l; n[i + 2] /= l; }
                else { n[i] = 0f; n[i + 1] = 1f; n[i + 2] = 0f; }
            }
            return n;
        }

        private static void Add(float[] n, int i, float x, float y, float z)
        {
            n[i] += x; n[i + 1] += y; n[i + 2] += z;
        }
    }
}
