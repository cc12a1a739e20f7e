using System.Collections.Generic;
using SukunaMod.Model;

namespace SukunaMod.Tests;

public class ModelTests
{
    static void Near(V3 want, V3 got) => Assert.True((want - got).Len < 1e-4f, $"want ({want.X}, {want.Y}, {want.Z}), got ({got.X}, {got.Y}, {got.Z})");

    [Fact]
    public void NormalsPointOutwardOnClosedShapes()
    {
        var c = new V3(0.3f, -0.2f, 0.5f);
        var shapes = new List<MeshBuilder> { new(), new() };
        shapes[0].Ball(c, 0.4f);
        // A capped tube along X, centred on c.
        shapes[1].Tube(new[] { c + new V3(-0.6f, 0, 0), c, c + new V3(0.6f, 0, 0) }, new[] { 0.2f, 0.25f, 0.2f }, V3.Up, 10);
        foreach (var b in shapes)
        {
            var m = b.Build();
            V3 At(float[] a, int i) => new V3(a[i * 3], a[i * 3 + 1], a[i * 3 + 2]);
            // Every vertex of a drawn (non-degenerate) triangle; the pole rows also hold
            // zero-area ones.
            for (int t = 0; t < m.Triangles.Length; t += 3)
            {
                int[] v = { m.Triangles[t], m.Triangles[t + 1], m.Triangles[t + 2] };
                if (V3.Cross(At(m.Positions, v[1]) - At(m.Positions, v[0]), At(m.Positions, v[2]) - At(m.Positions, v[0])).Len < 1e-9f) continue;
                foreach (int i in v)
                {
                    var n = At(m.Normals, i);
                    Assert.InRange(n.Len, 0.999f, 1.001f);
                    Assert.True(V3.Dot(n, (At(m.Positions, i) - c).Norm) > 0.3f, $"vertex {i}: normal points inward");
                }
            }
        }
        // A vertex no triangle uses gets (0,1,0).
        var lone = FingerModel.ComputeNormals(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 5f, 5f, 5f }, new[] { 0, 2, 1 });
        Assert.Equal(new[] { 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f }, lone);
    }

    [Fact]
    public void FramesFollowUnityConventions()
    {
        // Quaternion.Euler(0, 90, 0) * forward = right; Euler(90, 0, 0) * forward = down.
        Near(V3.Right, Xf.Rot(V3.Zero, 0, 90, 0).Z);
        Near(V3.Down, Xf.Rot(V3.Zero, 90, 0, 0).Z);
        // Z, then X, then Y: yaw 90 and pitch 45 tip forward to (.707, -.707, 0); roll 90 turns
        // right onto the pitched up (.707, .707, 0).
        var f = Xf.Rot(new V3(1, 2, 3), 45, 90, 90);
        float h = 0.70710677f;
        Near(new V3(h, -h, 0), f.Z);
        Near(new V3(h, h, 0), f.X);
        Near(new V3(0, 0, 1), f.Y);
        Near(f.Z, V3.Euler(V3.Fwd, 45, 90, 90));
        Near(new V3(1 + h, 2 - h, 3), f.P(V3.Fwd));
        // LookRotation(down, forward): a ring around Y then faces forward.
        var look = Xf.Look(V3.Zero, V3.Down, V3.Fwd);
        Near(V3.Fwd, look.Y);
        Near(V3.Down, look.Z);
        Near(V3.Right, look.X);
    }

    [Fact]
    public void EveryRigBuildsWithUniqueNamesAndParentsFirst()
    {
        foreach (var (key, make) in RigCatalog.All)
        {
            var rig = make();
            var seen = new HashSet<string>();
            float top = float.MinValue, bottom = float.MaxValue;
            foreach (var p in rig.Parts)
            {
                Assert.True(p.Parent == null || seen.Contains(p.Parent), $"{key}: {p.Name} comes before its parent {p.Parent}");
                Assert.True(seen.Add(p.Name), $"{key}: part name {p.Name} repeats");
                var w = rig.World(p.Name);
                foreach (var g in p.Geo.Values)
                {
                    var m = g.Build();
                    // Unity's default 16-bit index meshes hold at most 65535 vertices.
                    Assert.InRange(m.VertexCount, 0, 65535);
                    for (int i = 0; i < m.VertexCount; i++)
                    {
                        float y = w.P(new V3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2])).Y;
                        top = System.Math.Max(top, y);
                        bottom = System.Math.Min(bottom, y);
                    }
                }
            }
            // ShrineDomain scales the shrine by ShrineModel.Height and stands it on the floor.
            if (key == "shrine")
            {
                Assert.InRange(top, 7.35f, 7.45f);
                Assert.InRange(bottom, -0.01f, 0.01f);
            }
        }
    }
}
