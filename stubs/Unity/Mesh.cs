// Stand-in for UnityEngine's Mesh, MeshFilter and the primitive meshes: meshes hold their data; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's primitive types are here. Unity's enum also has Cylinder, Cube, Plane
    /// and Quad, so CreatePrimitive cannot build those shapes in this stub.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1 }

    /// <summary>The arrays are copied in and out, as Unity does, so a caller's edits never reach the mesh unseen
    /// (and a cloned mesh shares nothing it could change).</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Color[] cols = new Color[0];
        private int[] tris = new int[0];
        internal Vector4[] tangents = new Vector4[0];
        internal bool dynamic;

        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles
        {
            get => (int[])tris.Clone();
            set
            {
                tris = (int[])value.Clone();
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        /// <summary>
        /// Any number of colours is kept here. Unity refuses a colour list whose count differs from
        /// the vertex count.
        /// </summary>
        public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
        /// <summary>
        /// The submesh index is ignored, and the list replaces every triangle of the mesh. Unity
        /// sets only that submesh's triangles and rejects an index at or past subMeshCount.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void MarkDynamic() => dynamic = true;

        public void Clear()
        {
            verts = new Vector3[0];
            norms = new Vector3[0];
            uvs = new Vector2[0];
            cols = new Color[0];
            tris = new int[0];
            tangents = new Vector4[0];
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Per-vertex tangents from the triangles' UV directions, made orthogonal to the normals; w holds
        /// the handedness.</summary>
        public void RecalculateTangents()
        {
            int n = verts.Length;
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            if (uvs.Length == n)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float s1 = uvs[b].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, s2 = uvs[c].x - uvs[a].x, t2 = uvs[c].y - uvs[a].y;
                    float det = s1 * t2 - s2 * t1;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    Vector3 sd = (e1 * t2 - e2 * t1) / det, td = (e2 * s1 - e1 * s2) / det;
                    foreach (int k in new[] { a, b, c })
                    {
                        tan[k] += sd;
                        bit[k] += td;
                    }
                }
            tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 nm = i < norms.Length ? norms[i] : Vector3.zero;
                Vector3 t = tan[i] - nm * Vector3.Dot(nm, tan[i]);
                t = t.sqrMagnitude > 1e-12f ? t / t.magnitude : Vector3.right;
                float w = Vector3.Dot(Vector3.Cross(nm, t), bit[i]) < 0f ? -1f : 1f;
                tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>What GameObject.CreatePrimitive builds: Unity's radius-0.5 sphere or 2-high capsule, with a
    /// MeshFilter on the one shared mesh of its kind, a MeshRenderer on the default material and the matching
    /// collider.</summary>
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        private static Material material;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = SharedMesh(type);
            if (!material) material = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        /// <summary>Latitude rings from the bottom pole to the top one; the capsule's two hemispheres sit 0.5 below
        /// and above the middle, joined by its side.</summary>
        private static Mesh SharedMesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m) && m) return m;
            const int rings = 16, segs = 24;
            bool capsule = type == PrimitiveType.Capsule;
            float half = capsule ? 1f : 0.5f;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            int row = 0;
            for (int i = 0; i <= rings; i++)
                for (int twice = 0; twice < (capsule && i == rings / 2 ? 2 : 1); twice++, row++)
                {
                    float lat = Mathf.PI * i / rings - Mathf.PI * 0.5f;
                    float lift = capsule ? (i < rings / 2 || i == rings / 2 && twice == 0 ? -0.5f : 0.5f) : 0f;
                    for (int j = 0; j <= segs; j++)
                    {
                        float lon = 2f * Mathf.PI * j / segs;
                        var dir = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                        Vector3 p = dir * 0.5f + Vector3.up * lift;
                        verts.Add(p);
                        norms.Add(dir);
                        uv.Add(new Vector2(j / (float)segs, (p.y + half) / (2f * half)));
                    }
                    if (row == 0) continue;
                    for (int j = 0; j < segs; j++)
                    {
                        // Clockwise seen from outside, Unity's front face.
                        int a = (row - 1) * (segs + 1) + j, b = a + 1, c = a + segs + 1, d = c + 1;
                        tris.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
            m = new Mesh { name = type.ToString(), hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.SetVertices(verts);
            m.normals = norms.ToArray();
            m.uv = uv.ToArray();
            m.SetTriangles(tris, 0);
            return meshes[type] = m;
        }
    }
}
