/*
 * Accumulates one triangle mesh on the CPU as flat lists: three position floats and two UV floats
 * per vertex, plus three indices per triangle. A vertex's index equals its order of addition. The
 * shape helpers (sheets, grids, panels, swept tubes, spikes, superellipsoid blobs, balls and tori)
 * lay vertices out as row-major grids of (cols+1)×(rows+1) and triangulate them with shared quad
 * logic. Indices stay relative to the Count captured before each shape. Build copies the lists
 * into a ModelMeshData, computes normals through FingerModel.ComputeNormals, then merges the
 * normals of coincident vertices.
 */
using System;
using System.Collections.Generic;

namespace SukunaMod.Model
{
    // CPU builder for a single mesh.
    public sealed class MeshBuilder
    {
        /// <summary>
        /// Holds flat x,y,z triples, and Count divides it by three, so it must only grow through
        /// Vertex to stay aligned with uv.
        /// </summary>
        private readonly List<float> pos = new List<float>();
        private readonly List<float> uv = new List<float>();
        private readonly List<int> tris = new List<int>();

        public int Count => pos.Count / 3;
        /// <summary>
        /// Empty looks only at triangles, so a builder that holds vertices but no triangles still
        /// counts as empty.
        /// </summary>
        public bool Empty => tris.Count == 0;

        public int Vertex(float x, float y, float z, float u, float v)
        {
            pos.Add(x);
            pos.Add(y);
            pos.Add(z);
            uv.Add(u);
            uv.Add(v);
            // Returns the new vertex's index so callers can pass it to Tri; indices are absolute
            // across the whole builder, not relative to a shape.
            return Count - 1;
        }
        public int Vertex(V3 p, float u, float v) => Vertex(p.X, p.Y, p.Z, u, v);
        /// <summary>
        /// Winding order decides which side a triangle faces; indices are not range-checked here.
        /// </summary>
        public void Tri(int a, int b, int c)
        {
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        // parametric sheet: point(u,v) with u,v in [0,1].  double-sided, use u0..u1 v0..v1 for UV range
        public void Sheet(int cols, int rows, Func<float, float, float[]> point,
                          float u0, float u1, float v0, float v1)
        {
            // Builds the same grid twice with opposite winding so both faces render; the back copy
            // duplicates every vertex at the same position, and if their normals are opposite
            // their sum is near zero and WeldNormals leaves that group alone.
            for (int side = 0; side < 2; side++)
            {
                int start = Count;
                for (int j = 0; j <= rows; j++)
                for (int i = 0; i <= cols; i++)
                {
                    // u and v run from 0 to 1 inclusive in cols and rows steps; the callback's
                    // array must hold at least three floats, read as x, y, z.
                    float u = (float)i / cols;
                    float v = (float)j / rows;
                    float[] p = point(u, v);
                    Vertex(p[0], p[1], p[2],
                        u0 + (u1 - u0) * u,
                        v0 + (v1 - v0) * v);
                }
                for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    // Quad corners are a at (i,j), b one column right, c one row up and d
                    // diagonal; e.g. cols=2, j=1, i=0 gives a=start+3, b=start+4, c=start+6,
                    // d=start+7. This split runs along the b–c diagonal, unlike Quads.
                    int a = start + j * (cols + 1) + i;
                    int b = a + 1;
                    int c = a + cols + 1;
                    int d = c + 1;
                    if (side == 0) { Tri(a, c, b); Tri(b, c, d); }
                    else { Tri(a, b, c); Tri(b, d, c); }
                }
            }
        }

        public void Grid(int cols, int rows, Func<float, float, V3> p,
                         float uLen, float vLen, bool flip = false)
        {
            // Captured before any vertex is added so Quads indexes only this grid's vertices.
            int start = Count;
            for (int j = 0; j <= rows; j++)
            for (int i = 0; i <= cols; i++)
            {
                float u = (float)i / cols;
                float v = (float)j / rows;
                // UVs scale the 0..1 parameters by uLen and vLen, so those lengths set how often
                // the texture repeats along each axis.
                Vertex(p(u, v), u * uLen, v * vLen);
            }
            Quads(start, cols, rows, flip);
        }

        /// <summary>
        /// Triangulates a row-major grid of (cols+1)×(rows+1) vertices beginning at start, two
        /// triangles per cell split along the a–d diagonal; flip reverses the winding. Example
        /// cols=2, rows=1: the first cell yields (s, s+3, s+4) and (s, s+4, s+1).
        /// </summary>
        private void Quads(int start, int cols, int rows, bool flip)
        {
            for (int j = 0; j < rows; j++)
            for (int i = 0; i < cols; i++)
            {
                int a = start + j * (cols + 1) + i;
                int b = a + 1;
                int c = a + cols + 1;
                int d = c + 1;
                if (!flip) { Tri(a, c, d); Tri(a, d, b); }
                else { Tri(a, d, c); Tri(a, b, d); }
            }
        }

        public void Panel(int cols, int rows, Func<float, float, V3> p,
                          float uLen, float vLen, V3 back, float thick)
        {
            // Front grid first, then a copy offset by back*thick with flipped winding so it faces
            // the opposite way.
            Grid(cols, rows, p, uLen, vLen);
            Grid(cols, rows, (u, v) => p(u, v) + back * thick, uLen, vLen, true);
        }

        // swept tube: sections at parameter points with per-section horizontal/vertical radii.
        // up-hint sets rotation phase; sides>=3.
        public void Tube(IList<V3> pts, IList<float> ra, IList<float> rb,
                         V3 upHint, int sides, float startCap = 1, float endCap = 1,
                         Func<int, float, float> mod = null, bool closedLoop = false,
                         bool doubleSided = false, float uTiles = 1f, float vTiles = 1f)
        {
            // closedLoop: treat pts as cyclic; the first point is appended again to close the ring
            int n = pts.Count;
            // Fewer than two points give no tangent, so nothing is added.
            if (n < 2) return;
            var tan = new V3[n];
            for (int i = 0; i < n; i++)
            {
                // Tangents use central differences; open paths clamp to one-sided differences at
                // the ends, while closed loops wrap around.
                V3 a = closedLoop ? pts[(i - 1 + n) % n] : pts[Math.Max(0, i - 1)];
                V3 b = closedLoop ? pts[(i + 1) % n] : pts[Math.Min(n - 1, i + 1)];
                tan[i] = (b - a).Norm;
            }
            var frames = new V3[n];
            // frame 0: up projected onto plane ⟂ tan
            V3 f = upHint - tan[0] * V3.Dot(upHint, tan[0]);
            // If upHint is nearly parallel to the first tangent, its projection vanishes, so the
            // code falls back to crossing with V3.Right, then with V3.Fwd.
            if (f.Len < 1e-4f) f = V3.Cross(tan[0], V3.Right);
            if (f.Len < 1e-4f) f = V3.Cross(tan[0], V3.Fwd);
            frames[0] = f.Norm;
            for (int i = 1; i < n; i++)
            {
                // parallel transport
                V3 t = frames[i - 1] - tan[i] * V3.Dot(frames[i - 1], tan[i]);
                // Each frame is the previous one projected off the new tangent, which keeps rings
                // from twisting suddenly; a degenerate projection reuses the previous frame.
                frames[i] = t.Len < 1e-5f ? frames[i - 1] : t.Norm;
            }
            // ring list with caps: prepend/append 4 cap rings that shrink to a point
            var centres = new List<V3>();
            var tangents = new List<V3>();
            var ups = new List<V3>();
            var radiiA = new List<float>();
            var radiiB = new List<float>();
            var sources = new List<int>();
            // The start cap adds four rings for k=4..1, placed behind pts[0] by
            // sin(k·π/8)·min(ra,rb)·startCap and scaled by cos(k·π/8). At k=4 the radius factor is
            // about 0, a point; at k=1 it is about 0.924 at 0.383 of the distance, which rounds
            // the end. Closed loops get no caps.
            if (!closedLoop && startCap > 0f)
            {
                for (int k = 4; k >= 1; k--)
                {
                    float e = (float)Math.Cos(k / 4.0 * Math.PI / 2.0);
                    float along = (float)Math.Sin(k / 4.0 * Math.PI / 2.0) * Math.Min(ra[0], rb[0]) * startCap;
                    centres.Add(pts[0] - tan[0] * along);
                    tangents.Add(tan[0]);
                    ups.Add(frames[0]);
                    radiiA.Add(ra[0] * e);
                    radiiB.Add(rb[0] * e);
                    // sources records which input point each ring came from, so mod receives the
                    // end point's index on cap rings.
                    sources.Add(0);
                }
            }
            for (int i = 0; i < n; i++)
            {
                centres.Add(pts[i]);
                tangents.Add(tan[i]);
                ups.Add(frames[i]);
                radiiA.Add(ra[i]);
                radiiB.Add(rb[i]);
                sources.Add(i);
            }
            if (closedLoop)
            {
                // The closing ring repeats pts[0] so the last strip joins back to the first ring,
                // with its own UV seam.
                centres.Add(pts[0]);
                tangents.Add(tan[0]);
                ups.Add(frames[n - 1]);
                radiiA.Add(ra[0]);
                radiiB.Add(rb[0]);
                sources.Add(0);
            }
            // The end cap mirrors the start cap, moving outward from the last point and shrinking
            // to a point at k=4.
            if (!closedLoop && endCap > 0f)
            {
                for (int k = 1; k <= 4; k++)
                {
                    float e = (float)Math.Cos(k / 4.0 * Math.PI / 2.0);
                    float along = (float)Math.Sin(k / 4.0 * Math.PI / 2.0) * Math.Min(ra[n - 1], rb[n - 1]) * endCap;
                    centres.Add(pts[n - 1] + tan[n - 1] * along);
                    tangents.Add(tan[n - 1]);
                    ups.Add(frames[n - 1]);
                    radiiA.Add(ra[n - 1] * e);
                    radiiB.Add(rb[n - 1] * e);
                    sources.Add(n - 1);
                }
            }
            // When doubleSided is set, a second pass rebuilds every ring at 93% radius with
            // flipped winding to form an inner wall.
            int sidePasses = doubleSided ? 2 : 1;
            for (int side = 0; side < sidePasses; side++)
            {
                float push = side == 0 ? 1f : 0.93f;
                int start = Count;
                float dist = 0f;
                for (int r = 0; r < centres.Count; r++)
                {
                    // The v coordinate is the cumulative distance between ring centres, so texture
                    // spacing follows path length rather than ring count.
                    if (r > 0) dist += (centres[r] - centres[r - 1]).Len;
                    // b completes the ring frame with ups; each ring point is ups·cos·radiiA +
                    // b·sin·radiiB, which traces an ellipse.
                    V3 b = V3.Cross(ups[r], tangents[r]);
                    // π(a+b) approximates the ellipse perimeter for u scaling; the 0.05 floor
                    // where it is used keeps near-zero cap rings from collapsing u to zero.
                    float circ = (float)(Math.PI * (radiiA[r] + radiiB[r]));
                    // s runs up to sides inclusive, giving sides+1 vertices per ring with a
                    // duplicated seam vertex; this matches the cols+1 row width that Quads
                    // expects.
                    for (int s = 0; s <= sides; s++)
                    {
                        float ang = (float)s / sides * (float)(2.0 * Math.PI);
                        // mod returns a radius multiplier for each source point and angle; without
                        // it, rings are unscaled.
                        float sa = mod != null ? mod(sources[r], ang) : 1f;
                        V3 q = centres[r] + (ups[r] * ((float)Math.Cos(ang) * radiiA[r]) +
                                             b * ((float)Math.Sin(ang) * radiiB[r])) * (sa * push);
                        Vertex(q, (float)s / sides * Math.Max(0.05f, circ) * uTiles, dist * vTiles);
                    }
                }
                // Rings act as grid rows, with sides columns and centres.Count−1 gaps between
                // rows; e.g. n=3 with both caps gives 11 rings and 10 strips.
                Quads(start, sides, centres.Count - 1, side == 1);
            }
        }

        public void Tube(IList<V3> pts, IList<float> r, V3 upHint, int sides,
                         float startCap = 1, float endCap = 1, Func<int, float, float> mod = null,
                         float uTiles = 1f, float vTiles = 1f) =>
            Tube(pts, r, r, upHint, sides, startCap, endCap, mod, false, false, uTiles, vTiles);

        // tapered spike along from→to with optional mid bend, for horns/claws
        public void Spike(V3 from, V3 mid, V3 to, float r, int sides = 6, int rings = 6, float tip = 0.08f)
        {
            // Samples a quadratic Bézier through from, mid and to at rings+1 points, using nested
            // Lerp.
            var pts = new List<V3>();
            var rr = new List<float>();
            for (int i = 0; i <= rings; i++)
            {
                float t = (float)i / rings;
                V3 a = V3.Lerp(from, mid, t);
                V3 b = V3.Lerp(mid, to, t);
                pts.Add(V3.Lerp(a, b, t));
                // The radius factor 1−0.6t−0.4t² falls from 1 at the base to 0 at t=1 (0.6 at
                // t=0.5) and is floored at tip, so the end keeps tip·r.
                rr.Add(r * Math.Max(tip, 1f - t * t * 0.4f - t * 0.6f));
            }
            // A direction within about 26° of vertical would make V3.Up a poor frame hint, so
            // V3.Fwd is used instead.
            V3 up = Math.Abs((to - from).Norm.Y) > 0.9f ? V3.Fwd : V3.Up;
            Tube(pts, rr, rr, up, sides, 0.6f, 0.4f);
        }

        // ========================================================================
        // BLOBS — deformed UV spheres (p ^ e)
        //
        // `power` morphs the superellipsoid; `mod` scales the radius per direction.
        // UVs tile over the approximate arc lengths of the base sphere.
        // ========================================================================
        public void Blob(Xf xf, float rx, float ry, float rz, int lon = 16, int lat = 10,
                         float power = 2f, Func<V3, float> mod = null, float uTiles = 1f, float vTiles = 1f)
        {
            // The exponent is 2/power: power=2 gives 1, an ordinary ellipsoid; larger powers give
            // exponents below 1, which push components toward ±1 for a boxier shape, and smaller
            // powers pinch it.
            float e = 2f / power;
            float circ = (float)(Math.PI * (rx + rz)); // approx for uv scale
            Grid(lon, lat, (u, v) =>
            {
                // th sweeps longitude 0..2π and ph latitude −π/2..π/2, so d is a unit direction;
                // the rows at v=0 and v=1 collapse onto the poles.
                double th = u * 2f * Math.PI, ph = (v - 0.5) * Math.PI;
                var d = new V3((float)(Math.Cos(ph) * Math.Cos(th)), (float)Math.Sin(ph), (float)(Math.Cos(ph) * Math.Sin(th)));
                float m = mod != null ? mod(d) : 1f;
                // The signed power keeps each axis's sign so the shape stays symmetric; mod scales
                // the whole point along its direction before the transform applies.
                var p = new V3(Pow(d.X, e) * rx, Pow(d.Y, e) * ry, Pow(d.Z, e) * rz) * m;
                return xf.P(p);
            }, circ * uTiles, (float)(Math.PI * ry) * vTiles);
        }

        public void Ball(V3 c, float r, int lon = 12, int lat = 8) =>
            Blob(Xf.At(c), r, r, r, lon, lat);

        // ========================================================================
        // TORUS — closed-loop tube around the transform's Y axis
        // ========================================================================
        public void Torus(Xf xf, float R, float r, int segs = 24, int sides = 8, float rUp = -1f)
        {
            var pts = new List<V3>();
            var rr = new List<float>();
            var ru = new List<float>();
            // Points lie on a circle of radius R in the transform's XZ plane; the list stays open
            // and Tube closes the ring.
            for (int i = 0; i < segs; i++)
            {
                double a = (double)i / segs * 2.0 * Math.PI;
                pts.Add(xf.P((float)Math.Cos(a) * R, 0, (float)Math.Sin(a) * R));
                // The first radius lies along the frame derived from xf.Y, so rUp>0 sets a
                // different thickness in that direction; otherwise the section is circular.
                rr.Add(rUp > 0 ? rUp : r);
                ru.Add(r);
            }
            // Caps are zero and closedLoop is true, so Tube builds segs+1 rings.
            Tube(pts, rr, ru, xf.Y, sides, 0, 0, null, true);
        }

        // Signed power: sign(c)·|c|^e.
        private static float Pow(float c, float e) => Math.Sign(c) * (float)Math.Pow(Math.Abs(c), e);

        public ModelMeshData Build()
        {
            var d = new ModelMeshData
            {
                Positions = pos.ToArray(),
                Uvs = uv.ToArray(),
                Triangles = tris.ToArray()
            };
            // Normals are first computed from the triangles; welding must run afterwards because
            // it averages these values.
            d.Normals = Model.FingerModel.ComputeNormals(d.Positions, d.Triangles);
            WeldNormals(d);
            return d;
        }

        // Average normals across duplicate vertices at the same position.  Normals within
        // a 60° cone (0.5 cos) of the average take it; the others keep their own.
        private static void WeldNormals(ModelMeshData d)
        {
            // Groups vertex indices by position quantised to 1/20000 units by rounding; e.g.
            // x=0.10001 and x=0.100012 both map to 2000 and share a key.
            var map = new Dictionary<(int, int, int), List<int>>();
            int n = d.VertexCount;
            for (int i = 0; i < n; i++)
            {
                var key = ((int)Math.Round(d.Positions[i * 3] * 2e4f),
                    (int)Math.Round(d.Positions[i * 3 + 1] * 2e4f),
                    (int)Math.Round(d.Positions[i * 3 + 2] * 2e4f));
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>(2);
                list.Add(i);
            }
            foreach (var grp in map.Values)
            {
                // A lone vertex has nothing to merge with.
                if (grp.Count < 2) continue;
                float sx = 0, sy = 0, sz = 0;
                foreach (int i in grp)
                {
                    sx += d.Normals[i * 3];
                    sy += d.Normals[i * 3 + 1];
                    sz += d.Normals[i * 3 + 2];
                }
                float l = (float)Math.Sqrt(sx * sx + sy * sy + sz * sz);
                // A near-zero sum, such as the opposite normals of a double-sided surface, has no
                // usable average and is left alone.
                if (l < 1e-4f) continue;
                sx /= l;
                sy /= l;
                sz /= l;
                // Two normals 90° apart average to their bisector with a dot of about 0.707, so
                // both take it; at 150° apart the dot is about 0.259 and both keep their own.
                foreach (int i in grp)
                {
                    float dp = d.Normals[i * 3] * sx + d.Normals[i * 3 + 1] * sy + d.Normals[i * 3 + 2] * sz;
                    if (dp < 0.5f) continue; // keep corner normals (>60° off-cone)
                    d.Normals[i * 3] = sx;
                    d.Normals[i * 3 + 1] = sy;
                    d.Normals[i * 3 + 2] = sz;
                }
            }
        }
    }
}
