// Stands in for the Unity engine: Physics ray queries, colliders, RaycastHit and an inert Rigidbody.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Ray queries walk every enabled collider on an active object whose layer bit is in the mask,
    /// ask each one for a world-space hit, and keep either the nearest hit (Raycast) or one hit per
    /// collider (RaycastAll). Each shape works out its own hit. A box is tested in its local space
    /// with RayBox. A sphere uses RaySphere. A capsule is tested as a cylinder plus its two end
    /// spheres. A mesh is tested against world-space triangles cached in 64-triangle chunks, each
    /// chunk with a bounding box. MakeHit fills in the hit and applies maxDistance. A ray that
    /// starts inside a box, sphere or capsule hits nothing.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        /// <summary>
        /// This is always the collider's own transform. Unity instead returns the transform of the
        /// attached Rigidbody when the collider has one.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            bool any = false;
            foreach (var c in Candidates(layerMask))
            {
                if (c.RaycastWorld(ray, maxDistance, out RaycastHit h) && (!any || h.m_Distance < hitInfo.m_Distance))
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(ray, out _, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask);

        /// <summary>One hit per collider, in no particular order (as Unity).</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            var list = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask))
                if (c.RaycastWorld(ray, maxDistance, out RaycastHit h)) list.Add(h);
            return list.ToArray();
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask);

        /// <summary>Enabled colliders on active, live objects whose layer is in the mask.</summary>
        static IEnumerable<Collider> Candidates(int layerMask)
        {
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if (((1 << c.gameObject.layer) & layerMask) == 0) continue;
                yield return c;
            }
        }

        /// <summary>Ray against box [min, max]; t is the entry distance in units of d, axis the entry face (sign-coded, 1-based).</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t, out int axis, bool rejectInside)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            axis = 0;
            t = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < min[i] || oi > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - oi) / di, t2 = (max[i] - oi) / di;
                int face = -(i + 1);
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; face = i + 1; }
                if (t1 > tmin) { tmin = t1; axis = face; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin < 0f)
            {
                if (rejectInside) return false;
                t = 0f;
                return true;
            }
            t = tmin;
            return true;
        }

        /// <summary>Nearest t >= 0 where the ray enters a sphere; false when it starts inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float a = Vector3.Dot(d, d), b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - a * cc;
            if (disc < 0f) return false;
            t = (-b - (float)Math.Sqrt(disc)) / a;
            return t >= 0f;
        }
    }

    /// <summary>Base of every collider; Physics asks each for a world-space ray hit.</summary>
    public abstract class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }

        /// <summary>World-space axis-aligned box around the collider.</summary>
        public abstract Bounds bounds { get; }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => RaycastWorld(ray, maxDistance, out hitInfo);

        internal abstract bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit);

        internal bool MakeHit(Ray ray, float t, Vector3 normal, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit { m_Collider = this, m_Distance = t, m_Point = ray.GetPoint(t), m_Normal = normal.normalized };
            return t >= 0f && t <= maxDistance;
        }

        internal static Bounds WorldBox(Matrix4x4 m, Vector3 center, Vector3 extents)
        {
            Vector3 c = m.MultiplyPoint3x4(center);
            Vector3 e = new Vector3(
                Math.Abs(m.m00) * extents.x + Math.Abs(m.m01) * extents.y + Math.Abs(m.m02) * extents.z,
                Math.Abs(m.m10) * extents.x + Math.Abs(m.m11) * extents.y + Math.Abs(m.m12) * extents.z,
                Math.Abs(m.m20) * extents.x + Math.Abs(m.m21) * extents.y + Math.Abs(m.m22) * extents.z);
            return new Bounds(c, e * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBox(transform.localToWorldMatrix, center, size * 0.5f);

        /// <summary>Tests in the box's local space, so rotation and scale follow the transform.</summary>
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(ray.origin), d = w2l.MultiplyVector(ray.direction);
            Vector3 half = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            if (!Physics.RayBox(o, d, center - half, center + half, out float t, out int axis, true)) return false;
            Vector3 nl = Vector3.zero;
            nl[Math.Abs(axis) - 1] = axis > 0 ? 1f : -1f;
            Vector3 nw = w2l.transpose.MultiplyVector(nl);
            return MakeHit(ray, t, nw, maxDistance, out hit);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds { get { float r = WorldRadius; return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f); } }

        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = transform.TransformPoint(center);
            if (!Physics.RaySphere(ray.origin, ray.direction, c, WorldRadius, out float t)) return false;
            return MakeHit(ray, t, ray.GetPoint(t) - c, maxDistance, out hit);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>World segment ends and radius: height scales with the axis, radius with the largest other axis.</summary>
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int ax = Mathf.Clamp(direction, 0, 2);
            float sAxis = Math.Abs(s[ax]), sOther = 0f;
            for (int i = 0; i < 3; i++) if (i != ax) sOther = Math.Max(sOther, Math.Abs(s[i]));
            r = Math.Abs(radius) * sOther;
            float half = Math.Max(0f, Math.Abs(height) * sAxis * 0.5f - r);
            Vector3 axisLocal = Vector3.zero;
            axisLocal[ax] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 dir = (transform.rotation * axisLocal).normalized;
            a = c - dir * half;
            b = c + dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                Bounds bb = new Bounds(a, new Vector3(r, r, r) * 2f);
                bb.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
                return bb;
            }
        }

        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 o = ray.origin, d = ray.direction;
            // Start inside: no hit, as in Unity.
            if (SegmentDistanceSq(o, a, b) <= r * r) return false;
            float best = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 > 1e-12f)
            {
                // Infinite cylinder, then keep the part between the end caps.
                Vector3 ax = ab / (float)Math.Sqrt(len2);
                Vector3 ao = o - a;
                Vector3 dp = d - ax * Vector3.Dot(d, ax), op = ao - ax * Vector3.Dot(ao, ax);
                float qa = Vector3.Dot(dp, dp), qb = Vector3.Dot(op, dp), qc = Vector3.Dot(op, op) - r * r;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float t = (-qb - (float)Math.Sqrt(disc)) / qa;
                    if (t >= 0f)
                    {
                        Vector3 p = o + d * t;
                        float s = Vector3.Dot(p - a, ax);
                        if (s >= 0f && s * s <= len2) { best = t; normal = p - (a + ax * s); }
                    }
                }
            }
            foreach (Vector3 c in new[] { a, b })
            {
                if (Physics.RaySphere(o, d, c, r, out float t) && t < best) { best = t; normal = o + d * t - c; }
            }
            if (float.IsPositiveInfinity(best)) return false;
            return MakeHit(ray, best, normal, maxDistance, out hit);
        }

        static float SegmentDistanceSq(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            float t = l2 > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : 0f;
            return (a + ab * t - p).sqrMagnitude;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_MeshSet;

        /// <summary>Until assigned, the collider uses its MeshFilter's mesh, as a freshly added one does.</summary>
        public Mesh sharedMesh
        {
            get
            {
                if (!m_MeshSet) { var mf = GetComponent<MeshFilter>(); return mf != null ? mf.sharedMesh : null; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_MeshSet = true; }
        }

        // World-space triangle cache: rebuilt when the mesh data or the transform change.
        Mesh cMesh;
        int cVersion = -1;
        Matrix4x4 cMatrix;
        Vector3[] cTris;
        Bounds[] cChunks;
        Bounds cBounds;
        const int Chunk = 64;

        public override Bounds bounds
        {
            get
            {
                Mesh m = sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                return WorldBox(transform.localToWorldMatrix, m.bounds.center, m.bounds.extents);
            }
        }

        void Refresh(Mesh m)
        {
            Matrix4x4 l2w = transform.localToWorldMatrix;
            if (ReferenceEquals(m, cMesh) && cVersion == m.version && cMatrix == l2w && cTris != null) return;
            cMesh = m; cVersion = m.version; cMatrix = l2w;
            Vector3[] v = m.VerticesNoCopy;
            int[] idx = m.AllTrianglesNoCopy();
            int n = idx.Length / 3;
            var wv = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) wv[i] = l2w.MultiplyPoint3x4(v[i]);
            bool flip = l2w.determinant < 0f;
            cTris = new Vector3[n * 3];
            cChunks = new Bounds[(n + Chunk - 1) / Chunk];
            for (int i = 0; i < n; i++)
            {
                int i0 = idx[i * 3], i1 = idx[i * 3 + 1], i2 = idx[i * 3 + 2];
                if (flip) { int s = i1; i1 = i2; i2 = s; }
                cTris[i * 3] = wv[i0]; cTris[i * 3 + 1] = wv[i1]; cTris[i * 3 + 2] = wv[i2];
                int ci = i / Chunk;
                if (i % Chunk == 0) cChunks[ci] = new Bounds(wv[i0], Vector3.zero);
                cChunks[ci].Encapsulate(wv[i0]); cChunks[ci].Encapsulate(wv[i1]); cChunks[ci].Encapsulate(wv[i2]);
            }
            cBounds = new Bounds(n > 0 ? cTris[0] : l2w.GetPosition(), Vector3.zero);
            foreach (var b in cChunks) cBounds.Encapsulate(b);
        }

        /// <summary>Front faces only (clockwise winding seen from the ray), nearest triangle.</summary>
        internal override bool RaycastWorld(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Mesh m = sharedMesh;
            if (m == null) return false;
            Refresh(m);
            Vector3 o = ray.origin, d = ray.direction;
            if (!Physics.RayBox(o, d, cBounds.min, cBounds.max, out float tb, out _, false) || tb > maxDistance) return false;
            float best = float.PositiveInfinity;
            int bestTri = -1;
            for (int c = 0; c < cChunks.Length; c++)
            {
                if (!Physics.RayBox(o, d, cChunks[c].min, cChunks[c].max, out float tc, out _, false) || tc > best || tc > maxDistance) continue;
                int end = Math.Min(cTris.Length / 3, (c + 1) * Chunk);
                for (int i = c * Chunk; i < end; i++)
                {
                    Vector3 a = cTris[i * 3], e1 = cTris[i * 3 + 1] - a, e2 = cTris[i * 3 + 2] - a;
                    // Möller-Trumbore; Unity's front face has Cross(e1, e2) against the ray.
                    Vector3 p = Vector3.Cross(d, e2);
                    float det = Vector3.Dot(e1, p);
                    if (det < 1e-12f) continue;
                    // A small margin keeps shared edges and vertices watertight under rounding.
                    float tol = det * 1e-3f;
                    Vector3 s = o - a;
                    float u = Vector3.Dot(s, p);
                    if (u < -tol || u > det + tol) continue;
                    Vector3 q = Vector3.Cross(s, e1);
                    float v = Vector3.Dot(d, q);
                    if (v < -tol || u + v > det + tol) continue;
                    float t = Vector3.Dot(e2, q) / det;
                    if (t >= 0f && t < best) { best = t; bestTri = i; }
                }
            }
            if (bestTri < 0) return false;
            Vector3 ta = cTris[bestTri * 3];
            Vector3 n = Vector3.Cross(cTris[bestTri * 3 + 1] - ta, cTris[bestTri * 3 + 2] - ta);
            return MakeHit(ray, best, n, maxDistance, out hit);
        }
    }

    /// <summary>Inert: the game only launches debris with it; nothing reads the motion back.</summary>
    public class Rigidbody : Component
    {
        /// <summary>
        /// In this stub both AddForce and AddTorque ignore their arguments, so the body never
        /// moves. In Unity they change the body's velocity and spin in the physics simulation.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
    }
}
