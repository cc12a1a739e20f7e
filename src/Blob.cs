using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SukunaMod;

// One soft, camera-facing blob: fire, smoke, or a shockwave dome. Life, growth, fade and a
// travel segment are all computed in LateUpdate from age, and the object destroys itself
// the instant its life has run out.
public class Blob : MonoBehaviour
{
    enum Kind { Fire, Smoke, Dome }

    static Material fireMaterial, smokeMaterial, domeMaterial;
    static bool materialsFailed;
    // Set once a fire sprite has been seen by a camera.
    public static bool SeenVisible;
    static bool reportedVisible;
    static readonly int ColorId = Shader.PropertyToID("_UnlitColor");
    static readonly int MapStId = Shader.PropertyToID("_UnlitColorMap_ST");

    MeshRenderer meshRenderer;
    MaterialPropertyBlock block;
    Kind kind;
    Vector3 from, to;
    float moveStart, moveTime;
    float delay, life, size, grow;
    Color hot, mid, cool;
    float age, spin, roll, flatten;
    int startFrame;
    float frameRate = 1f;
    // A fire that has landed: lies flat against what it landed on.
    public bool Flatten;

    public static Blob Fire(Vector3 start, Vector3 end, float delay, float life, float size,
        float grow, Color hot, Color mid, Color cool, float moveTime, float frameRate = 1f)
    {
        var blob = Create(Kind.Fire, start, end, delay, life, size, grow, hot, mid, cool, moveTime);
        if (blob != null) blob.frameRate = frameRate;
        return blob;
    }
    public static Blob Smoke(Vector3 start, Vector3 end, float delay, float life, float size)
    {
        // Dark volume that lingers along the fire's path.
        var color = new Color(0.06f, 0.05f, 0.045f, 0.7f);
        return Create(Kind.Smoke, start, end, delay, life, size, life * 0.5f, color, color, color, life);
    }
    public static Blob Dome(Vector3 center, float radius, float life, Color color)
        => Create(Kind.Dome, center, center, 0f, life, radius, life, color, color, color, 1f);

    static Blob Create(Kind kind, Vector3 start, Vector3 end, float delay, float life,
        float size, float grow, Color hot, Color mid, Color cool, float moveTime)
    {
        // Headroom against a runaway child count.
        if (FxBudget.Live >= 1200)
        {
            return null;
        }
        if (!Materials()) return null;
        var mesh = kind == Kind.Dome ? SphereMesh() : QuadMesh();
        if (mesh == null) return null;

        var go = new GameObject(kind == Kind.Fire ? "SukunaFire" : kind == Kind.Smoke ? "SukunaSmoke" : "SukunaDome");
        go.transform.position = start;
        // Starts at zero scale so nothing pops in at full size before LateUpdate first sets the
        // grown scale.
        go.transform.localScale = Vector3.zero;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var meshRenderer = go.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = kind == Kind.Dome ? domeMaterial : kind == Kind.Smoke ? smokeMaterial : fireMaterial;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        // Hidden until its delay has passed.
        meshRenderer.enabled = false;

        var blob = go.AddComponent<Blob>();
        blob.meshRenderer = meshRenderer;
        blob.block = new MaterialPropertyBlock();
        blob.kind = kind;
        blob.from = start;
        blob.to = end;
        // Travel time is floored at 0.05 s so the ease-out in LateUpdate never divides by zero or
        // by a near-zero duration.
        blob.moveTime = Mathf.Max(0.05f, moveTime);
        blob.delay = Mathf.Max(0f, delay);
        // Life is floored at 0.15 s because LateUpdate divides elapsed by life to get t; a zero
        // life would make t infinite or NaN.
        blob.life = Mathf.Max(0.15f, life);
        blob.size = size;
        // Growth time is floored at 0.03 s for the same reason: elapsed / grow drives the scale
        // ease.
        blob.grow = Mathf.Max(0.03f, grow);
        blob.hot = hot;
        blob.mid = mid;
        blob.cool = cool;
        blob.spin = Random.Range(-50f, 50f);
        blob.roll = Random.Range(0f, 360f);
        blob.startFrame = Random.Range(0, 6);
        // Every blob that reaches here is counted; OnDestroy decrements, so Live tracks exactly
        // the blobs alive. Create returns null before this point, so nothing is counted for a
        // refused blob.
        FxBudget.Live++;
        return blob;
    }

    // An embedded fire decelerates out of the prediction: it is walked to where it actually
    // landed instead of flying on, still growing, to its free-flight endpoint.
    public void MoveTo(Vector3 target, float seconds, bool flatten)
    {
        // Starting from the current position keeps the walk continuous with wherever the previous
        // segment left the blob.
        from = transform.position;
        to = target;
        // Travel restarts from the current age measured after the delay, so the new segment's ease
        // begins at v = 0 this frame instead of jumping partway along.
        moveStart = Mathf.Max(0f, age - delay);
        moveTime = Mathf.Max(0.05f, seconds);
        if (flatten) Flatten = true;
    }

    /// <summary>
    /// Pushing out life also stretches t, so colour, fade and atlas progress all slow down rather
    /// than the blob simply holding at the end.
    /// </summary>
    public void Extend(float seconds) => life += seconds;

    void LateUpdate()
    {
        age += Time.deltaTime;
        var elapsed = age - delay;
        // Still within its delay: stays hidden and does not move; age keeps counting so the delay
        // is measured in scaled time.
        if (elapsed < 0f) return;
        var t = elapsed / life;
        // Travel and visible cloud share one life: fly/grow, hold, then fade.
        if (t >= 1f) { Destroy(gameObject); return; }
        meshRenderer.enabled = true;
        // Reported only once per process, and only for fire, since reportedVisible is static and
        // never reset.
        if (!reportedVisible && meshRenderer.isVisible && kind == Kind.Fire)
        {
            reportedVisible = true;
            SeenVisible = true;
            Plugin.Trace("fire sprite rendered by a camera");
        }

        // Travel: straight line with a cubic ease-out.
        var v = Mathf.Clamp01((elapsed - moveStart) / moveTime);
        // Cubic ease-out: at v = 0.5 the blob has covered 1 - 0.5^3 = 87.5% of the distance.
        var eased = 1f - Mathf.Pow(1f - v, 3f);
        transform.position = Vector3.LerpUnclamped(from, to, eased);
        var grown = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / grow), 3f);

        Color color;
        if (kind == Kind.Dome)
        {
            // The sphere primitive has diameter 1, so scaling by 2 x size makes size the dome's
            // radius.
            transform.localScale = Vector3.one * size * 2f * grown;
            // Quadratic fade: at half life the dome is at (1 - 0.5)^2 = 25% brightness and alpha.
            var fade = Mathf.Pow(1f - t, 2f);
            color = hot * fade;
            color.a = fade;
        }
        else
        {
            var camera = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            if (camera != null)
            {
                // Each sprite faces the active camera, rolled and spinning.
                transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up)
                    * Quaternion.Euler(0f, 0f, roll + spin * elapsed);
            }
            // Flattening eases in over half a second at two units per second, and once started it
            // never reverts.
            if (Flatten) flatten = Mathf.MoveTowards(flatten, 1f, Time.deltaTime * 2f);
            // A slight flicker keeps the sprite moving while it grows.
            var flicker = 1f + 0.05f * Mathf.Sin(elapsed * 8f + spin);
            var scale = size * 2.6f * grown * flicker * (kind == Kind.Smoke ? 1f + 0.5f * t : 1f + 0.25f * t);
            // Fully flattened, the sprite is 1.5x as wide and 0.5x as tall as it would otherwise
            // be.
            transform.localScale = new Vector3(scale * (1f + 0.5f * flatten), scale * (1f - 0.5f * flatten), 1f);
            // 8x8 atlas: each sprite starts at its own frame and advances over its lifetime,
            // clamped on the last frame.
            var advance = Mathf.FloorToInt(t * frameRate * (63 - startFrame));
            var frame = Mathf.Clamp(startFrame + advance, 0, 63);
            // Scale and offset select the frame's cell in the atlas.
            const float scaleUv = 1f / FireSheets.Columns;
            // Row order is flipped (7 - row) because UV v runs bottom-up while frames count from
            // the top row. Frame 10 gives offset (0.25, 0.75).
            block.SetVector(MapStId, new Vector4(scaleUv, scaleUv, frame % FireSheets.Columns * scaleUv, (7 - frame / FireSheets.Columns) * scaleUv));

            if (kind == Kind.Smoke)
            {
                // Smoke thickens over the first quarter of its life and fades over the second half.
                var fade = Mathf.Clamp01(t / 0.25f) * (1f - Mathf.Clamp01((t - 0.5f) / 0.5f));
                color = hot;
                color.a = hot.a * fade;
            }
            else
            {
                // A short white-hot instant, then the fire colour, then cooling.
                var ignite = Color.Lerp(hot, mid, 0.4f);
                // Cutting blue pushes the flash toward yellow-white rather than a neutral grey.
                ignite.b *= 0.4f;
                color = t < 0.07f ? Color.Lerp(hot, ignite, t / 0.07f)
                    : t < 0.18f ? Color.Lerp(ignite, mid, (t - 0.07f) / 0.11f)
                    : Color.Lerp(mid, cool, Mathf.Clamp01((t - 0.18f) / 0.47f));
                // Hold full strength through the first 60% of the life.
                var fade = 1f - Mathf.Clamp01((t - 0.60f) / 0.40f);
                color *= fade;
                color.a = fade;
            }
        }

        block.SetColor(ColorId, color);
        // A property block lets every blob share one material per kind while still having its own
        // colour and frame.
        meshRenderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// Paired with the increment in Create; Live never counts a component that was never made.
    /// </summary>
    void OnDestroy() => FxBudget.Live--;

    static bool Materials()
    {
        // All three are built together, so any one being destroyed rebuilds the whole set.
        if (fireMaterial != null && smokeMaterial != null && domeMaterial != null) return true;
        // Retried once per projectile otherwise, logging every time when the build fails.
        if (materialsFailed) return false;
        try
        {
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null) throw new System.Exception("HDRP/Unlit not found");
            FireSheets.Build();
            fireMaterial = Transparent(shader, additive: true, FireSheets.Fire);
            smokeMaterial = Transparent(shader, additive: false, FireSheets.Smoke);
            domeMaterial = Transparent(shader, additive: true, null);
            Plugin.Trace($"blob materials: fire queue={fireMaterial.renderQueue} map={fireMaterial.GetTexture("_UnlitColorMap") != null} smoke queue={smokeMaterial.renderQueue}");
            return true;
        }
        catch (System.Exception ex)
        {
            materialsFailed = true;
            Plugin.Trace("blob materials FAILED: " + ex.Message);
            return false;
        }
    }

    // HDRP Unlit as a transparent, double-sided surface without depth writes, fog enabled,
    // with the surface type applied and the material validated by hand.
    static Material Transparent(Shader shader, bool additive, Texture2D sheet)
    {
        var mat = new Material(shader) { name = additive ? "SukunaFire" : "SukunaSmoke" };
        // 1 selects transparent surface; blend mode 1 is additive, 0 alpha.
        mat.SetFloat("_SurfaceType", 1f);
        mat.SetFloat("_BlendMode", additive ? 1f : 0f);
        mat.SetFloat("_AlphaCutoffEnable", 0f);
        mat.SetFloat("_DoubleSidedEnable", 1f);
        mat.SetFloat("_CullMode", 0f);
        mat.SetFloat("_CullModeForward", 0f);
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_TransparentZWrite", 0f);
        mat.SetFloat("_EnableFogOnTransparent", 1f);
        mat.SetColor("_UnlitColor", Color.white);
        if (sheet != null) mat.SetTexture("_UnlitColorMap", sheet);
        // Setting the floats alone does not switch HDRP's keywords and render queue; these two
        // calls apply them.
        HDMaterial.SetSurfaceType(mat, true);
        HDMaterial.ValidateMaterial(mat);
        return mat;
    }

    static Mesh sphere, quad;

    static Mesh SphereMesh()
    {
        if (sphere != null) return sphere;
        // The temporary primitive only donates its built-in mesh; the mesh outlives the host's
        // destruction.
        var host = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere = host.GetComponent<MeshFilter>().sharedMesh;
        Destroy(host);
        return sphere;
    }

    static Mesh QuadMesh()
    {
        if (quad != null) return quad;
        var host = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad = host.GetComponent<MeshFilter>().sharedMesh;
        Destroy(host);
        return quad;
    }
}
