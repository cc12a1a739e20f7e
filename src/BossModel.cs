/*
 * Base for boss figures built from primitives. Awake calls the subclass's Build and then records
 * the starting position. Subclasses call Step each frame for smoothed ground speed, timer
 * countdowns and the swing phase, then Legs to pose the legs. NewRoot, Pivot, Limb and PointLight
 * build the joint hierarchy, and Finish moves it onto the enemy's layer with shadows.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SukunaMod
{
    /// <summary>A figure built from primitives: articulated limbs, a glowing weapon and casting tells.</summary>
    internal abstract class BossModel : MonoBehaviour
    {
        internal BossAI Ai;
        internal Transform Hand;
        protected float castTimer;
        protected float aggroTimer;
        protected float speed;
        protected float phase;
        private Vector3 lastPos;

        /// <summary>
        /// AI code sets this; Step counts it down, and Fighting is true while it stays above zero.
        /// </summary>
        internal void SetAggro(float time) { aggroTimer = time; }

        /// <summary>Default reaction to a cast: crouch and reach forward. Limbless figures override this.</summary>
        internal virtual void OnCast()
        {
            castTimer = 0.9f;
        }

        protected bool Fighting => aggroTimer > 0f;

        protected abstract void Build();

        protected virtual void Awake()
        {
            Build();
            lastPos = transform.position;
        }

        /// <summary>Shared gait/stance math. Returns 0..1 walk weight; <paramref name="s"/> is the swing phase.</summary>
        protected float Step(float dt, out float s)
        {
            Vector3 now = transform.position;
            Vector3 v = (now - lastPos) / dt;
            lastPos = now;
            v.y = 0f;
            speed = Mathf.Lerp(speed, Mathf.Min(v.magnitude, 6f), dt * 6f);
            castTimer -= dt;
            aggroTimer -= dt;

            float walk = Mathf.Clamp01(speed / 2.5f);
            phase += dt * (3f + speed * 2.2f);
            s = Mathf.Sin(phase);
            return walk;
        }

        /// <summary>
        /// The hips swing in opposite directions by up to 28° times the walk weight. Each knee
        /// bends up to 35° only in its own half of the cycle: the left knee while s is negative,
        /// the right knee while it is positive.
        /// </summary>
        protected static void Legs(float walk, float s, Transform legL, Transform legR, Transform kneeL, Transform kneeR)
        {
            legL.localRotation = Quaternion.Euler(s * 28f * walk, 0f, 0f);
            legR.localRotation = Quaternion.Euler(-s * 28f * walk, 0f, 0f);
            kneeL.localRotation = Quaternion.Euler(-Mathf.Max(0f, -s) * 35f * walk, 0f, 0f);
            kneeR.localRotation = Quaternion.Euler(-Mathf.Max(0f, s) * 35f * walk, 0f, 0f);
        }

        protected Transform NewRoot(string name, float scale)
        {
            Transform root = new GameObject(name).transform;
            root.SetParent(transform, false);
            root.localPosition = new Vector3(0f, 0.11f, 0f);   // feet meet the floor, not the capsule centre
            root.localScale = Vector3.one * scale;
            return root;
        }

        /// <summary>Put everything on a level the enemy's own collision understands, as a proper enemy prefab does.</summary>
        protected void Finish(Transform root)
        {
            // Every child takes the layer of the model's own object and casts shadows.
            int layer = gameObject.layer;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                r.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        internal static Transform Pivot(string name, Transform parent, Vector3 localPos)
        {
            Transform p = new GameObject(name).transform;
            p.SetParent(parent, false);
            p.localPosition = localPos;
            return p;
        }

        /// <summary>
        /// The upper capsule is centred half its length below the joint. The lower pivot sits
        /// upperLen down at the upper segment's end, so rotating the returned joint carries the
        /// lower one, and the lower joint can bend on its own.
        /// </summary>
        internal static Transform Limb(string name, Transform parent, Vector3 at, float upperLen, float upperR, Material upperMat,
            out Transform lower, float lowerLen, float lowerR, Material lowerMat)
        {
            Transform p = Pivot(name, parent, at);
            Vfx.Prim(PrimitiveType.Capsule, p, new Vector3(0f, -upperLen * 0.5f, 0f), new Vector3(upperR * 2f, upperLen * 0.5f, upperR * 2f), Quaternion.identity, upperMat);
            lower = Pivot(name + " Lower", p, new Vector3(0f, -upperLen, 0f));
            Vfx.Prim(PrimitiveType.Capsule, lower, new Vector3(0f, -lowerLen * 0.5f, 0f), new Vector3(lowerR * 2f, lowerLen * 0.5f, lowerR * 2f), Quaternion.identity, lowerMat);
            return p;
        }

        internal static Light PointLight(Transform parent, Vector3 at, Color c, float range, float intensity)
        {
            // A shadowless point light on its own child, named "Glow".
            Light l = Pivot("Glow", parent, at).gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }
    }
}
