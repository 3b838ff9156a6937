// Stand-in for the Unity engine (UnityEngine.Physics, colliders, Rigidbody, RaycastHit): queries computed for real against box, sphere and mesh colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Always gives the collider's own transform. Unity instead gives the transform of the
        /// attached Rigidbody when there is one, and falls back to the collider's transform only
        /// when there is none.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> registry = new List<Collider>();

        // Registered when made (AddComponent) and again on Awake (clones); protected so that the
        // engine loop finds these messages on the derived collider types.
        protected Collider() { Register(); }
        protected void Awake() => Register();
        protected void OnDestroy() { lock (registry) registry.Remove(this); }
        void Register() { lock (registry) if (!registry.Contains(this)) registry.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        protected Matrix4x4 L2W => transform.localToWorldMatrix;

        public abstract Bounds bounds { get; }
        // The nearest point of the collider; a point inside a solid collider is returned as is.
        public abstract Vector3 ClosestPoint(Vector3 position);
        // World-space ray test from outside; direction is normalized.
        internal abstract bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit();
            if (!RayTest(ray.origin, ray.direction, maxDistance, out float t, out Vector3 n))
                return false;
            hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = this };
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => Physics.WorldAABB(L2W, new Bounds(center, size));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 l = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            Vector3 h = size * 0.5f;
            l = Vector3.Max(center - h, Vector3.Min(center + h, l));
            return L2W.MultiplyPoint3x4(l);
        }

        // Slab test in local space; the direction is not renormalized there, so t stays a world distance.
        internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(origin), d = w2l.MultiplyVector(direction), h = size * 0.5f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = 0;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float lo = center[i] - h[i], hi = center[i] + h[i];
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo || o[i] > hi)
                        return false;
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { float x = t1; t1 = t2; t2 = x; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmin < 0f || tmin > maxDistance)
                return false;
            distance = tmin;
            normal = ((Vector3)w2l.GetRow(axis) * sign).normalized;
            return true;
        }
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius
        {
            get { Vector3 s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
        }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCenter, d = position - c;
            float r = WorldRadius;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }

        internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Vector3 c = WorldCenter, oc = origin - c;
            float r = WorldRadius, b = Vector3.Dot(oc, direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            distance = 0f;
            normal = Vector3.zero;
            if (q < 0f || disc < 0f)
                return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance)
                return false;
            distance = t;
            normal = (origin + direction * t - c).normalized;
            return true;
        }
    }

    // Triangles of the shared mesh, tested from both sides.
    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored but never read: the collider is always tested as its raw triangles, from both
        /// faces. In Unity, setting this makes the collider use the convex hull of the mesh, and
        /// raycasts skip back faces by default.
        /// </summary>
        public bool convex { get; set; }

        public override Bounds bounds => sharedMesh != null ? Physics.WorldAABB(L2W, sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);

        Mesh cached_mesh;
        Matrix4x4 cached_m;
        Vector3[] wv;
        List<int> tris;

        // World-space triangles, rebuilt when the mesh or the transform changes.
        IEnumerable<(Vector3, Vector3, Vector3)> Triangles()
        {
            if (sharedMesh == null)
                yield break;
            Matrix4x4 m = L2W;
            if (!ReferenceEquals(cached_mesh, sharedMesh) || !m.Equals(cached_m) || wv.Length != sharedMesh.vertexCount)
            {
                wv = sharedMesh.vertices;
                for (int i = 0; i < wv.Length; i++)
                    wv[i] = m.MultiplyPoint3x4(wv[i]);
                tris = new List<int>();
                for (int s = 0; s < sharedMesh.subMeshCount; s++)
                    tris.AddRange(sharedMesh.GetTriangles(s));
                cached_mesh = sharedMesh;
                cached_m = m;
            }
            for (int i = 0; i + 2 < tris.Count; i += 3)
                yield return (wv[tris[i]], wv[tris[i + 1]], wv[tris[i + 2]]);
        }

        /// <summary>
        /// Always returns a point on the triangles, even for a position inside a closed mesh, and
        /// it does so for non-convex meshes too. Unity supports ClosestPoint only on convex mesh
        /// colliders, and there it returns the position itself when that position is inside.
        /// </summary>
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 best = position;
            float bd = float.PositiveInfinity;
            foreach (var (a, b, c) in Triangles())
            {
                Vector3 p = Physics.ClosestOnTriangle(position, a, b, c);
                float d = (p - position).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        internal override bool RayTest(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            foreach (var (a, b, c) in Triangles())
            {
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f)
                    continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0f || u > 1f)
                    continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(direction, q) / det, t = Vector3.Dot(e2, q) / det;
                if (v < 0f || u + v > 1f || t < 0f || t > maxDistance || t >= distance)
                    continue;
                distance = t;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, direction) > 0f)
                    normal = -normal;
            }
            return !float.IsPositiveInfinity(distance);
        }
    }

    // No full simulation: a non-kinematic body falls with gravity, turns with its angular
    // velocity, stops on the first collider in its way and then sleeps.
    public sealed class Rigidbody : Component
    {
        bool sleeping;
        int slow_steps;

        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Setting this does not wake a sleeping body, so FixedUpdate keeps skipping the body until
        /// WakeUp is called. In Unity, setting the velocity wakes the body.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        Bounds ColliderBounds(out bool any)
        {
            any = false;
            var b = new Bounds();
            foreach (var c in GetComponentsInChildren<Collider>())
                if (c.enabled && !c.isTrigger)
                {
                    if (!any) b = c.bounds; else b.Encapsulate(c.bounds);
                    any = true;
                }
            return b;
        }

        /// <summary>
        /// Uses the centre of the combined bounds of the enabled non-trigger colliders, or the
        /// transform position when there are none. Unity instead derives the centre of mass from
        /// the volumes of the collider shapes.
        /// </summary>
        public Vector3 worldCenterOfMass { get { var b = ColliderBounds(out bool any); return any ? b.center : transform.position; } }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public void WakeUp() { sleeping = false; slow_steps = 0; }
        public void Sleep() { sleeping = true; velocity = angularVelocity = Vector3.zero; }
        public bool IsSleeping() => sleeping;

        void FixedUpdate()
        {
            if (isKinematic || sleeping)
                return;
            float dt = Time.fixedDeltaTime;
            if (useGravity)
                velocity += Physics.gravity * dt;
            Vector3 step = velocity * dt;
            float dist = step.magnitude;
            if (dist > 1e-7f)
            {
                // The corners and face centres of the body's box are cast along the step.
                var b = ColliderBounds(out bool any);
                var own = new HashSet<Collider>(GetComponentsInChildren<Collider>());
                Vector3 dir = step / dist;
                float best = dist;
                Vector3 n = Vector3.zero;
                const float skin = 0.01f;
                if (any)
                    foreach (var p in Physics.BoxPoints(b))
                        foreach (var hit in Physics.RaycastAll(new Ray(p - dir * skin, dir), dist + skin, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                            if (!own.Contains(hit.collider) && hit.distance - skin < best)
                            {
                                best = Math.Max(0f, hit.distance - skin);
                                n = hit.normal;
                            }
                transform.position += dir * best;
                if (n != Vector3.zero)
                {
                    velocity = Vector3.ProjectOnPlane(velocity, n) * 0.5f;
                    angularVelocity *= 0.5f;
                }
            }
            float w = angularVelocity.magnitude;
            if (w > 1e-6f)
            {
                Vector3 com = worldCenterOfMass;
                Quaternion q = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w);
                transform.rotation = q * transform.rotation;
                transform.position = com + q * (transform.position - com);
            }
            velocity *= Math.Max(0f, 1f - drag * dt);
            angularVelocity *= Math.Max(0f, 1f - angularDrag * dt);
            // A body goes to sleep after 5 steps in a row with both squared speeds below 0.005.
            // This is a fixed rule, not Unity's mass-normalized kinetic energy compared against
            // sleepThreshold.
            slow_steps = velocity.sqrMagnitude < 0.005f && angularVelocity.sqrMagnitude < 0.005f ? slow_steps + 1 : 0;
            if (slow_steps >= 5)
                Sleep();
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Bounds WorldAABB(Matrix4x4 m, Bounds local)
        {
            var pts = BoxPoints(local).Select(p => m.MultiplyPoint3x4(p)).ToArray();
            var r = new Bounds(pts[0], Vector3.zero);
            foreach (var p in pts)
                r.Encapsulate(p);
            return r;
        }

        // The 8 corners and 6 face centres of a box.
        internal static IEnumerable<Vector3> BoxPoints(Bounds b)
        {
            Vector3 c = b.center, e = b.extents;
            for (int i = 0; i < 8; i++)
                yield return c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
            for (int i = 0; i < 3; i++)
            {
                var d = new Vector3(i == 0 ? e.x : 0f, i == 1 ? e.y : 0f, i == 2 ? e.z : 0f);
                yield return c + d;
                yield return c - d;
            }
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Enabled colliders on active objects, in the layer mask, triggers as asked.
        static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            lock (Collider.registry)
            {
                Collider.registry.RemoveAll(c => c == null);
                return Collider.registry.Where(c => c.enabled && c.gameObject.activeInHierarchy &&
                                                    ((1 << c.gameObject.layer) & layerMask) != 0 && (triggers || !c.isTrigger)).ToList();
            }
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Raycast(ray, out RaycastHit h, maxDistance))
                    hits.Add(h);
            return hits.ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        // Distance from the collider to the nearest of the points (a capsule is sampled as spheres
        // along its axis); skipped as infinite when its bounds are already farther than 'limit'.
        static float Distance(Collider c, Bounds b, Vector3[] pts, float limit, out Vector3 surface, out Vector3 from)
        {
            float best = float.PositiveInfinity;
            surface = from = pts[0];
            if (pts.Min(p => b.SqrDistance(p)) > limit * limit)
                return best;
            foreach (var p in pts)
            {
                Vector3 s = c.ClosestPoint(p);
                float d = (s - p).magnitude;
                if (d < best) { best = d; surface = s; from = p; }
            }
            return best;
        }

        static Vector3[] Axis(Vector3 p1, Vector3 p2, float radius, Vector3 offset)
        {
            // The capsule is treated as the union of spheres sampled along its axis. Between two
            // samples this union is narrower than the exact capsule that Unity tests. The cap of
            // 64 samples widens the spacing on long capsules: radius 0.1 and length 5 would need
            // 101 samples but gets 64.
            int n = Math.Max(2, (int)Math.Ceiling((p2 - p1).magnitude / Math.Max(radius * 0.5f, 1e-4f)) + 1);
            n = Math.Min(n, 64);
            var r = new Vector3[n];
            for (int i = 0; i < n; i++)
                r[i] = Vector3.Lerp(p1, p2, i / (float)(n - 1)) + offset;
            return r;
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var pts = Axis(point0, point1, radius, Vector3.zero);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => Distance(c, c.bounds, pts, radius, out _, out _) <= radius).ToArray();
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        // Swept capsule by conservative advancement; colliders already touched at the start are ignored, as in the engine.
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = new RaycastHit();
            Vector3 dir = direction.normalized;
            var start = Axis(point1, point2, radius, Vector3.zero);
            float reach = Math.Min(maxDistance, 1e6f) + (point2 - point1).magnitude + radius;
            var cands = Candidates(layerMask, queryTriggerInteraction).Select(c => (c, b: c.bounds))
                .Where(x => Distance(x.c, x.b, start, reach, out _, out _) is float d && d > radius && d <= reach).ToList();
            float t = 0f;
            // Stops after 1000 advancement steps and reports no hit, a limit that Unity's exact
            // sweep does not have.
            for (int iter = 0; iter < 1000 && cands.Count > 0 && t <= maxDistance; iter++)
            {
                var pts = Axis(point1, point2, radius, dir * t);
                float gap = float.PositiveInfinity;
                Collider hitc = null;
                Vector3 s = Vector3.zero, f = Vector3.zero;
                foreach (var (c, b) in cands)
                {
                    float d = Distance(c, b, pts, gap + radius, out Vector3 cs, out Vector3 cf) - radius;
                    if (d < gap) { gap = d; hitc = c; s = cs; f = cf; }
                }
                if (float.IsPositiveInfinity(gap))
                    break;
                // A contact is reported once the remaining gap is under 1e-4, so the reported
                // distance can fall short of Unity's exact touching distance by up to that amount.
                if (gap < 1e-4f)
                {
                    if (t > maxDistance)
                        break;
                    hitInfo = new RaycastHit { point = s, normal = (f - s).normalized, distance = t, collider = hitc };
                    return true;
                }
                t += gap;
            }
            return false;
        }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(origin, origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }
}
