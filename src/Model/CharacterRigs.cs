/*
 * Builds four posed-ready character models entirely from code. Each public builder creates a Rig,
 * registers its materials, declares a named part hierarchy with Part (each part naming its
 * parent), then adds geometry through the builder returned by r.G for a part and material pair. In
 * every builder the parts are declared before any geometry refers to them by name. The shared
 * helpers keep the pieces aligned: Torso and FrontZ read the same three profile arrays, so
 * buttons, lapels and muscles sit on the trunk surface. HeadPoint shapes the skull and OnFace
 * approximates its front, so facial details follow it. Hair draws from a Random with a fixed seed,
 * so each rig's spikes come out the same on every build.
 */
using System;
using System.Collections.Generic;

namespace SukunaMod.Model
{
    /// <summary>
    /// Procedurally built character rigs: Gojo, Megumi, Sukuna and Mahoraga. Each is made of
    /// meshes attached to named parts and returned as a Rig.
    /// </summary>
    public static class CharacterRigs
    {
        /// <summary>Head scale shared by Gojo/Megumi/Sukuna; keep all facial coords ×HS.</summary>
        internal const float HS = 1.12f;

        /// <summary>Linear interpolation of a bulge profile at height y.</summary>
        private static float Interp(float[] ys, float[] vs, float y)
        {
            // Heights at or below the first sample clamp to the first value. The heights must
            // ascend. Equal neighbouring heights never reach the division below, because a y that
            // passes the later one already passed the earlier one and returned there.
            if (y <= ys[0]) return vs[0];
            // Finds the first sample height at or above y and blends linearly from the previous
            // sample. Example with TorsoY and TorsoDepth at y = 0.11: it lies between 0.02 (0.104)
            // and 0.20 (0.124), half way, so the result is 0.114.
            for (int i = 1; i < ys.Length; i++)
                if (y <= ys[i]) return vs[i - 1] + (vs[i] - vs[i - 1]) * (y - ys[i - 1]) / (ys[i] - ys[i - 1]);
            // Heights above the last sample clamp to the last value.
            return vs[vs.Length - 1];
        }

        /// <summary>Depth of the shared torso profile at height y (for front panels).</summary>
        internal static float FrontZ(float y, float bulk = 1f) => Interp(TorsoY, TorsoDepth, y) * bulk;

        /// <summary>
        /// Ring heights of the trunk relative to the Chest part, in ascending order, as Interp
        /// needs. TorsoDepth and TorsoWidth are indexed in step with this array, so all three must
        /// keep the same length.
        /// </summary>
        private static readonly float[] TorsoY = {-0.30f, -0.12f, 0.02f, 0.20f, 0.38f, 0.52f, 0.62f, 0.68f};
        /// <summary>
        /// Front-to-back size of each ring. FrontZ interpolates this to place surface details.
        /// </summary>
        private static readonly float[] TorsoDepth = {0.115f, 0.115f, 0.104f, 0.124f, 0.130f, 0.120f, 0.098f, 0.062f};
        /// <summary>
        /// Side-to-side size of each ring. Only this is reduced by Torso's taper.
        /// </summary>
        private static readonly float[] TorsoWidth = {0.165f, 0.172f, 0.152f, 0.188f, 0.212f, 0.222f, 0.170f, 0.072f};

        /// <summary>Torso profile shared by all four characters.
        /// `mod(ring, theta)` returns a radius multiplier.</summary>
        private static void Torso(MeshBuilder g, float bulk, float taper = 1f,
            Func<int, float, float> mod = null)
        {
            // One centre, one depth and one width per ring, filled in the same order as the
            // profile arrays.
            var ys = new List<V3>(); var ds = new List<float>(); var ws = new List<float>();
            for (int i = 0; i < TorsoY.Length; i++)
            {
                // Example for Mahoraga (bulk 1.32, taper 0.78): the ring at -0.30 gets width 0.165
                // × 1.32 × 0.78 ≈ 0.170 and depth 0.115 × 1.32 ≈ 0.152.
                float w = TorsoWidth[i];
                // taper only the rings below the chest
                float tEnd = TorsoY[i] < 0.30f ? taper : 1f;
                ys.Add(new V3(0f, TorsoY[i], 0f));
                // Depth is scaled by bulk only, so a taper narrows the waist sideways without
                // flattening it.
                ds.Add(TorsoDepth[i] * bulk);
                // The top ring always keeps its full width, whatever the taper.
                ws.Add(w * bulk * (i < TorsoY.Length - 1 ? tEnd : 1f));
            }
            // The optional mod callback is passed through untouched, so callers can ripple the
            // trunk surface; 20 is the side count, in the same slot where Segment passes its sides
            // argument.
            g.Tube(ys, ds, ws, V3.Fwd, 20, 0.5f, 0.3f, mod, false, false, 4f, 4f);
        }

        /// <summary>Tapered limb segment hanging down from the joint by len.</summary>
        private static void Segment(MeshBuilder g, float len, float r0, float r1,
            float depthScale = 1f, float bend = 0f, int sides = 12, float cap0 = 0.8f)
        {
            // Four steps give five rings along the segment.
            const int n = 4;
            var ys = new List<V3>(); var ds = new List<float>(); var ws = new List<float>();
            for (int i = 0; i <= n; i++)
            {
                float f = i / (float)n;
                // The radius runs linearly from r0 to r1, plus a sine bulge that is zero at both
                // ends and peaks at a quarter of (r0 - r1) mid-way. Example r0 = 0.064, r1 =
                // 0.053: at f = 0.5 it is 0.0585 + 0.00275 = 0.06125. If r1 exceeds r0, the bulge
                // becomes a pinch.
                float r = r0 + (r1 - r0) * f + (float)(Math.Sin(f * Math.PI)) * (r0 - r1) * 0.25f;
                // The segment starts 0.02 above the joint, so it overlaps the parent piece, and
                // ends exactly len below it. bend pushes the middle along z and leaves both ends
                // in place.
                ys.Add(new V3(0f, 0.02f - (len + 0.02f) * f, bend * (float)Math.Sin(f * Math.PI)));
                // depthScale changes only the front-to-back size; the width stays r.
                ds.Add(r * depthScale);
                ws.Add(r);
            }
            g.Tube(ys, ds, ws, V3.Fwd, sides, cap0, 0.8f, null, false, false, 4f, 4f);
        }

        /// <summary>
        /// side is -1 for the left hand and +1 for the right, so x offsets mirror. y0 is the wrist
        /// height along the forearm part. size scales every offset and radius.
        /// </summary>
        private static void Hand(MeshBuilder g, float side, float y0, float size = 1f, bool fist = false)
        {
            float sc = size;
            // The palm sits 0.045 × size below the wrist, nudged toward the body by side.
            var palm = Xf.At(-side * 0.004f * sc, y0 - 0.045f * sc, 0.004f);
            g.Blob(palm, 0.021f * sc, 0.050f * sc, 0.044f * sc, 12, 8, 2.6f, null, 1f, 1f);
            // Finger lengths, from the front-most finger (largest z) to the back-most.
            float[] fl = { 0.068f, 0.075f, 0.068f, 0.055f };
            for (int f = 0; f < 4; f++)
            {
                // Fingers are spaced 0.019 apart along z: 0.028, 0.009, -0.010 and -0.029, times
                // size.
                float z = (0.028f - f * 0.019f) * sc;
                float len = fl[f] * sc;
                var j0 = new V3(-side * 0.003f * sc, y0 - 0.088f * sc, z);
                // A fist curls the fingers inward (-side) and up. Open fingers hang almost
                // straight, with a slight inward lean.
                V3 bend = fist ? new V3(-side * 0.035f, 0.030f, 0f) * sc
                               : new V3(-side * 0.012f, 0f, 0.004f) * sc;
                // The middle joint sits at 55% of the length with 40% of the bend; the tip gets
                // the full length and the full bend, which curves the finger.
                var j1 = j0 + new V3(0f, -len * 0.55f, 0f) + bend * 0.4f;
                var j2 = j0 + new V3(0f, -len, 0f) + bend;
                g.Tube(new List<V3> { j0, j1, j2 }, new List<float> { .0105f * sc, .0095f * sc, .008f * sc },
                    new List<float> { .0105f * sc, .0095f * sc, .008f * sc }, V3.Right, 7, 0.6f, 1f, null, false, false, 1f, 1f);
            }
            // The thumb roots higher and further forward than the fingers and angles forward and
            // inward over three points.
            var tz = new V3(-side * 0.008f * sc, y0 - 0.030f * sc, 0.035f * sc);
            g.Tube(new List<V3> { tz, tz + new V3(-side * 0.010f, -0.025f, 0.018f) * sc,
                tz + new V3(-side * 0.018f, -0.050f, 0.022f) * sc },
                new List<float> { .012f * sc, .010f * sc, .0085f * sc },
                new List<float> { .012f * sc, .010f * sc, .0085f * sc }, V3.Right, 7, 0.6f, 1f, null, false, false, 1f, 1f);
        }

        /// <summary>Human-head silhouette. Positive local z is the face.</summary>
        private static V3 HeadPoint(V3 d, float scale)
        {
            // Below the equator the width narrows toward the jaw. At d.Y = -1 the factor is 1 -
            // 0.30 = 0.70, so the chin is 30% narrower than the temples.
            float x = d.X * 0.098f * (d.Y < 0 ? 1f - 0.30f * (float)Math.Pow(-d.Y, 1.3) : 1f);
            // The lower half uses a taller radius (0.134) than the crown (0.118). For example d =
            // (0, -1, 0) at HS gives y = -0.134 × 1.12 ≈ -0.150.
            float y = d.Y * (d.Y < 0 ? 0.134f : 0.118f);
            // The lower front is pushed forward by up to 10% toward the chin, and the whole back
            // half is 8% deeper than the front.
            float z = d.Z * 0.108f
                      * (d.Z > 0 && d.Y < 0 ? 1f + 0.10f * -d.Y : 1f)
                      * (d.Z < 0 ? 1.08f : 1f);
            return new V3(x, y, z) * scale;
        }

        /// <summary>A point on the front of the head surface at x/y, lifted by lift.</summary>
        internal static V3 OnFace(float x, float y, float lift = 0.003f, float scale = HS)
        {
            // Divides x and y by the radii HeadPoint uses (0.098 across, 0.134 or 0.118 tall) to
            // get normalised u and v, then takes the sphere-like front depth at that spot.
            float u = x / (0.098f * scale), v = y / ((y < 0 ? 0.134f : 0.118f) * scale);
            // The 0.02 floor keeps the square root real for points outside the outline, where the
            // result levels off at about 0.14 of the full depth. Example OnFace(0, -0.066) at HS:
            // v ≈ -0.440, root ≈ 0.898, times 0.121 ≈ 0.1086, times the chin boost 1.044 ≈ 0.1134,
            // then plus lift.
            float front = (float)Math.Sqrt(Math.Max(0.02f, 1 - u * u - v * v)) * 0.108f * scale
                          * (y < 0 ? 1f + 0.10f * Math.Min(1f, -v) : 1f);
            // x and y pass through unchanged; only z is computed, so features land where the
            // caller placed them in the plane.
            return new V3(x, y, front + lift);
        }

        /// <summary>Skull surface built from HeadPoint.</summary>
        private static void Skull(MeshBuilder g, float scale = HS)
        {
            // u wraps once around the vertical axis and v runs from the bottom pole to the top.
            // The unit direction is fed to HeadPoint, and an angle of a quarter turn points along
            // +z, the face.
            g.Grid(24, 16, (u, v) =>
            {
                double a = u * 2 * Math.PI, pp = (v - 0.5) * Math.PI;
                return HeadPoint(new V3((float)(Math.Cos(pp) * Math.Cos(a)), (float)Math.Sin(pp),
                    (float)(Math.Cos(pp) * Math.Sin(a))), scale);
            }, 2.5f, 1.5f, false);
        }

        /// <summary>Skull, nose, ears, cheeks, jaw, lips and optional eyes on the head part.</summary>
        private static void Face(Rig r, string head, int skin, int white, int iris, int lips,
            bool eyes, float scale = HS)
        {
            // Skull, nose, ears, cheeks and jaw all go into the one builder for the head and skin
            // pair.
            var g = r.G(head, skin);
            Skull(g, scale);
            float s = scale;
            // nose
            g.Blob(Xf.Rot(new V3(0f, -0.012f, 0.112f) * s, -12f, 0f, 0f),
                0.014f * s, 0.030f * s, 0.022f * s, 10, 8, 2f, null, 1f, 1f);
            // A second blob, wider and flatter, sits just above and behind the first nose blob.
            g.Blob(Xf.At(new V3(0f, -0.004f, 0.100f) * s), 0.024f * s, 0.008f * s, 0.010f * s, 10, 6, 2f, null, 1f, 1f);
            // sx mirrors each feature to the left (-1) and right (+1). Cheek and jaw are placed
            // with OnFace, sunk slightly so they merge into the skull.
            foreach (float sx in new[] { -1f, 1f })
            {
                // ear
                g.Blob(Xf.Rot(new V3(sx * 0.097f, -0.005f, -0.004f) * s, 0f, sx * -10f, 0f), 0.012f * s, 0.031f * s, 0.022f * s, 10, 8, 2f, null, 1f, 1f);
                // cheek ridge
                g.Blob(Xf.At(OnFace(sx * 0.036f, 0.037f, -0.004f, s)), 0.026f * s, 0.007f * s, 0.012f * s, 10, 6, 2f, null, 1f, 1f);
                // jaw
                g.Blob(Xf.At(OnFace(sx * 0.055f, -0.045f, -0.006f, s)), 0.020f * s, 0.018f * s, 0.010f * s, 8, 6, 2f, null, 1f, 1f);
            }
            // The lips use their own material. The three OnFace points follow the face curve, and
            // the middle one sits a little lower and further out.
            var lp = r.G(head, lips);
            lp.Tube(new List<V3> { OnFace(-0.024f, -0.062f, 0f, s), OnFace(0f, -0.066f, 0.001f, s),
                OnFace(0.024f, -0.062f, 0f, s) },
                new List<float> { 0.0035f * s, 0.0040f * s, 0.0035f * s }, V3.Up, 6, 1f, 1f, null, 1f, 1f);
            // Without eyes the head ends at the lips, so the white and iris materials are never
            // used. Gojo passes skin for both.
            if (!eyes) return;
            // eyeballs set into the face surface
            foreach (float sx in new[] { -1f, 1f })
            {
                // Each eye centre is sunk 0.006 below the face surface, so part of the white sits
                // inside the skull.
                var c = OnFace(sx * 0.037f, 0.017f, -0.006f, s);
                r.G(head, white).Blob(Xf.At(c), 0.017f * s, 0.0095f * s, 0.008f * s, 10, 6, 2f, null, 1f, 1f);
                // The iris is centred 0.006 × scale in front of the white's centre, so it shows
                // through. When white and iris are the same material, as with Sukuna, both land in
                // one builder.
                r.G(head, iris).Blob(Xf.At(c + new V3(0f, 0f, 0.006f * s)), 0.0075f * s, 0.0075f * s, 0.004f * s, 8, 6, 2f, null, 1f, 1f);
            }
        }

        /// <summary>
        /// The neck runs from 0.22 to 0.06 below the head origin, leaning slightly back. With the
        /// head placed 0.86 above Chest, its base sits near chest height 0.64, inside the collars
        /// (from 0.60 up).
        /// </summary>
        private static void Neck(MeshBuilder g, float r = 0.052f)
        {
            g.Tube(new List<V3> { new V3(0, -0.22f, -0.005f), new V3(0, -0.13f, -0.010f),
                new V3(0, -0.06f, -0.012f) },
                new List<float> { r * 1.1f, r, r * .95f }, new List<float> { r * 1.15f, r, r * .95f }, V3.Fwd,
                12, 0f, 0f, null, false, false, 1f, 1f);
        }

        /// <summary>Spiky hair: a cap blob plus spikes spread over the skull on a golden-angle
        /// spiral down to minY, and optional fringe spikes over the forehead.</summary>
        private static void Hair(MeshBuilder g, int count, float len0, float len1, float radius,
            V3 bias, float spread, int seed, float minY = -0.15f, int fringe = 0, float scale = HS)
        {
            // Every draw below comes from this one stream in a fixed order, so changing a seed or
            // adding a draw changes every later spike.
            var rng = new System.Random(seed);
            // The cap's modifier pulls the forehead region in by 8% and the lower back by 5%.
            g.Blob(Xf.At(new V3(0f, 0.022f, -0.012f) * scale), 0.106f * scale, 0.108f * scale, 0.120f * scale,
                20, 12, 2f,
                d => d.Z > 0.35f && d.Y < 0.5f ? 0.92f : d.Y < -0.2f ? 0.95f : 1f, 1f, 1f);
            // The golden angle, about 2.4 radians, spreads points evenly around the spiral.
            double golden = Math.PI * (3 - Math.Sqrt(5));
            for (int i = 0; i < count; i++)
            {
                // y steps evenly from just under 1 down toward minY. Example count 46, minY -0.05:
                // the first spike is at y ≈ 0.989 and the last at ≈ -0.039.
                float y = 1f - (i + 0.5f) / count * (1f - minY);
                // The radius of that latitude circle on the unit sphere; the clamp guards against
                // y drifting past ±1.
                float sr = (float)Math.Sqrt(Math.Max(0f, 1f - y * y));
                double a = i * golden;
                var d = new V3((float)Math.Cos(a) * sr, y, (float)Math.Sin(a) * sr);
                // Skipped directions draw no random numbers, and they make the real spike count
                // smaller than count.
                if (d.Z > 0.45f && d.Y < 0.55f) continue;            // forehead stays clean
                // Roots sit on the skull from HeadPoint, lifted and pushed back slightly.
                var head = HeadPoint(d, scale) + new V3(0f, 0.015f, -0.005f) * scale;
                // The spike direction blends the surface direction with bias. A smaller spread
                // lets bias dominate, so the hair sweeps the same way.
                var outDir = (d * spread + bias).Norm;
                // The length is uniform between len0 and len1, then scaled with the head.
                float len = (len0 + (float)rng.NextDouble() * (len1 - len0)) * scale;
                // The tip is jittered sideways and front-to-back by up to ±12.5% of the length.
                var tip = head + outDir * len + new V3(((float)rng.NextDouble() - .5f), 0f, (float)rng.NextDouble() - .5f) * len * 0.25f;
                // The mid point leans 60% along the surface direction, which curves the spike out
                // of the skull before it turns to its tip.
                var mid = head + (d * 0.6f + outDir * 0.4f).Norm * len * 0.5f;
                // The base is sunk 0.012 × scale into the skull so no gap shows. The thickness
                // varies between 0.8 and 1.2 times radius.
                g.Spike(head - d * 0.012f * scale, mid, tip, radius * scale * (0.8f + 0.4f * (float)rng.NextDouble()), 6, 6, 0.08f);
            }
            // Fringe spikes come after the spiral and keep drawing from the same stream.
            for (int f = 0; f < fringe; f++)                          // fringe spikes over the forehead
            {
                // Spreads roots evenly from -0.07 to +0.07 across the forehead; with six spikes
                // the step is 0.028. The Max keeps the divisor at least 1, so a single fringe
                // spike sits at -0.07.
                float x = (-0.07f + f * 0.14f / Math.Max(1, fringe - 1)) * scale;
                var root = new V3(x, 0.085f * scale, 0.085f * scale);
                // Each tip drops 0.090 to 0.110 and comes 0.050 forward, leaning outward with its
                // root's x.
                var tip = root + new V3(x * 0.4f, -0.090f - 0.020f * (float)rng.NextDouble(), 0.050f) * scale;
                g.Spike(root, root + new V3(x * 0.2f, -0.02f, 0.045f) * scale, tip, radius * scale * 0.85f, 6, 6, 0.08f);
            }
        }

        /// <summary>Shoe: upper and flat sole as two blobs in their own materials.</summary>
        private static void Shoe(MeshBuilder upper, MeshBuilder sole, float y, float size = 1f)
        {
            // The modifier keeps the underside full, widens the heel by 5% and slims the upper toe
            // by 8%.
            upper.Blob(Xf.At(0f, y + 0.012f, 0.045f), 0.055f * size, 0.050f * size, 0.125f * size, 16, 10, 2.6f,
                d => d.Y < 0 ? 1f : d.Z < 0 ? 1.05f : 0.92f, 1f, 1f);
            // The sole sits 0.042 below the upper's centre, a little wider and longer, and
            // flattened to 0.016 tall.
            sole.Blob(Xf.At(0f, y - 0.030f, 0.045f), 0.060f * size, 0.016f * size, 0.130f * size, 16, 6, 3.5f, null, 1f, 1f);
        }

        /// <summary>
        /// Declares the part names the other helpers use. The root Hips sits 1 unit up; Chest,
        /// Head, legs and arms each name their parent.
        /// </summary>
        private static void Skeleton(Rig r, float shoulder, float hipX, float upperArm = 0.32f)
        {
            r.Part("Hips", null, new V3(0f, 1f, 0f), 0f, 0f, 0f);
            r.Part("Chest", "Hips", new V3(0, 0.08f, 0f), 0f, 0f, 0f);
            r.Part("Head", "Chest", new V3(0, 0.86f, 0f), 0f, 0f, 0f);
            // L is placed at negative x and R at positive x; Hand uses the same sign convention.
            foreach (string s in new[] { "L", "R" })
            {
                float sx = s == "L" ? -1f : 1f;
                r.Part("Leg " + s, "Hips", new V3(sx * hipX, 0, 0f), 0f, 0f, 0f);
                r.Part("Leg " + s + " Lower", "Leg " + s, new V3(0, -0.50f, 0f), 0f, 0f, 0f);
                r.Part("Arm " + s, "Chest", new V3(sx * shoulder, 0.55f, 0f), 0f, 0f, 0f);
                // The forearm joint sits upperArm below the shoulder, matching the 0.32 upper arm
                // segment Uniform draws.
                r.Part("Arm " + s + " Lower", "Arm " + s, new V3(0, -upperArm, 0f), 0f, 0f, 0f);
            }
            // Hand Point hangs 0.40 below the right forearm joint.
            r.Part("Hand Point", "Arm R Lower", new V3(0, -0.40f, 0f), 0f, 0f, 0f);
        }

        /// <summary>Human torso + simple arms/legs + neck shared by Gojo and Megumi.</summary>
        private static void Uniform(Rig r, int jacket, int trousers, int skin, int shoe, int sole,
            float coatLen, float bulk)
        {
            // No taper is given, so the jacket keeps the profile's full width at the waist.
            Torso(r.G("Chest", jacket), bulk);
            // The trousers blob at hip height scales with bulk in width and depth but not in
            // height.
            r.G("Chest", trousers).Blob(Xf.At(0f, -0.20f, -0.015f), 0.150f * bulk, 0.090f, 0.105f * bulk, 16, 10, 2f, null, 1f, 1f);
            // coat skirt below the waist, then shoulders
            r.G("Chest", jacket).Tube(new List<V3> { new V3(0, -0.02f, 0f), new V3(0, -0.02f - coatLen * 0.5f, -0.004f),
                new V3(0, -0.02f - coatLen, -0.010f) },
                new List<float> { 0.115f * bulk, 0.130f * bulk, 0.140f * bulk },
                new List<float> { 0.170f * bulk, 0.200f * bulk, 0.218f * bulk }, V3.Fwd, 20, 0f, 0.15f, null, false, false, 4f, 4f);
            // Shoulder blobs sit at height 0.56, between the widest torso rings (0.52 and 0.62),
            // so they round off the top.
            foreach (float sx in new[] { -1f, 1f })
                r.G("Chest", jacket).Blob(Xf.At(sx * 0.245f * bulk, 0.56f, 0f), 0.095f, 0.068f, 0.080f, 14, 10, 2f, null, 1f, 1f);
            foreach (string s in new[] { "L", "R" })
            {
                float sx = s == "L" ? -1f : 1f;
                // Thighs are 0.50 long, matching the 0.50 offset of the lower leg part in
                // Skeleton.
                Segment(r.G("Leg " + s, trousers), 0.50f, 0.088f, 0.070f, 1.05f, sides: 12, cap0: 0.3f);
                Segment(r.G("Leg " + s + " Lower", trousers), 0.44f, 0.072f, 0.054f, bend: -0.004f, sides: 12, cap0: 0.8f);
                // The shoe goes at -0.47, near the end of the 0.44 shin segment, so it covers the
                // segment's end.
                Shoe(r.G("Leg " + s + " Lower", shoe), r.G("Leg " + s + " Lower", sole), -0.47f);
                Segment(r.G("Arm " + s, jacket), 0.32f, 0.064f, 0.053f, 1.05f, sides: 12, cap0: 0.5f);
                Segment(r.G("Arm " + s + " Lower", jacket), 0.27f, 0.054f, 0.046f, sides: 12, cap0: 0.8f);
                // The cuff ring sits at -0.265, just above the 0.27 forearm end, with a radius
                // equal to the segment's end radius of 0.046.
                r.G("Arm " + s + " Lower", jacket).Torus(Xf.At(0f, -0.265f, 0f), 0.046f, 0.008f, 16, 6, -1f);  // cuff
                // The hand starts just below the cuff, and sx mirrors its fingers for each side.
                Hand(r.G("Arm " + s + " Lower", skin), sx, -0.275f);
            }
            // The neck belongs to Head rather than Chest, so it moves with the head.
            Neck(r.G("Head", skin));
        }

        /// <summary>High collar: a short tube around the neck.</summary>
        private static void Collar(MeshBuilder g, float y0, float y1, float r0, float r1)
        {
            // Three rings run from radius r0 at y0 to r1 at y1, each 4% to 5% shallower
            // front-to-back than it is wide.
            g.Tube(new List<V3> { new V3(0f, y0, 0f), new V3(0f, (y0 + y1) * 0.5f, 0f), new V3(0f, y1, 0f) },
                new List<float> { r0 * .95f, (r0 + r1) * .48f, r1 * .95f },
                new List<float> { r0, (r0 + r1) * .5f, r1 }, V3.Fwd, 20, 0f, 0f, null, false, true, 4f, 4f);
        }

        // ---------------- Gojo ----------------
        public static Rig Gojo()
        {
            // Gojo is built in this order: materials, skeleton, body, collar and pendant, face,
            // blindfold, hair.
            var r = new Rig("Gojo");
            // Mat returns an index that r.G pairs with a part name to select a builder.
            int cloth = r.Mat("Uniform", .05f, .06f, .10f, 0f, 0f, 0f, "cloth", .25f);
            int skin = r.Mat("Skin", .95f, .82f, .74f, 0f, 0f, 0f, "skin", .30f);
            int hair = r.Mat("Hair", .95f, .96f, 1f, .18f, .22f, .30f, "hair", .40f);
            int blind = r.Mat("Blindfold", .02f, .02f, .025f, 0f, 0f, 0f, "cloth", .25f);
            int shoe = r.Mat("Shoes", .025f, .025f, .030f, 0f, 0f, 0f, "plain", .6f);
            int sole = r.Mat("Soles", .08f, .08f, .08f, 0f, 0f, 0f, "plain", .25f);
            int gold = r.Mat("Gold", .85f, .65f, .28f, .12f, .08f, .02f, "metal", .7f);
            int lips = r.Mat("Lips", .75f, .55f, .52f, 0f, 0f, 0f, "skin", .25f);
            // The skeleton comes first because every later call addresses parts by name.
            Skeleton(r, shoulder: 0.30f, hipX: 0.12f, upperArm: 0.32f);
            // The same cloth index serves as both jacket and trousers.
            Uniform(r, cloth, cloth, skin, shoe, sole, coatLen: 0.42f, bulk: 1f);
            Collar(r.G("Chest", cloth), 0.60f, 0.78f, 0.088f, 0.094f);
            // collar pendant
            r.G("Chest", gold).Torus(Xf.Look(new V3(0f, 0.70f, 0.096f), V3.Down, V3.Fwd), 0.017f, 0.004f, 16, 6, -1f);
            // The inner ring sits 0.002 further forward than the outer one.
            r.G("Chest", gold).Torus(Xf.Look(new V3(0f, 0.70f, 0.098f), V3.Down, V3.Fwd), 0.008f, 0.003f, 12, 6, -1f);
            // Eyes are off, so only skull, nose, ears, cheeks, jaw and lips are built before the
            // band.
            Face(r, "Head", skin, skin, skin, lips, eyes: false, scale: HS);
            // blindfold band around the head at eye height
            var band = new List<V3>(); var lr = new List<float>(); var ld = new List<float>();
            // 32 points round a closed ellipse at eye height 0.020 × HS. The side radius (0.104)
            // exceeds the skull's 0.098, so the band stands clear of the head.
            for (int i = 0; i < 32; i++)
            {
                double a = i / 32.0 * 2 * Math.PI;
                // The front radius is 0.113 and the back 0.118, following HeadPoint's deeper back
                // (0.108 × 1.08 ≈ 0.117). Example a = a quarter turn: z = 0.113 × 1.12 ≈ 0.127.
                band.Add(new V3((float)Math.Cos(a) * .104f, .020f,
                    (float)Math.Sin(a) * (Math.Sin(a) > 0 ? .113f : .118f)) * HS);
                lr.Add(0.028f); ld.Add(0.007f);
            }
            // The closed flag joins the last point back to the first.
            r.G("Head", blind).Tube(band, lr, ld, V3.Up, 6, 0f, 0f, null, true, false, 1f, 1f);  // closed ring
            // A small blob at the back of the head, on the band.
            r.G("Head", blind).Blob(Xf.At(0f, 0.022f, -0.134f), 0.024f, 0.022f, 0.015f, 10, 8, 2f, null, 1f, 1f);
            // The strong upward, backward bias with a small spread gives upswept hair. minY -0.05
            // keeps the spikes on the upper skull, and six fringe spikes cover the forehead.
            Hair(r.G("Head", hair), count: 46, len0: 0.12f, len1: 0.20f, radius: 0.024f,
                bias: new V3(0f, 1.10f, -0.35f), spread: 0.7f, seed: 7, minY: -0.05f, fringe: 6);
            return r;
        }

        // ---------------- Megumi ----------------
        public static Rig Megumi()
        {
            var r = new Rig("Megumi");
            int cloth = r.Mat("Uniform", .045f, .05f, .085f, 0f, 0f, 0f, "cloth", .25f);
            int skin = r.Mat("Skin", .93f, .80f, .72f, 0f, 0f, 0f, "skin", .30f);
            int hair = r.Mat("Hair", .035f, .035f, .05f, .04f, .035f, .10f, "hair", .45f);
            int white = r.Mat("Eye White", .92f, .92f, .90f, 0f, 0f, 0f, "plain", .25f);
            int iris = r.Mat("Iris", .08f, .26f, .30f, .02f, .06f, .07f, "plain", .25f);
            int shoe = r.Mat("Sneakers", .07f, .08f, .12f, 0f, 0f, 0f, "cloth", .25f);
            int sole = r.Mat("Soles", .88f, .88f, .86f, 0f, 0f, 0f, "plain", .25f);
            int btn = r.Mat("Buttons", .80f, .64f, .30f, .08f, .06f, .02f, "metal", .7f);
            int lips = r.Mat("Lips", .72f, .52f, .50f, 0f, 0f, 0f, "skin", .25f);
            Skeleton(r, shoulder: 0.29f, hipX: 0.12f, upperArm: 0.32f);
            Uniform(r, cloth, cloth, skin, shoe, sole, coatLen: 0.14f, bulk: 0.96f);  // short school jacket
            // A lower collar (0.60 to 0.73) than Gojo's.
            Collar(r.G("Chest", cloth), 0.60f, 0.73f, 0.084f, 0.088f);
            // buttons down the jacket front, following the torso surface
            for (int i = 0; i < 4; i++)
            {
                // Buttons at heights 0.52, 0.37, 0.22 and 0.07. FrontZ uses the same 0.96 bulk as
                // the jacket. Example at 0.37: depth ≈ 0.1297 × 0.96 ≈ 0.1245, plus 0.004 gives
                // 0.1285.
                float by = 0.52f - i * 0.15f;
                r.G("Chest", btn).Blob(Xf.At(0f, by, FrontZ(by, 0.96f) + 0.004f), 0.013f, 0.013f, 0.006f, 10, 6, 2f, null, 1f, 1f);
            }
            // Separate white and iris materials give visible eyes.
            Face(r, "Head", skin, white, iris, lips, eyes: true, scale: HS);
            // A weaker bias with a full spread lets the spikes point more along the skull, and
            // minY -0.25 carries hair lower down the head.
            Hair(r.G("Head", hair), count: 56, len0: 0.12f, len1: 0.22f, radius: 0.030f,
                bias: new V3(0f, 0.6f, -0.15f), spread: 1f, seed: 5, minY: -0.25f, fringe: 4);
            return r;
        }

        // ---------------- Sukuna ----------------
        public static Rig Sukuna()
        {
            var r = new Rig("Sukuna");
            int kimono = r.Mat("Kimono", .88f, .86f, .82f, 0f, 0f, 0f, "silk", .35f);
            int under = r.Mat("Under Kimono", .07f, .05f, .05f, 0f, 0f, 0f, "silk", .25f);
            int obi = r.Mat("Obi", .06f, .05f, .05f, 0f, 0f, 0f, "cloth", .25f);
            int hakama = r.Mat("Hakama", .80f, .78f, .74f, 0f, 0f, 0f, "cloth", .25f);
            int skin = r.Mat("Skin", .93f, .78f, .68f, 0f, 0f, 0f, "skin", .30f);
            int hair = r.Mat("Hair", .95f, .55f, .62f, .20f, .06f, .08f, "hair", .40f);
            int marks = r.Mat("Markings", .08f, .02f, .03f, 0f, 0f, 0f, "plain", .25f);
            int eyes = r.Mat("Eyes", .9f, .05f, .05f, 1f, .05f, .05f, "plain", .25f);
            int sandal = r.Mat("Sandals", .2f, .15f, .1f, 0f, 0f, 0f, "wood", .25f);
            int lips = r.Mat("Lips", .55f, .30f, .30f, 0f, 0f, 0f, "skin", .25f);
            // Sukuna builds its skeleton by hand because it has four arms and none of Skeleton's
            // two-arm names.
            r.Part("Hips", null, new V3(0f, 1f, 0f), 0f, 0f, 0f);
            r.Part("Chest", "Hips", new V3(0, 0.08f, 0f), 0f, 0f, 0f);
            r.Part("Head", "Chest", new V3(0, 0.86f, 0f), 0f, 0f, 0f);
            foreach (string L in new[] { "L", "R" })
            {
                float sx = L == "L" ? -1f : 1f;
                // The hips are slightly wider than in Skeleton.
                r.Part("Leg " + L, "Hips", new V3(sx * 0.130f, 0, 0), 0f, 0f, 0f);
                r.Part("Leg " + L + " Lower", "Leg " + L, new V3(0, -0.50f, 0f), 0f, 0f, 0f);
            }
            // four arms: Arm 0/1 are the upper pair, Arm 2/3 the lower pair
            for (int i = 0; i < 4; i++)
            {
                // Even indices go to the left (-x) and odd indices to the right.
                float side = i % 2 == 0 ? -1f : 1f;
                bool upper = i < 2;
                // The upper pair matches Skeleton's shoulder height of 0.56; the lower pair sits
                // at 0.30 and 0.02 further back.
                r.Part("Arm " + i, "Chest", new V3(side * 0.31f, upper ? 0.56f : 0.30f, upper ? 0f : -0.02f), 0f, 0f, 0f);
                r.Part("Arm " + i + " Lower", "Arm " + i, new V3(0, -0.32f, 0f), 0f, 0f, 0f);
            }
            // Hand Point hangs from Arm 3, the lower right arm.
            r.Part("Hand Point", "Arm 3 Lower", new V3(0, -0.40f, 0f), 0f, 0f, 0f);
            // trunk and kimono shoulders
            Torso(r.G("Chest", kimono), 1.08f);
            foreach (float sx in new[] { -1f, 1f })
                r.G("Chest", kimono).Blob(Xf.At(sx * 0.26f, 0.565f, 0f), 0.10f, 0.07f, 0.088f, 14, 10, 2f, null, 1f, 1f);
            // dark under-kimono showing in the neckline
            r.G("Chest", under).Blob(Xf.At(0f, 0.47f, FrontZ(0.47f, 1.08f) - 0.012f), 0.06f, 0.16f, 0.022f, 12, 10, 2f, null, 1f, 1f);
            // side +1 is drawn in kimono and side -1 in the under-kimono material. Each lapel runs
            // from x = -0.055 × side at the neck to 0.105 × side at the waist, so the two cross.
            foreach (float side in new[] { 1f, -1f })  // crossed lapels
            {
                var pts = new List<V3>();
                // Nine points, evenly spaced from height 0.68 down to 0.02.
                for (int i = 0; i <= 8; i++)
                {
                    float f = i / 8f;
                    float y = 0.68f - 0.66f * f;
                    float x = side * (-0.055f + 0.16f * f);
                    // Each point follows the trunk's front through FrontZ. The kimono lapel is
                    // lifted a further 0.004, so it lies over the dark one where they cross.
                    pts.Add(new V3(x, y, FrontZ(y, 1.08f) + 0.006f + (side > 0 ? 0.004f : 0f)));
                }
                var rr = new List<float>(); var dd = new List<float>();
                // Every point gets the same width and depth, so the lapel is an even strip.
                foreach (var _ in pts) { rr.Add(0.030f); dd.Add(0.007f); }
                r.G("Chest", side > 0 ? kimono : under).Tube(pts, rr, dd, V3.Right, 6, 0.5f, 0.5f, null, false, false, 1f, 1f);
            }
            // obi sash around the waist
            var sash = new List<V3>(); var cr = new List<float>(); var cdd = new List<float>();
            // The sash is an ellipse of about 0.186 by 0.127 at height 0.040, a slightly larger
            // copy of the skirt shape scaled by the same 1.08 bulk.
            for (int i = 0; i < 32; i++)
            {
                double a = i / 32.0 * 2 * Math.PI;
                sash.Add(new V3((float)Math.Cos(a) * .172f * 1.08f, 0.040f, (float)Math.Sin(a) * .118f * 1.08f));
                cr.Add(0.070f); cdd.Add(0.014f);
            }
            // Closed ring, like Gojo's band.
            r.G("Chest", obi).Tube(sash, cr, cdd, V3.Up, 6, 0f, 0f, null, true, false, 1f, 1f);
            // The knot sits at the back, z = -0.135.
            r.G("Chest", obi).Blob(Xf.At(0f, 0.05f, -0.135f), 0.080f, 0.05f, 0.035f, 12, 8, 2.6f, null, 1f, 1f);  // knot
            // skirt over the waist
            r.G("Chest", kimono).Tube(new List<V3> { new V3(0f, 0f, 0f), new V3(0f, -0.18f, -0.005f),
                new V3(0f, -0.34f, -0.010f) },
                new List<float> { 0.125f, 0.135f, 0.140f }, new List<float> { 0.180f, 0.195f, 0.205f }, V3.Fwd, 20, 0f, 0.2f,
                null, false, false, 4f, 4f);
            // hakama legs with pleat ripples
            foreach (string L in new[] { "L", "R" })
            {
                // The modifier scales each ring's radius between 1.00 and 1.05 times by angle,
                // which gives the pleat ripples.
                var pl = new[] { new V3(0, 0.04f, 0), new V3(0, -0.25f, 0), new V3(0, -0.56f, 0) };
                r.G("Leg " + L, hakama).Tube(pl,
                    new List<float> { 0.120f, 0.135f, 0.150f }, new List<float> { 0.120f, 0.135f, 0.150f },
                    V3.Fwd, 16, 0.4f, 0f,
                    (ring, th) => 1f + 0.05f * (float)Math.Abs(Math.Sin(th * 5)), false, false, 4f, 4f);
                // The lower hakama widens to 0.19 and drifts slightly forward, flaring over the
                // foot.
                var pl2 = new[] { new V3(0, 0.04f, 0), new V3(0, -0.20f, 0.005f), new V3(0, -0.42f, 0.010f) };
                r.G("Leg " + L + " Lower", hakama).Tube(pl2,
                    new List<float> { 0.150f, 0.170f, 0.190f }, new List<float> { 0.150f, 0.170f, 0.190f },
                    V3.Fwd, 16, 0f, 0.12f,
                    (ring, th) => 1f + 0.05f * (float)Math.Abs(Math.Sin(th * 5)), false, false, 4f, 4f);
                // A bare foot blob, with the sandal 0.04 below it and a little larger.
                r.G("Leg " + L + " Lower", skin).Blob(Xf.At(0f, -0.46f, 0.040f), 0.045f, 0.035f, 0.10f, 12, 8, 2.4f, null, 1f, 1f);
                r.G("Leg " + L + " Lower", sandal).Blob(Xf.At(0f, -0.50f, 0.045f), 0.058f, 0.015f, 0.13f, 14, 6, 4f, null, 1f, 1f);
            }
            // Arm geometry uses the same index-to-side rule as the part declarations above.
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                bool upper = i < 2;
                var s = "Arm " + i; var ls = s + " Lower";
                // The upper pair wears sleeves and shows only skin forearms. The lower pair is
                // bare skin with dark bands.
                if (upper)
                {
                    Segment(r.G(s, kimono), 0.32f, 0.070f, 0.058f, sides: 12, cap0: 0.8f);
                    // wide hanging sleeve
                    r.G(s, kimono).Tube(new List<V3> { new V3(0, 0.03f, 0), new V3(0, -0.2f, -0.02f),
                        new V3(0, -0.42f, -0.06f), new V3(0, -0.50f, -0.08f) },
                        new List<float> { 0.090f, 0.150f, 0.190f, 0.20f }, new List<float> { 0.082f, 0.095f, 0.105f, 0.108f },
                        V3.Fwd, 14, 0.4f, 0f, null, false, true, 4f, 4f);
                    // The forearm sits under the long sleeve, which hangs to 0.50 below the
                    // shoulder.
                    Segment(r.G(ls, skin), 0.27f, 0.050f, 0.040f, sides: 12, cap0: 0.8f);
                }
                else
                {
                    // The bare upper arm is slightly thinner than the sleeved one (0.062 vs
                    // 0.070).
                    Segment(r.G(s, skin), 0.32f, 0.062f, 0.050f, sides: 12, cap0: 0.8f);
                    Segment(r.G(ls, skin), 0.27f, 0.050f, 0.040f, sides: 12, cap0: 0.8f);
                    // Two bands on the upper segment, with a radius just under the segment's top
                    // radius of 0.062.
                    foreach (float y in new[] { -0.10f, -0.18f })
                        r.G(s, marks).Torus(Xf.At(0, y, 0f), 0.061f, 0.0045f, 16, 5, -1f);
                    foreach (float y in new[] { -0.07f, -0.14f })
                        r.G(ls, marks).Torus(Xf.At(0, y, 0f), 0.048f, 0.004f, 16, 5, -1f);
                }
                // Every arm gets a hand at 1.05 scale, mirrored by side.
                Hand(r.G(ls, skin), side, -0.275f, 1.05f);
            }
            // A slightly thicker neck than the default 0.052.
            Neck(r.G("Head", skin), 0.056f);
            // The Eyes material is used for both white and iris, so both blobs share one builder.
            Face(r, "Head", skin, eyes, eyes, lips, eyes: true, scale: HS);
            foreach (float sx in new[] { -1f, 1f })   // second eyes and cheek markings
            {
                // A second, smaller pair of eyes sits lower and further out. OnFace uses its
                // default HS scale here.
                r.G("Head", eyes).Blob(Xf.At(OnFace(sx * 0.050f, -0.008f, -0.004f)), 0.013f, 0.0065f, 0.006f, 8, 6, 2f, null, 1f, 1f);
                // Three-point marks under each eye, curved by OnFace.
                r.G("Head", marks).Tube(new List<V3> { OnFace(sx * 0.028f, -0.022f, 0.001f), OnFace(sx * 0.060f, -0.030f, .001f),
                    OnFace(sx * 0.085f, -0.022f, .001f) },
                    new List<float> { .0028f, .0032f, .0022f }, V3.Up, 5, 1f, 1f, null, 1f, 1f);
                // A short two-point mark lower on each cheek.
                r.G("Head", marks).Tube(new List<V3> { OnFace(sx * 0.07f, -0.050f, .001f), OnFace(sx * 0.085f, -0.065f, .001f) },
                    new List<float> { .0030f, .0020f }, V3.Up, 5, 1f, 1f, null, 1f, 1f);
            }
            // An arc across the forehead at height 0.07.
            r.G("Head", marks).Tube(new List<V3> { OnFace(-0.035f, 0.07f, .001f), OnFace(0f, 0.075f, .001f),
                OnFace(0.035f, 0.07f, .001f) },
                new List<float> { .0025f, .0032f, .0025f }, V3.Up, 5, 1f, 1f, null, 1f, 1f);
            // Shorter spikes with minY 0 keep the hair on the upper half of the head, with no
            // fringe.
            Hair(r.G("Head", hair), count: 40, len0: 0.07f, len1: 0.12f, radius: 0.026f,
                bias: new V3(0f, 0.9f, -0.45f), spread: 0.8f, seed: 13, minY: 0f, fringe: 0);
            return r;
        }

        // ---------------- Mahoraga ----------------
        public static Rig Mahoraga()
        {
            // Mahoraga's own skeleton adds a Wheel part above the head and a sword on the right
            // forearm.
            var r = new Rig("Mahoraga");
            int body = r.Mat("Body", .84f, .81f, .78f, 0.08f, 0.08f, 0.09f, "skin", .35f);
            int cloth = r.Mat("Cloth", .09f, .08f, .09f, 0f, 0f, 0f, "cloth", .25f);
            int gold = r.Mat("Gold", .86f, .68f, .30f, .25f, .18f, .04f, "metal", .75f);
            int blade = r.Mat("Blade", .86f, .89f, .93f, .22f, .24f, .30f, "metal", .85f);
            int white = r.Mat("Wings", .90f, .88f, .85f, .08f, .08f, .08f, "feather", .25f);
            // The same root, chest and head offsets as Skeleton.
            r.Part("Hips", null, new V3(0f, 1f, 0f), 0f, 0f, 0f);
            r.Part("Chest", "Hips", new V3(0, 0.08f, 0f), 0f, 0f, 0f);
            r.Part("Head", "Chest", new V3(0, 0.86f, 0f), 0f, 0f, 0f);
            // wheel above the head, tilted back
            r.Part("Wheel", "Head", new V3(0, 0.26f, -0.010f), -6f, 0f, 0f);
            // Wider shoulders (0.42) and a longer upper arm (0.36) than the humans.
            foreach (string L in new[] { "L", "R" })
            {
                float sx = L == "L" ? -1f : 1f;
                r.Part("Leg " + L, "Hips", new V3(sx * 0.160f, 0, 0f), 0f, 0f, 0f);
                r.Part("Leg " + L + " Lower", "Leg " + L, new V3(0, -0.50f, 0f), 0f, 0f, 0f);
                r.Part("Arm " + L, "Chest", new V3(sx * 0.420f, 0.56f, 0), 0f, 0f, 0f);
                r.Part("Arm " + L + " Lower", "Arm " + L, new V3(0, -0.36f, 0f), 0f, 0f, 0f);
            }
            // The sword part is offset 0.04 outward and 0.30 down the right forearm, which matches
            // that forearm segment's length.
            r.Part("Sword of Extermination", "Arm R Lower", new V3(0.04f, -0.30f, 0f), 0f, 0f, 0f);
            // heavy trunk with tapered waist
            var tor = r.G("Chest", body); Torso(tor, 1.32f, taper: 0.78f);
            // sx mirrors each muscle group; the loop index s is separate from the outer sx.
            foreach (float sx in new[] { -1f, 1f })
            {
                // The deltoids sit at 0.36, beyond the trunk's widest ring (0.222 × 1.32 ≈ 0.293).
                tor.Blob(Xf.At(sx * 0.36f, 0.56f, 0f), 0.120f, 0.110f, 0.110f, 14, 10, 2f, null, 1f, 1f);          // massive deltoid
                // Placed with FrontZ at the same 1.32 bulk, sunk 0.030 so it merges with the
                // trunk, and rolled 8 degrees about z, mirrored per side.
                tor.Blob(Xf.Rot(new V3(sx * 0.10f, 0.45f, FrontZ(0.45f, 1.32f) - 0.030f), 0f, 0f, sx * -8f),  // pec on the surface
                    0.120f, 0.065f, 0.040f, 14, 10, 2.6f, null, 1f, 1f);
                // The trapezius sits at 0.69, just above the top torso ring, slightly back.
                tor.Blob(Xf.At(sx * 0.15f, 0.69f, -0.02f), 0.10f, 0.05f, 0.07f, 12, 8, 2f, null, 1f, 1f);  // trapezius
                // Three blobs per side at heights 0.25, 0.155 and 0.06. Example at 0.25: FrontZ ≈
                // 0.1257 × 1.32 ≈ 0.1659, times 0.95 minus 0.012 ≈ 0.1456.
                for (int s = 0; s < 3; s++)                                              // stomach muscles on the surface
                    tor.Blob(Xf.At(sx * 0.042f, 0.25f - s * 0.095f, FrontZ(0.25f - s * 0.095f, 1.32f) * 0.95f - 0.012f),
                        0.042f, 0.042f, 0.016f, 10, 8, 2.8f, null, 1f, 1f);
            }
            // gold belt ring
            var ring = new List<V3>(); var rr = new List<float>(); var rd = new List<float>();
            // 32 points round an ellipse of 0.185 by 0.15 at height -0.07.
            for (int i = 0; i < 32; i++)
            {
                double a = i / 32.0 * 2 * Math.PI;
                ring.Add(new V3((float)Math.Cos(a) * .185f, -.070f, (float)Math.Sin(a) * .15f)); rr.Add(0.030f); rd.Add(0.012f);
            }
            r.G("Chest", gold).Tube(ring, rr, rd, V3.Up, 6, 0f, 0f, null, true, false, 1f, 1f);  // closed ring
            // The loincloth is a blob under the belt. The two flaps that follow hang from -0.08 to
            // -0.50, the sx = +1 flap at the front (z 0.15 to 0.18) and the -1 flap mirrored at
            // the back.
            r.G("Chest", cloth).Blob(Xf.At(0f, -0.20f, -0.005f), 0.210f, 0.14f, 0.155f, 16, 10, 2f, null, 1f, 1f);  // loincloth
            // front and back cloth flaps
            foreach (float sx in new[] { 1f, -1f })
                r.G("Chest", cloth).Panel(6, 6, (u, v) => new V3(-0.12f + 0.24f * u, -0.08f - 0.42f * v, sx * (0.15f + 0.03f * v)),
                    1.0f, 2.0f, new V3(0, 0, -sx), 0.012f);
            // A much thicker neck (0.075).
            Neck(r.G("Head", body), 0.075f);
            // head
            var hd = r.G("Head", body);
            // The head does not use Skull or Face; it is one blob narrowed by up to 15% in its
            // lower half.
            hd.Blob(Xf.At(0f, 0f, 0f), 0.100f, 0.120f, 0.110f, 20, 14, 2f, d => d.Y < 0 ? 1f - 0.15f * -d.Y : 1f, 1f, 1f);
            // The jaw blob sits forward and down.
            hd.Blob(Xf.At(0f, -0.080f, 0.05f), 0.060f, 0.040f, 0.060f, 12, 8, 2f, null, 1f, 1f);                // jaw
            // white wings on both sides of the head
            foreach (float sx in new[] { -1f, 1f })
                for (int s = 0; s < 5; s++)
                {
                    // Five feathers per side, each stepping 0.020 out, 0.022 up and 0.025 back.
                    // Their lengths shrink by 0.008 per step (0.090 down to 0.058), and their
                    // rotations grow with s.
                    var root = new V3(sx * (0.03f + s * 0.020f), 0.025f + s * 0.022f, 0.1f - s * .025f);
                    r.G("Head", white).Blob(Xf.Rot(root + new V3(sx * 0.07f, 0.010f, -0.04f),
                        -20f - s * 6f, sx * (35f + s * 8f), sx * (20f + s * 10f)),
                        0.09f - s * 0.008f, 0.006f, 0.030f, 12, 4, 2.2f, null, 1f, 1f);
                }
            // eight-spoked wheel
            var wh = r.G("Wheel", gold);
            // The rim has radius 0.189.
            wh.Torus(Xf.At(V3.Zero), 0.189f, 0.0168f, 48, 10, 0.021f);
            // The hub sits slightly above the rim plane.
            wh.Torus(Xf.At(0f, 0.0084f, 0f), 0.042f, 0.0098f, 20, 6, -1f);          // hub
            // Eight spokes. A half-step offset puts them at 22.5°, 67.5° and so on.
            for (int k = 0; k < 8; k++)
            {
                // A horizontal unit direction for this spoke.
                double a = (k + 0.5) / 8 * 2 * Math.PI;
                var d = new V3((float)Math.Cos(a), 0f, (float)Math.Sin(a));
                // The 0.7 factor scales the spokes: they run from 0.0455 to 0.182, stopping just
                // inside the 0.189 rim.
                wh.Tube(new List<V3> { (d * .065f + V3.Up * .012f) * .7f, (d * .150f + V3.Up * .006f) * .7f,
                    (d * .260f) * .7f },
                    new List<float> { .0063f, .0056f, .0063f }, V3.Up, 6, 0.4f, 0.4f, null, 1f, 1f);  // spoke
                // The blade runs from 0.189, exactly on the rim, out to 0.245.
                var a0 = d * .270f * .7f; var a1 = d * .350f * .7f;
                wh.Tube(new List<V3> { a0, V3.Lerp(a0, a1, .5f), a1 },
                    new List<float> { .0098f, .0077f, .0084f }, V3.Up, 8, 0f, 0f, null, 1f, 1f);             // blade
                // A flat disc 55% along the blade, turned by Look toward the spoke direction.
                wh.Blob(Xf.Look(V3.Lerp(a0, a1, .55f), d, V3.Up), .0140f, .0140f, .0056f, 10, 6, 2f, null, 1f, 1f);
                // A ball 0.014 past the blade's end.
                wh.Blob(Xf.At(a1 + d * .020f * .7f), .0196f, .0196f, .0196f, 12, 8, 2f, null, 1f, 1f);  // blade tip
            }
            // arms and legs with fists
            foreach (string L in new[] { "L", "R" })
            {
                // sx again mirrors the fists per side.
                float sx = L == "L" ? -1f : 1f;
                Segment(r.G("Arm " + L, body), 0.36f, 0.095f, 0.075f, sides: 12, cap0: 0.5f);
                r.G("Arm " + L, body).Blob(Xf.At(0f, -0.15f, 0.040f), 0.070f, 0.110f, 0.060f, 12, 8, 2f, null, 1f, 1f);  // biceps
                Segment(r.G("Arm " + L + " Lower", body), 0.30f, 0.075f, 0.055f, sides: 12, cap0: 0.8f);
                // Fists at 1.4 scale start at -0.30, the end of the 0.30 forearm.
                Hand(r.G("Arm " + L + " Lower", body), sx, -0.30f, 1.4f, fist: true);
                // The thighs are slightly deeper than they are wide (depth scale 1.1).
                Segment(r.G("Leg " + L, body), 0.50f, 0.120f, 0.090f, 1.1f, sides: 12, cap0: 0.3f);
                Segment(r.G("Leg " + L + " Lower", body), 0.44f, 0.090f, 0.060f, 1.05f, bend: -0.010f, sides: 12, cap0: 0.8f);
                // The calf bulge sits behind the shin at z -0.035.
                r.G("Leg " + L + " Lower", body).Blob(Xf.At(0f, -0.15f, -0.035f), 0.070f, 0.120f, 0.060f, 12, 8, 2f, null, 1f, 1f);  // calf
                // The foot sits near the shin's end, reaching forward.
                r.G("Leg " + L + " Lower", body).Blob(Xf.At(0f, -0.47f, 0.05f), 0.06f, 0.04f, 0.13f, 14, 8, 2.4f, null, 1f, 1f);  // foot
            }
            // Sword of Extermination: hilt and tapering blade
            r.G("Sword of Extermination", gold).Blob(Xf.At(0f, 0.060f, 0f), 0.060f, 0.050f, 0.080f, 12, 8, 3f, null, 1f, 1f);
            // Seven rings from the sword part's origin down to 0.95.
            var blp = new List<V3>(); var blr = new List<float>(); var bld = new List<float>();
            for (int s = 0; s <= 6; s++)                 // flared base, tapering blade
            {
                // f runs 0, 1/6, up to 1.
                float f = s / 6f;
                // The blade bows forward by up to 0.012 mid-way and is straight at both ends.
                blp.Add(new V3(0f, -0.95f * f, 0.012f * (float)Math.Sin(f * Math.PI)));
                // The width falls with the square of f: 0.064 at the base, 0.049 mid-way and 0.019
                // at the tip.
                blr.Add(0.060f * (1f - 0.75f * f * f) + 0.004f);
                // The depth falls linearly, from 0.014 to 0.0068.
                bld.Add(0.012f * (1f - 0.6f * f) + 0.002f);
            }
            // The blade uses a different cap value at each end.
            r.G("Sword of Extermination", blade).Tube(blp, blr, bld, V3.Fwd, 8, 0.2f, 1f, null, false, false, 1f, 1f);
            return r;
        }
    }
}
