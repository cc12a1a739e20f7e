/*
 * Builds a band-shaped mesh and its texture procedurally from fixed constants and trig, so every
 * call gives the same output. BuildMesh feeds one MeshBuilder a wavy elliptical ring, a knot
 * ellipsoid just past the ring's -z edge, two small blobs beside the knot and two curving tails,
 * then returns the builder's result. BuildTexture fills a TexSize-square RGBA byte array with a
 * dark, faintly blue ribbed pattern, converting each channel through ToByte.
 */
using System;

namespace SukunaMod.Model
{
    public static class BandanaModel
    {
        public const int TexSize = 256;

        /// <summary>
        /// Ring radii on x and z make the ring an ellipse; Rz also places the knot just past its -z
        /// edge.
        /// </summary>
        public const float Rx = 0.10f;
        public const float Rz = 0.085f;

        /// <summary>
        /// Vertical extent of the ring; BuildTexture also reuses it as the base brightness.
        /// </summary>
        public const float Height = 0.050f;

        public static ModelMeshData BuildMesh()
        {
            MeshBuilder b = new MeshBuilder();

            // a runs around the ring and t across its height, and the lambda returns the x, y, z
            // position for each sample.
            b.Sheet(144, 6, (a, t) =>
            {
                float w = a * 2f * (float)Math.PI;
                // wob stays within ±0.09, so the radii below vary by at most ±2.7%.
                float wob = 0.06f * (float)Math.Sin(w * 7f + 0.8f)
                          + 0.03f * (float)Math.Sin(w * 13f);
                float rx = Rx * (1f + wob * 0.3f);
                float rz = Rz * (1f + wob * 0.3f);
                // s scales the height: 0.825 at a=0, 0.65 at a=0.25 (the +z side) and 1.0 at
                // a=0.75 (the -z side, where the knot sits).
                float s = 1f - 0.35f * (0.5f + 0.5f * (float)Math.Sin(w));
                float y = -0.020f + t * Height * s
                        + 0.004f * (float)Math.Sin(w * 5f + t * 3f);
                // shift is -0.006·cos(3w) at t=0 and +0.006·cos(3w) at t=1, so the two edges flare
                // in and out opposite each other.
                float shift = (t - 0.5f) * 0.012f * (float)Math.Cos(w * 3f);
                return new[]
                {
                    (float)Math.Cos(w) * (rx + shift),
                    y,
                    (float)Math.Sin(w) * (rz + shift)
                };
            }, 0f, 0.75f, 0f, 1f);

            // kz works out to -0.091, 6 mm beyond the ring at a=0.75, where the band is at full
            // height.
            float kx = 0f, ky = 0.000f, kz = -Rz - 0.006f;
            // Triangle indices are offsets from the builder's count taken before the knot
            // vertices, so no other vertices may be added between the vertex loop and the triangle
            // loop.
            int coverStart = b.Count;
            // 15 latitude rows (p from -π/2 to π/2) by 23 columns; column 22 repeats column 0's
            // angle so the seam gets its own vertices, and the 1.3 and 0.8 factors make the knot
            // wider than it is tall.
            for (int i = 0; i <= 14; i++)
            {
                float p = -(float)Math.PI * 0.5f + (float)Math.PI * i / 14f;
                for (int j = 0; j <= 22; j++)
                {
                    float q = 2f * (float)Math.PI * j / 22f;
                    float rr = 0.022f * (1f + 0.15f * (float)Math.Sin(q * 3f + p * 2f));
                    b.Vertex(kx + rr * 1.3f * (float)(Math.Cos(p) * Math.Cos(q)),
                             ky + rr * 0.8f * (float)Math.Sin(p),
                             kz + rr * (float)(Math.Cos(p) * Math.Sin(q)),
                             0.8f + 0.15f * j / 22f, Rx + 0.20f * i / 14f);
                }
            }
            for (int i = 0; i < 14; i++)
            {
                for (int j = 0; j < 22; j++)
                {
                    int v00 = coverStart + i * 23 + j;
                    int v01 = v00 + 1;
                    // 22 + 1 is the row stride of 23, so v10 is the vertex at the same column in
                    // the next row.
                    int v10 = v00 + 22 + 1;
                    int v11 = v10 + 1;
                    // Two triangles per grid cell, 14 by 22 cells.
                    b.Tri(v00, v01, v10); b.Tri(v01, v11, v10);
                }
            }

            foreach (float side in new[] { -1f, 1f })
            {
                b.Blob(Xf.Rot(new V3(side * 0.024f, 0.004f, kz - 0.004f), 0f, side * 25f, side * 30f),
                       0.020f, 0.008f, 0.013f, 16, 10,
                       2f,
                       d => 1f + 0.12f * (float)Math.Sin(Math.Atan2(d.Z, d.X) * 3.0),
                       1f, 1f);
            }

            foreach (float side in new[] { -1f, 1f })
            {
                b.Sheet(40, 5, (a, t) =>
                {
                    float tailLen = 0.16f;
                    // d grows from 0.45 to 0.80 radians along each tail, mirrored by side, so the
                    // tail curves outward; at a=1 its center is tailLen 0.16 from the knot.
                    float d = side * (0.45f + 0.35f * a);
                    float cx = kx + side * 0.012f + (float)Math.Sin(d) * tailLen * a;
                    float cz = kz - (float)Math.Cos(d) * tailLen * a * 0.9f;
                    // Width tapers from 0.042 at the knot to 0.032 at the tip while the twist
                    // grows to 0.6 radians.
                    float width = 0.042f - 0.010f * a;
                    float twist = side * 0.6f * a;
                    float w = (t - 0.5f) * width;
                    float wx = (float)Math.Cos(d) * w, wz = (float)Math.Sin(d) * w;
                    float wy = -0.022f + 0.012f * (1f - a) + w * (float)Math.Sin(twist) * 0.5f
                             + 0.003f * (float)Math.Sin(a * 9f);
                    return new[]
                    {
                        cx + wx * (float)Math.Cos(twist),
                        wy,
                        cz + wz * (float)Math.Cos(twist)
                    };
                }, 0.76f, 0.99f, 0.35f, 0.95f);
            }

            return b.Build();
        }

        public static byte[] BuildTexture()
        {
            int n = TexSize;
            // Four bytes per pixel in row-major order: 256×256×4 = 262144 bytes.
            byte[] px = new byte[n * n * 4];
            for (int v = 0; v < n; v++)
            {
                for (int u = 0; u < n; u++)
                {
                    float x = (u + 0.5f) / n;
                    float y = (v + 0.5f) / n;
                    // ripple stays within 0.25 to 0.75, forming a fine grid of 90 by 24 cycles.
                    float ripple = 0.5f + 0.25f * (float)Math.Sin(x * 2f * Math.PI * 90.0)
                                                          * (float)Math.Sin(y * 2f * Math.PI * 24.0);
                    float w1 = 0.85f + 0.15f * (float)Math.Sin(x * 2f * Math.PI * 7.0 + y * 2.5);
                    // The top and bottom 8% of rows are darkened to 75%.
                    float edge = (y < 0.08f || y > 0.92f) ? 0.75f : 1.0f;
                    // The brightest q is (0.05 + 0.035·0.75)·1.0 = 0.07625, about byte 19, with
                    // blue scaled to about 24, so the texture stays near black.
                    float q = (Height + 0.035f * ripple) * w1 * edge;
                    float R = q, G = q * 1.020f, B = q * 1.250f;
                    int i = (v * n + u) * 4;
                    px[i] = ToByte(R); px[i + 1] = ToByte(G); px[i + 2] = ToByte(B); px[i + 3] = 255;
                }
            }
            return px;
        }

        /// <summary>
        /// Rounds to the nearest value and clamps to 0..255, so negative or overbright values
        /// saturate instead of wrapping.
        /// </summary>
        private static byte ToByte(float v) => (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));
    }
}
