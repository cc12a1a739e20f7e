// Stand-in for UnityEngine's physics module: colliders, rigidbodies and the Physics queries over the live colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public enum ForceMode { VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    /// <summary>A collider's solid in world space: a capsule (segment a-b grown by r; a sphere when a == b) or an
    /// oriented box (centre c, rotation q, half extents h).</summary>
    internal sealed class Shape
    {
        internal Vector3 a, b, c, h;
        internal float r;
        internal Quaternion q;
        internal bool box;

        internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>The point of the solid nearest to p (p itself when inside).</summary>
        internal Vector3 Closest(Vector3 p)
        {
            if (box)
            {
                Vector3 l = Quaternion.Inverse(q) * (p - c);
                return c + q * new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            }
            Vector3 s = OnSegment(a, b, p), d = p - s;
            float m = d.magnitude;
            return m <= r ? p : s + d * (r / m);
        }

        internal float Distance(Vector3 p) => (p - Closest(p)).magnitude;

        /// <summary>A sphere around the whole solid, for skipping far ones cheaply.</summary>
        internal Vector3 Middle => box ? c : (a + b) * 0.5f;
        internal float Span() => box ? h.magnitude : (b - a).magnitude * 0.5f + r;

        /// <summary>The outward normal at a surface point.</summary>
        internal Vector3 SurfaceNormal(Vector3 p)
        {
            if (!box)
            {
                Vector3 d = p - OnSegment(a, b, p);
                return d.sqrMagnitude > 1e-12f ? d / d.magnitude : Vector3.up;
            }
            Vector3 l = Quaternion.Inverse(q) * (p - c);
            float fx = Mathf.Abs(l.x) - h.x, fy = Mathf.Abs(l.y) - h.y, fz = Mathf.Abs(l.z) - h.z;
            Vector3 n = fx >= fy && fx >= fz ? new Vector3(Mathf.Sign(l.x), 0f, 0f)
                : fy >= fz ? new Vector3(0f, Mathf.Sign(l.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(l.z));
            return q * n;
        }

        /// <summary>The least distance from the solid to the segment a-b. Distance to a convex solid is convex along
        /// a line, so a ternary search finds the minimum.</summary>
        internal float SegmentDistance(Vector3 from, Vector3 to)
        {
            float lo = 0f, hi = 1f;
            if ((to - from).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (Distance(Vector3.Lerp(from, to, m1)) <= Distance(Vector3.Lerp(from, to, m2))) hi = m2;
                    else lo = m1;
                }
            return Distance(Vector3.Lerp(from, to, (lo + hi) * 0.5f));
        }

        private static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>Where a ray enters the box grown by g on every side: a lower bound for the sweep to start from,
        /// exact for a ray on a face. -1 when the ray misses it.</summary>
        internal float SlabEntry(Vector3 o, Vector3 dir, float g)
        {
            Quaternion inv = Quaternion.Inverse(q);
            Vector3 lo = inv * (o - c), ld = inv * dir;
            float t0 = 0f, t1 = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float oi = C(lo, i), di = C(ld, i), hi = C(h, i) + g;
                if (Mathf.Abs(di) < 1e-12f)
                {
                    if (Mathf.Abs(oi) > hi) return -1f;
                    continue;
                }
                float ta = (-hi - oi) / di, tb = (hi - oi) / di;
                t0 = Mathf.Max(t0, Mathf.Min(ta, tb));
                t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                if (t0 > t1) return -1f;
            }
            return t0;
        }

        private Vector3[] Axes() => new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };

        private float Reach(Vector3[] u, Vector3 n) =>
            h.x * Mathf.Abs(Vector3.Dot(u[0], n)) + h.y * Mathf.Abs(Vector3.Dot(u[1], n)) + h.z * Mathf.Abs(Vector3.Dot(u[2], n));

        internal bool Overlaps(Shape o)
        {
            if (!o.box) return SegmentDistance(o.a, o.b) <= o.r;
            if (!box) return o.SegmentDistance(a, b) <= r;
            // Two boxes: separating-axis test on the 3 + 3 face axes and their 9 cross products.
            Vector3[] ua = Axes(), ub = o.Axes();
            var axes = new List<Vector3>(ua);
            axes.AddRange(ub);
            foreach (Vector3 x in ua)
                foreach (Vector3 y in ub) axes.Add(Vector3.Cross(x, y));
            Vector3 d = o.c - c;
            foreach (Vector3 n in axes)
                if (n.sqrMagnitude > 1e-10f && Mathf.Abs(Vector3.Dot(d, n)) > Reach(ua, n) + o.Reach(ub, n)) return false;
            return true;
        }

        internal Bounds Bounds()
        {
            if (box)
            {
                Vector3[] u = Axes();
                Vector3 e = new Vector3(
                    h.x * Mathf.Abs(u[0].x) + h.y * Mathf.Abs(u[1].x) + h.z * Mathf.Abs(u[2].x),
                    h.x * Mathf.Abs(u[0].y) + h.y * Mathf.Abs(u[1].y) + h.z * Mathf.Abs(u[2].y),
                    h.x * Mathf.Abs(u[0].z) + h.y * Mathf.Abs(u[1].z) + h.z * Mathf.Abs(u[2].z));
                return new Bounds(c, e * 2f);
            }
            var bb = new Bounds(a, Vector3.zero);
            bb.Encapsulate(b);
            return new Bounds(bb.center, bb.size + Vector3.one * (2f * r));
        }
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public Bounds bounds => Shape().Bounds();
        internal abstract Shape Shape();

        internal static Vector3 AbsScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        internal Vector3 center;

        internal override Shape Shape()
        {
            Vector3 s = AbsScale(transform), p = transform.TransformPoint(center);
            return new Shape { a = p, b = p, r = radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z)) };
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;
        internal Vector3 center;

        internal override Shape Shape()
        {
            Vector3 s = AbsScale(transform), p = transform.TransformPoint(center);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = direction == 0 ? s.x : direction == 2 ? s.z : s.y;
            float across = direction == 0 ? Mathf.Max(s.y, s.z) : direction == 2 ? Mathf.Max(s.x, s.y) : Mathf.Max(s.x, s.z);
            float r = radius * across, half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 w = transform.rotation * axis * half;
            return new Shape { a = p - w, b = p + w, r = r };
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Shape Shape() => new Shape
        {
            box = true, c = transform.TransformPoint(center), q = transform.rotation,
            h = Vector3.Scale(size * 0.5f, AbsScale(transform)),
        };
    }

    public class Rigidbody : Component
    {
        internal Vector3 velocity;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool isKinematic { get; set; }
        internal Vector3 angularVelocity, acceleration, angularAcceleration;
        /// <summary>Damping per second of linear and angular velocity; it stands in for the floor friction a body
        /// would meet in the game (there is no collision response here).</summary>
        internal float drag = 3f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode) => Apply(ref velocity, ref acceleration, force, mode);

        /// <summary>Treats the body as having unit inertia: torque changes angular velocity the way force changes
        /// velocity.</summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => Apply(ref angularVelocity, ref angularAcceleration, torque, mode);

        /// <summary>A velocity change applies at once; an acceleration waits for the next step, as in Unity.</summary>
        private static void Apply(ref Vector3 v, ref Vector3 queued, Vector3 f, ForceMode mode)
        {
            if (mode == ForceMode.VelocityChange) v += f;
            else queued += f;
        }

        internal void Step(float dt)
        {
            Vector3 a = acceleration, aa = angularAcceleration;
            acceleration = angularAcceleration = Vector3.zero;
            if (isKinematic) return;
            float keep = Mathf.Max(0f, 1f - drag * dt);
            velocity = (velocity + a * dt) * keep;
            angularVelocity = (angularVelocity + aa * dt) * keep;
            transform.position += velocity * dt;
            float w = angularVelocity.magnitude;
            if (w > 1e-6f) transform.rotation = Quaternion.AngleAxis(w * dt * 57.29578f, angularVelocity / w) * transform.rotation;
        }
    }

    public static class Physics
    {
        private const int Steps = 512;

        /// <summary>The colliders the queries see: live ones (not destroyed, on GameObjects active in the hierarchy)
        /// on a layer in the mask.</summary>
        private static IEnumerable<Collider> World(int layerMask, QueryTriggerInteraction qti)
        {
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.live || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                yield return c;
            }
        }

        /// <summary>One integration step for every live, non-kinematic rigidbody: velocity (plus queued
        /// acceleration) moves the body, damped by its drag; no gravity and no collision response.</summary>
        public static void Simulate(float step)
        {
            foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                if (rb.live) rb.Step(step);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(start, 0f, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        /// <summary>Sweeps a sphere of the given radius (0 for a ray) by marching along the ray with each solid's
        /// distance. Like Unity, a collider the sweep starts inside or touching is not reported.</summary>
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction qti)
        {
            hit = default;
            float len = direction.magnitude;
            if (len < 1e-9f) return false;
            Vector3 dir = direction / len;
            bool found = false;
            foreach (Collider col in World(layerMask, qti))
            {
                Shape s = col.Shape();
                float limit = found ? hit.distance : maxDistance;
                Vector3 m = s.Middle;
                if ((Shape.OnSegment(origin, origin + dir * limit, m) - m).magnitude > s.Span() + radius) continue;
                float t = s.box ? s.SlabEntry(origin, dir, radius) : 0f;
                if (t < 0f || s.Distance(origin) <= radius) continue;
                for (int i = 0; i < Steps && t <= limit; i++)
                {
                    Vector3 p = origin + dir * t;
                    float d = s.Distance(p) - radius;
                    if (d > 1e-4f)
                    {
                        t += d;
                        continue;
                    }
                    Vector3 contact = s.Closest(p), n = p - contact;
                    found = true;
                    hit = new RaycastHit
                    {
                        point = contact, distance = t,
                        normal = n.sqrMagnitude > 1e-6f ? n / n.magnitude : s.SurfaceNormal(contact),
                    };
                    break;
                }
            }
            return found;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(new Shape { a = position, b = position, r = radius }, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(new Shape { a = point0, b = point1, r = radius }, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(new Shape { box = true, c = center, h = halfExtents, q = orientation }, layerMask, queryTriggerInteraction);

        private static Collider[] Overlap(Shape query, int layerMask, QueryTriggerInteraction qti)
        {
            var found = new List<Collider>();
            foreach (Collider c in World(layerMask, qti))
                if (query.Overlaps(c.Shape())) found.Add(c);
            return found.ToArray();
        }
    }
}
