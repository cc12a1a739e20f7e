using UnityEngine;

namespace SukunaMod;

// A needle / slash: a thin line that draws out from its centre, thins out over its life,
// and may travel, optionally under gravity.
public class Needle : MonoBehaviour
{
    LineRenderer core, edge;
    Vector3 halfAxis;
    float width;
    float life, drawIn, age;
    Vector3 velocity; float travelLeft; bool gravity;

    /// <summary>
    /// Counted in Awake so every needle counts even though Create does not check the budget.
    /// </summary>
    void Awake() => FxBudget.Live++;
    void OnDestroy() => FxBudget.Live--;

    public static void Create(Vector3 position, Vector3 axis, Vector3 back, float length, float width,
        Color coreColor, Color edgeColor, float life, float drawIn, Vector3 velocity, float maxTravel, bool gravity = false)
    {
        var coreMat = SukunaFx.SharedMaterial(coreColor);
        var edgeMat = SukunaFx.SharedMaterial(edgeColor);
        // No scene and no unlit shader (dedicated-server runtimes): no visual at all.
        if (coreMat == null || edgeMat == null)
        {
            return;
        }
        var go = new GameObject("SukunaCut");
        go.transform.position = position;
        var needle = go.AddComponent<Needle>();
        needle.halfAxis = axis.normalized * (length * 0.5f);
        needle.width = width;
        needle.life = life;
        needle.drawIn = drawIn;
        needle.velocity = velocity;
        needle.travelLeft = maxTravel;
        needle.gravity = gravity;

        needle.core = SukunaFx.AddLine(go, coreMat, width);
        // A wider edge line in its own colour, set back slightly behind the core.
        if (edgeColor != coreColor)
        {
            var edgeGo = new GameObject("Edge");
            edgeGo.transform.SetParent(go.transform, false);
            edgeGo.transform.localPosition = back.normalized * 0.03f;
            needle.edge = SukunaFx.AddLine(edgeGo, edgeMat, width * 1.8f);
        }
        needle.Apply();
    }

    void Update()
    {
        age += Time.deltaTime;
        if (age >= life)
        {
            Destroy(gameObject);
            return;
        }
        if (gravity)
        {
            velocity += Physics.gravity * Time.deltaTime;
        }
        if (velocity != Vector3.zero && travelLeft > 0f)
        {
            // Clamp the final step so the needle does not overshoot its maxTravel.
            var step = velocity * Time.deltaTime;
            // The last step is shortened to exactly the remaining travel, so travelLeft ends at
            // zero.
            if (step.magnitude > travelLeft)
            {
                step = step.normalized * travelLeft;
            }
            transform.position += step;
            travelLeft -= step.magnitude;
        }
        Apply();
    }

    void Apply()
    {
        // Draw-in extends both ends; then the width thins out.
        var extend = drawIn <= 0f ? 1f : Mathf.Clamp01(age / drawIn);
        // Full width for the first 35% of life, then linear down to zero at the end.
        var fade = 1f - Mathf.Clamp01((age - life * 0.35f) / (life * 0.65f));
        var arm = halfAxis * extend;

        SukunaFx.SetSegment(core, -arm, arm);
        core.widthMultiplier = width * fade;

        if (edge != null)
        {
            // The edge extends 5% past the core so its glow frames both tips.
            SukunaFx.SetSegment(edge, -arm * 1.05f, arm * 1.05f);
            edge.widthMultiplier = width * 1.8f * fade;
        }
    }
}
