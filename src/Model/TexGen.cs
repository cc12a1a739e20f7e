/*
 * Generates procedural detail textures as RGBA byte arrays: Make walks every pixel, asks Sample
 * for a colour by kind name and packs it with ToByte. Sample mixes value noise, a triangle wave,
 * sine bands and a clamped linear ramp. Noise wraps its lattice through Hash so it repeats
 * seamlessly across the texture edges. All randomness comes from integer hashing with fixed seeds,
 * so repeated calls give the same bytes.
 */
using System;

namespace SukunaMod.Model
{
    // Deterministic tileable value-noise detail textures.  Every kind produces an opaque
    // 128² RGBA32 0..255 texture, mostly grey with a light tint; unknown kinds are white.
    public static class TexGen
    {
        public const int Size = 128;

        public static byte[] Make(string kind)
        {
            int size = Size;
            // Row-major with four bytes per pixel; u and v run from 0 to (size−1)/size, so the
            // last pixel stops one step short of 1 and wraps onto the first.
            var data = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = (float)x / size;
                float v = (float)y / size;
                Sample(kind, u, v, out float r, out float g, out float b);
                int idx = (y * size + x) * 4;
                data[idx] = ToByte(r);
                data[idx + 1] = ToByte(g);
                data[idx + 2] = ToByte(b);
                data[idx + 3] = 255;
            }
            return data;
        }

        private static void Sample(string kind, float u, float v, out float r, out float g, out float b)
        {
            float a;
            switch (kind)
            {
                case "cloth":
                    // Tri of (u+v)·64 gives 64 diagonal ridges across the texture, a twill weave,
                    // with two noise octaves on top.
                    a = 0.86f + 0.07f * Tri(u * 64f + v * 64f) + 0.05f * Noise(u, v, 8, 1) + 0.03f * Noise(u, v, 32, 2);
                    r = g = b = a;
                    return;
                case "silk":
                    a = 0.9f + 0.06f * Noise(u, v, 4, 3) + 0.04f * (float)Math.Sin((u + Noise(u, v, 2, 4) * 0.3f) * Math.PI * 12.0);
                    r = g = b = a;
                    return;
                case "skin":
                    a = 0.93f + 0.04f * Noise(u, v, 8, 5) + 0.03f * Noise(u, v, 32, 6);
                    r = a;
                    g = a * 0.985f;
                    b = a * 0.975f;
                    return;
                case "hair":
                    a = 0.78f + 0.16f * Noise(u, v, 64, 7, 2) + 0.08f * Noise(u, v, 16, 8, 2);
                    r = g = b = a;
                    return;
                case "fur":
                    a = 0.72f + 0.2f * Noise(u, v, 48, 9, 3) + 0.08f * Noise(u, v, 12, 10);
                    r = g = b = a;
                    return;
                case "stripes":
                {
                    // Four sine bands run along v with edges wobbled by noise, then Smooth hardens
                    // them into mostly dark or light; dark stripes keep 0.14 of the fur
                    // brightness.
                    float band = Smooth((float)Math.Sin((v + 0.08f * Noise(u, v, 4, 11)) * Math.PI * 2.0 * 4.0) - 0.55f + 0.3f * Noise(u, v, 8, 12), 0.08f);
                    float fur = 0.8f + 0.2f * Noise(u, v, 48, 9, 3);
                    a = (0.14f + 0.86f * band) * fur;
                    r = g = b = a;
                    return;
                }
                case "scales":
                {
                    float su = u * 12f;
                    // Every other column of the 12×12 grid shifts half a cell along v, which
                    // staggers the scales; dist is measured from the cell centre.
                    float sv = v * 12f + (int)(u * 12f) % 2 * 0.5f;
                    float du = su - (float)Math.Floor(su) - 0.5f;
                    float dv = sv - (float)Math.Floor(sv) - 0.5f;
                    float dist = (float)Math.Sqrt(du * du + dv * dv);
                    // Smooth(0.5−dist, 0.12) is 1 out to dist 0.44 and falls to 0.5 at dist 0.5,
                    // which brightens scale centres.
                    a = 0.7f + 0.3f * Smooth(0.5f - dist, 0.12f) + 0.05f * Noise(u, v, 16, 13);
                    r = g = b = a;
                    return;
                }
                case "feather":
                {
                    // Four vertical shafts sit one per quarter of u, with barbs drawn as a fast
                    // sine slanted by v.
                    float shaft = Smooth(0.03f - Math.Abs(u * 4f % 1f - 0.5f), 0.02f);
                    float barbs = 0.85f + 0.15f * (float)Math.Sin((u * 4f % 1f + v * 3f) * Math.PI * 40.0);
                    a = Math.Min(1f, barbs * (0.9f + 0.1f * Noise(u, v, 8, 14)) + shaft * 0.2f);
                    r = g = b = a;
                    return;
                }
                case "stone":
                    a = 0.7f + 0.18f * Noise(u, v, 4, 15) + 0.12f * Noise(u, v, 16, 16) + 0.06f * Noise(u, v, 64, 17);
                    r = a;
                    g = a * 0.97f;
                    b = a * 0.94f;
                    return;
                case "wood":
                {
                    float grain = (float)Math.Sin((u * 6f + Noise(u, v, 4, 18) * 1.5f) * Math.PI * 2.0 * 3.0);
                    a = 0.75f + 0.12f * grain + 0.08f * Noise(u, v, 32, 19, 4);
                    r = a;
                    g = a * 0.93f;
                    b = a * 0.88f;
                    return;
                }
                case "metal":
                    a = 0.85f + 0.1f * Noise(u, v, 32, 20, 6) + 0.05f * Noise(u, v, 4, 21);
                    r = g = b = a;
                    return;
                default:
                    r = g = b = 1f;
                    return;
            }
        }

        // triangle wave in [-0.5, 0.5]
        private static float Tri(float x) => Math.Abs(x - (float)Math.Floor(x) - 0.5f) * 2f - 0.5f;

        /// <summary>
        /// A linear ramp clamped to 0..1 and centred at d=0 with width w; e.g. w=0.08 gives 0 for
        /// d≤−0.04, 0.5 at 0 and 1 for d≥0.04.
        /// </summary>
        private static float Smooth(float d, float w) => Math.Max(0f, Math.Min(1f, d / w + 0.5f));

        // tileable value noise in [-1, 1]; stretch divides the cell count along v
        private static float Noise(float u, float v, int cells, int seed, int stretch = 1)
        {
            int cu = cells;
            // stretch divides cells along v only, so 64 cells with stretch 2 give a 64×32 lattice
            // with cells elongated along v; the floor of 1 keeps the wrap modulus valid.
            int cv = Math.Max(1, cells / stretch);
            float x = u * cu;
            float y = v * cv;
            int ix = (int)Math.Floor(x);
            int iy = (int)Math.Floor(y);
            float fx = x - ix;
            float fy = y - iy;
            // The smoothstep fade 3f²−2f³ hides creases at cell borders.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float h00 = Hash(ix, iy, cu, cv, seed);
            float h10 = Hash(ix + 1, iy, cu, cv, seed);
            float h01 = Hash(ix, iy + 1, cu, cv, seed);
            float h11 = Hash(ix + 1, iy + 1, cu, cv, seed);
            float bottom = h00 + (h10 - h00) * fx;
            float top = h01 + (h11 - h01) * fx;
            return bottom + (top - bottom) * fy;
        }

        private static float Hash(int x, int y, int cu, int cv, int seed)
        {
            // Wrapping lattice coordinates by the cell counts makes cell cu equal cell 0, which
            // lets the noise tile; the double modulo handles negative coordinates.
            x = (x % cu + cu) % cu;
            y = (y % cv + cv) % cv;
            // The integer mixing relies on wrapping overflow in C#'s default unchecked context.
            int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            int bits = (h ^ (int)((uint)h >> 16)) & 65535;
            // The 16 bits are scaled so that 0 maps to −1 and 65535 maps to 1.
            return bits / 32767.5f - 1f;
        }

        /// <summary>
        /// Rounds to the nearest value and clamps, e.g. 0.5 becomes 128 and 1.2 becomes 255.
        /// </summary>
        private static byte ToByte(float v) => (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));
    }
}
