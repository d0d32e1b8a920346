// Stand-in for the Unity engine's physics and navigation: axis-aligned collider shapes, ray and
// overlap queries, and a fixed-step rigidbody integrator that pushes bodies out of colliders,
// bounces them by their materials and sends OnCollisionEnter. NavMesh samples the level's floors.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float bounciness, dynamicFriction = 0.6f, staticFriction = 0.6f;
        public PhysicsMaterialCombine bounceCombine, frictionCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal readonly List<ContactPoint> contacts = new List<ContactPoint>();
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => contacts.Count;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        protected Collider() { All.Add(this); }

        internal bool IsLive => this && enabled && gameObject.activeInHierarchy;
        internal Rigidbody Body => GetComponentInParent<Rigidbody>(true);

        /// <summary>The nearest entry of a ray into this shape, from outside it.</summary>
        internal abstract bool Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal);
        /// <summary>How far a sphere reaches into this shape, and the normal that pushes it out.</summary>
        internal abstract bool Penetration(Vector3 c, float r, out Vector3 normal, out float depth);

        protected static bool SphereRay(Vector3 center, float r, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            Vector3 m = o - center;
            float b = Vector3.Dot(m, d), c = m.sqrMagnitude - r * r, disc = b * b - c;
            t = -b - (float)Math.Sqrt(Math.Max(0f, disc));
            n = (o + d * t - center).normalized;
            return c > 0f && disc >= 0f && t >= 0f;
        }

        protected static bool SpherePenetration(Vector3 center, float radius, Vector3 c, float r, out Vector3 n, out float depth)
        {
            Vector3 d = c - center;
            float m = d.magnitude;
            n = m > 1e-5f ? d / m : Vector3.up;
            depth = radius + r - m;
            return depth > 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// The box stays axis-aligned in world space because the transform's rotation is never
        /// read, unlike Unity, which turns a BoxCollider with its transform.
        /// </summary>
        private void World(out Vector3 min, out Vector3 max)
        {
            Vector3 c = transform.TransformPoint(center), s = transform.lossyScale;
            var h = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            min = c - h; max = c + h;
        }

        internal override bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            World(out var min, out var max);
            t = 0f; normal = Vector3.zero;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f) { if (os[i] < mins[i] || os[i] > maxs[i]) return false; continue; }
                float a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                float s = -1f;
                if (a > b) { (a, b) = (b, a); s = 1f; }
                if (a > tmin) { tmin = a; axis = i; sign = s; }
                tmax = Math.Min(tmax, b);
            }
            if (axis < 0 || tmin > tmax || tmin < 0f) return false;
            t = tmin;
            normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign);
            return true;
        }

        internal override bool Penetration(Vector3 c, float r, out Vector3 normal, out float depth)
        {
            World(out var min, out var max);
            var q = new Vector3(Mathf.Clamp(c.x, min.x, max.x), Mathf.Clamp(c.y, min.y, max.y), Mathf.Clamp(c.z, min.z, max.z));
            if (q != c) return SpherePenetration(q, 0f, c, r, out normal, out depth);
            float[] push = { c.x - min.x, max.x - c.x, c.y - min.y, max.y - c.y, c.z - min.z, max.z - c.z };
            int k = Array.IndexOf(push, push.Min());
            Vector3[] normals = { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), Vector3.down, Vector3.up, new Vector3(0, 0, -1), Vector3.forward };
            normal = normals[k];
            depth = push[k] + r;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }

        internal override bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 normal) => SphereRay(WorldCenter, WorldRadius, o, d, out t, out normal);
        internal override bool Penetration(Vector3 c, float r, out Vector3 normal, out float depth) => SpherePenetration(WorldCenter, WorldRadius, c, r, out normal, out depth);
    }

    /// <summary>An upright capsule.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(height * Math.Abs(s.y) * 0.5f - r, 0f);
            Vector3 c = transform.TransformPoint(center);
            a = c + Vector3.down * half; b = c + Vector3.up * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) => new Vector3(a.x, Mathf.Clamp(p.y, a.y, b.y), a.z);

        internal override bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            World(out var a, out var b, out float r);
            t = float.MaxValue; normal = Vector3.zero;
            Vector3 start = o - OnSegment(a, b, o);
            if (start.sqrMagnitude <= r * r) return false;
            float qa = d.x * d.x + d.z * d.z, ox = o.x - a.x, oz = o.z - a.z;
            float qb = ox * d.x + oz * d.z, qc = ox * ox + oz * oz - r * r, disc = qb * qb - qa * qc;
            if (qa > 1e-8f && disc >= 0f)
            {
                float tc = (-qb - (float)Math.Sqrt(disc)) / qa;
                Vector3 p = o + d * tc;
                if (tc >= 0f && p.y >= a.y && p.y <= b.y) { t = tc; normal = new Vector3(p.x - a.x, 0f, p.z - a.z).normalized; }
            }
            foreach (var end in new[] { a, b })
                if (SphereRay(end, r, o, d, out float ts, out var ns) && ts < t && (end == a ? (o + d * ts).y <= a.y : (o + d * ts).y >= b.y))
                { t = ts; normal = ns; }
            return t < float.MaxValue;
        }

        internal override bool Penetration(Vector3 c, float r, out Vector3 normal, out float depth)
        {
            World(out var a, out var b, out float rad);
            return SpherePenetration(OnSegment(a, b, c), rad, c, r, out normal, out depth);
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        [NonSerialized] internal Vector3 acceleration, velocityChange, angularChange;
        [NonSerialized] internal readonly HashSet<Collider> touching = new HashSet<Collider>();

        public Rigidbody() { All.Add(this); }

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: acceleration += force / mass; break;
                case ForceMode.Acceleration: acceleration += force; break;
                case ForceMode.Impulse: velocityChange += force / mass; break;
                default: velocityChange += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            // Torque is divided by mass rather than by an inertia tensor, and every mode except
            // Impulse is scaled by the fixed step; Unity divides by the inertia tensor, and its
            // Acceleration and VelocityChange modes skip it.
            if (!isKinematic) angularChange += mode == ForceMode.Impulse ? torque / mass : torque * Time.fixedDeltaTime / mass;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction q)
            => Collider.All.Where(c => c.IsLive && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Query(layerMask, queryTriggerInteraction).ToArray())
                if (c.Ray(origin, d, out float t, out var n) && t <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, point = origin + d * t, normal = n, distance = t });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Query(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.Penetration(position, radius, out _, out _)) results[n++] = c;
            }
            return n;
        }

        private static float Combine(float a, float b, PhysicsMaterialCombine ma, PhysicsMaterialCombine mb)
        {
            switch ((PhysicsMaterialCombine)Math.Max((int)ma, (int)mb))
            {
                case PhysicsMaterialCombine.Minimum: return Math.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Maximum: return Math.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        /// <summary>
        /// A body is made only of its sphere and capsule colliders, each capsule as three spheres.
        /// A BoxCollider on a rigidbody plays no part in its movement here, unlike in Unity.
        /// </summary>
        private static IEnumerable<(Collider own, Vector3 c, float r)> Spheres(Rigidbody rb)
        {
            foreach (var col in rb.GetComponentsInChildren<Collider>())
            {
                if (!col.IsLive || col.isTrigger) continue;
                if (col is SphereCollider s) yield return (col, s.WorldCenter, s.WorldRadius);
                else if (col is CapsuleCollider cap)
                {
                    cap.World(out var a, out var b, out float r);
                    yield return (col, a, r); yield return (col, (a + b) * 0.5f, r); yield return (col, b, r);
                }
            }
        }

        /// <summary>One fixed step: integrates every moving body, resolves its contacts, sends OnCollisionEnter.</summary>
        internal static void Simulate(float dt)
        {
            foreach (var rb in Rigidbody.All.ToArray())
            {
                if (!rb) { Rigidbody.All.Remove(rb); continue; }
                if (!rb.gameObject.activeInHierarchy || rb.isKinematic)
                {
                    rb.acceleration = rb.velocityChange = rb.angularChange = Vector3.zero;
                    rb.touching.Clear();
                    continue;
                }
                rb.linearVelocity += rb.velocityChange + (rb.acceleration + (rb.useGravity ? gravity : Vector3.zero)) * dt;
                // Angular velocity builds up here but never turns the transform, unlike Unity.
                rb.angularVelocity += rb.angularChange;
                rb.acceleration = rb.velocityChange = rb.angularChange = Vector3.zero;

                var own = Spheres(rb).ToList();
                float minR = own.Count > 0 ? own.Min(s => s.r) : 0.5f;
                int steps = Math.Min(20, Math.Max(1, (int)Math.Ceiling(rb.linearVelocity.magnitude * dt / (0.4f * minR))));
                var collisions = new Dictionary<Collider, Collision>();
                var nowTouching = new HashSet<Collider>();
                for (int i = 0; i < steps; i++)
                {
                    rb.position += rb.linearVelocity * (dt / steps);
                    var spheres = Spheres(rb).ToArray();
                    foreach (var other in Collider.All.ToArray())
                    {
                        if (!other.IsLive || other.isTrigger || other.Body == rb) continue;
                        bool pushed = false;
                        foreach (var s in spheres)
                        {
                            // Colliders on layer 8 never push each other. This pair is fixed in
                            // code, whereas Unity takes layer pairs from the project's collision
                            // matrix.
                            if (s.own.gameObject.layer == 8 && other.gameObject.layer == 8) continue;
                            if (!other.Penetration(s.c, s.r + 0.01f, out var n, out float depth)) continue;
                            nowTouching.Add(other);
                            depth -= 0.01f;
                            if (depth <= 0f) continue;
                            Vector3 before = rb.linearVelocity;
                            rb.position += n * depth;
                            pushed = true;
                            float vn = Vector3.Dot(before, n);
                            if (vn < 0f)
                            {
                                PhysicsMaterial ma = s.own.sharedMaterial, mb = other.sharedMaterial;
                                float e = Combine(ma ? ma.bounciness : 0f, mb ? mb.bounciness : 0f,
                                    ma ? ma.bounceCombine : PhysicsMaterialCombine.Average, mb ? mb.bounceCombine : PhysicsMaterialCombine.Average);
                                // Only the normal part of the velocity is reflected. The friction
                                // values of the materials are never read, so nothing slows sliding
                                // here, unlike Unity.
                                rb.linearVelocity = before - (1f + e) * vn * n;
                            }
                            if (!collisions.TryGetValue(other, out var col))
                                collisions[other] = col = new Collision { collider = other, relativeVelocity = before };
                            col.contacts.Add(new ContactPoint { point = s.c - n * s.r, normal = n });
                        }
                        if (pushed) spheres = Spheres(rb).ToArray();
                    }
                }
                // Only OnCollisionEnter is sent, and only to the moving body's object. Unity also
                // sends OnCollisionStay and OnCollisionExit, and sends to the other collider's
                // object too.
                foreach (var pair in collisions)
                    if (!rb.touching.Contains(pair.Key))
                        foreach (var mb in rb.gameObject.comps.OfType<MonoBehaviour>().ToArray())
                            Engine.Send(mb, "OnCollisionEnter", pair.Value);
                rb.touching.Clear();
                rb.touching.UnionWith(nowTouching);
            }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>
        /// Casts straight down from maxDistance above the point onto the level's static colliders and
        /// takes the hit nearest the point, if it lies within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored and there is no baked navmesh: any static collider below the
            // point counts, unlike Unity.
            hit = default;
            var hits = Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down, maxDistance * 2f,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .Where(h => h.collider.Body == null).OrderBy(h => (h.point - sourcePosition).sqrMagnitude).ToArray();
            if (hits.Length == 0 || (hits[0].point - sourcePosition).magnitude > maxDistance) return false;
            hit = new NavMeshHit { position = hits[0].point };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Nothing here moves the agent or sets velocity, unlike Unity, where the agent drives its
        /// transform along a path.
        /// </summary>
        public Vector3 velocity;
        public bool isOnNavMesh => enabled && NavMesh.SamplePosition(transform.position, out _, 1f, NavMesh.AllAreas);
    }
}
