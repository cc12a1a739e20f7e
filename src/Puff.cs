using UnityEngine;
using Random = UnityEngine.Random;

namespace SukunaMod
{
    /// <summary>An unlit-glow billboard cloud that grows from <see cref="start"/> to <see cref="end"/></summary>
    public class Puff : MonoBehaviour
    {
        Material material;
        Vector3 start, end;
        float delay, life, size, grow, riseTime;
        // Colour stops across the puff's life: hot->fire->smoke.
        Color hot, fire, smoke;
        bool shrinkAtEnd;
        float age;
        MeshRenderer meshRenderer;
        float spin;

        static Mesh doubleSidedSphere;

        /// <summary>
        /// Unity draws single-sided meshes, and a puff is seen from inside just as often as
        /// out. Doubling every triangle back the other way keeps the cloud visible from any
        /// angle, including from within it.
        /// </summary>
        static Mesh DoubleSidedSphere()
        {
            // The mesh is built once and shared by every puff; it is never destroyed, only the
            // per-puff materials are.
            if (doubleSidedSphere != null)
            {
                return doubleSidedSphere;
            }
            var helper = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var source = helper.GetComponent<MeshFilter>().sharedMesh;
            // The primitive is only a source of the sphere mesh; its sharedMesh is the built-in
            // asset, so it stays usable after the helper goes.
            Destroy(helper);
            if (source == null)
            {
                return null;
            }
            var vertices = source.vertices;
            var normals = source.normals;
            var triangles = source.triangles;
            int n = vertices.Length;
            var doubledVertices = new Vector3[n * 2];
            var doubledNormals = new Vector3[n * 2];
            var doubledTriangles = new int[triangles.Length * 2];
            for (int i = 0; i < n; i++)
            {
                doubledVertices[i] = vertices[i];
                // Vertices are copied into a second half with reversed normals, so the inner faces
                // are lit from inside.
                doubledVertices[i + n] = vertices[i];
                doubledNormals[i] = normals[i];
                doubledNormals[i + n] = -normals[i];
            }
            for (int i = 0; i < triangles.Length; i += 3)
            {
                doubledTriangles[i] = triangles[i];
                doubledTriangles[i + 1] = triangles[i + 1];
                doubledTriangles[i + 2] = triangles[i + 2];
                // The copy's triangles use the second half of the vertices and swap the last two
                // indices, which reverses their winding so they face inward.
                doubledTriangles[triangles.Length + i] = triangles[i] + n;
                doubledTriangles[triangles.Length + i + 1] = triangles[i + 2] + n;
                doubledTriangles[triangles.Length + i + 2] = triangles[i + 1] + n;
            }
            doubleSidedSphere = new Mesh
            {
                name = "SukunaDoubleSidedSphere",
                vertices = doubledVertices,
                normals = doubledNormals,
                triangles = doubledTriangles
            };
            doubleSidedSphere.RecalculateBounds();
            return doubleSidedSphere;
        }

        /// <summary>
        /// A soft glowing sphere at <paramref name="start"/>, growing to <paramref name="size"/>
        /// while its colour moves from <paramref name="hot"/> through <paramref name="fire"/> to
        /// <paramref name="smoke"/>, and moving on to <paramref name="end"/>.
        /// </summary>
        /// <param name="riseTime">Seconds to travel from <paramref name="start"/> to <paramref name="end"/>.
        /// Defaults to one second.</param>
        /// <param name="shrinkAtEnd">False for puffs that hold their size until the end of their
        /// <paramref name="life"/>; true, the default, shrinks them away over the last part of it.</param>
        public static Puff Create(Vector3 start, Vector3 end, float delay, float life, float size, float grow,
            Color hot, Color fire, Color smoke, float riseTime = 1f, bool shrinkAtEnd = true)
        {
            var mesh = DoubleSidedSphere();
            var material = SukunaFx.NewMaterial(hot);
            if (mesh == null || material == null)
            {
                return null;
            }
            var go = new GameObject("SukunaPuff")
            {
                transform = { position = start, localScale = Vector3.zero, rotation = Random.rotation }
            };
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // A delayed puff starts hidden and appears in Update once its delay has passed, so it
            // isn't drawn at zero scale beforehand.
            r.enabled = delay <= 0f;
            var puff = go.AddComponent<Puff>();
            puff.material = material;
            puff.meshRenderer = r;
            puff.start = start;
            puff.end = end;
            puff.delay = delay;
            // These floors keep life, grow and riseTime away from zero, since Update divides by
            // each of them.
            puff.life = Mathf.Max(0.2f, life);
            puff.size = size;
            puff.grow = Mathf.Max(0.05f, grow);
            puff.riseTime = Mathf.Max(0.05f, riseTime);
            puff.hot = hot;
            puff.fire = fire;
            puff.smoke = smoke;
            puff.shrinkAtEnd = shrinkAtEnd;
            puff.spin = Random.Range(-40f, 40f);
            return puff;
        }

        void Update()
        {
            age += Time.deltaTime;
            float t = age - delay;
            if (t < 0f)
            {
                return;
            }
            meshRenderer.enabled = true;
            float f = t / life;
            if (f >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            // Billows outward then settles (ease-out)
            float u = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / riseTime), 3f);
            transform.position = Vector3.LerpUnclamped(start, end, u);
            transform.Rotate(Vector3.up, spin * Time.deltaTime, Space.World);

            float grown = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / grow), 3f);
            // Puffs created with shrinkAtEnd scale down over the last 30% of their life;
            // the others hold their size until they are destroyed.
            float shrink = shrinkAtEnd ? 1f - Mathf.Clamp01((f - 0.7f) / 0.3f) : 1f;
            // The barest of wobbles, so no two overlapping puffs look like the same stamp.
            float wobble = 1f + 0.04f * Mathf.Sin(t * 9f + spin);
            transform.localScale = Vector3.one * size * 2f * grown * shrink * wobble;
            // Colour reaches fire at a quarter of the life and smoke at 70%, then holds smoke to
            // the end.
            Color colourNow = f < 0.25f ? Color.Lerp(hot, fire, f / 0.25f)
                : Color.Lerp(fire, smoke, Mathf.Clamp01((f - 0.25f) / 0.45f));
            SukunaFx.SetColor(material, colourNow);
        }

        void OnDestroy()
        {
            if (material != null)
            {
                // Each puff owns its material, so it is destroyed with the puff to avoid leaking
                // one per puff.
                Destroy(material);
            }
        }
    }
}
