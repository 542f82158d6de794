// Stand-in for Unity's physics (written for Neon Rain from how its scripts call it; not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Moves rigid bodies and answers ray and sphere queries against colliders that register
    /// themselves in a shared list. Step moves each live Rigidbody by its queued forces, gravity
    /// and damping. It then pushes the body's BoxCollider out of MeshCollider triangles using 26
    /// sample points. The collision messages this queues are sent only after every body has moved.
    /// Mesh triangles are cached in world space in an x/z grid that is rebuilt when the mesh
    /// version or transform changes, and Raycast walks that grid.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    // In rising priority: when two materials ask for different modes, the later one wins.
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float dynamicFriction = 0.6f, staticFriction = 0.6f, bounciness;
        public PhysicsMaterialCombine frictionCombine, bounceCombine;

        public PhysicsMaterial(string name) { this.name = name; }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f, linearDamping, angularDamping = 0.05f, maxLinearVelocity = 1e16f;
        public bool useGravity = true;
        /// <summary>
        /// These two fields are stored but nothing here reads them. Unity uses interpolation to
        /// smooth rendered motion and collisionDetectionMode to sweep fast bodies continuously.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 linearVelocity, angularVelocity;
        internal Vector3 accel, kick;            // this step's accelerations and velocity changes
        internal Quaternion? turnTo;              // MoveRotation target for this step
        internal List<Collider> touching = new List<Collider>();

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: accel += force / mass; break;
                case ForceMode.Acceleration: accel += force; break;
                case ForceMode.Impulse: kick += force / mass; break;
                default: kick += force; break;
            }
        }

        public void MoveRotation(Quaternion rot) => turnTo = rot;
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicsMaterial sharedMaterial;
        public Collider() { Physics.colliders.Add(this); }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one, center;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal Physics.TriShape shape;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
    }

    public class Collision
    {
        internal readonly List<ContactPoint> points = new List<ContactPoint>();
        internal long seen; // sample points already listed
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider.gameObject;
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => points.Count;
        public ContactPoint GetContact(int index) => points[index];
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>
        /// Gravity is fixed and private here, unlike Unity's Physics.gravity, which scripts can
        /// read and set.
        /// </summary>
        static readonly Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        const float CellSize = 8f, ContactOffset = 0.04f, Skin = 0.01f, BounceThreshold = 2f;
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly List<(GameObject, string, Collision)> events = new List<(GameObject, string, Collision)>();
        static readonly List<(TriShape, int)> cands = new List<(TriShape, int)>();
        static readonly Dictionary<Collider, Collision> hits = new Dictionary<Collider, Collision>();
        static readonly Vector3[] oldPts = new Vector3[26], newPts = new Vector3[26];
        static int stamp;

        internal struct Tri
        {
            public Vector3 a, e1, e2, n, lo, hi;
        }

        // A MeshCollider's triangles in world space, binned in a uniform grid over x/z.
        internal sealed class TriShape
        {
            public MeshCollider owner;
            public Mesh mesh;
            public int version;
            public Matrix4x4 matrix;
            public Tri[] tris;
            public int[] start, items, mark;
            public Vector3 lo, hi;
            public float cell;
            public int nx, nz;
            public int Cx(float x) => Math.Clamp((int)MathF.Floor((x - lo.x) / cell), 0, nx - 1);
            public int Cz(float z) => Math.Clamp((int)MathF.Floor((z - lo.z) / cell), 0, nz - 1);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            var key = Pair(collider1, collider2);
            if (ignore) ignored.Add(key); else ignored.Remove(key);
        }

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        static bool Usable(Collider c, int mask, QueryTriggerInteraction q) =>
            !c.destroyed && c.enabled && c.gameObject != null && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && c.gameObject.activeInHierarchy;

        static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
                if (a[i & 3, i >> 2] != b[i & 3, i >> 2]) return false;
            return true;
        }

        // The collider's world triangles, rebuilt when its mesh or transform changed.
        static TriShape ShapeOf(MeshCollider mc)
        {
            var mesh = mc.sharedMesh;
            if (mesh is null || mesh.destroyed) return null;
            var m = mc.transform.localToWorldMatrix;
            var s = mc.shape;
            if (s == null || s.owner != mc || !ReferenceEquals(s.mesh, mesh) || s.version != mesh.Version || !Same(s.matrix, m))
                mc.shape = s = Build(mc, mesh, m);
            return s;
        }

        static TriShape Build(MeshCollider mc, Mesh mesh, Matrix4x4 m)
        {
            var s = new TriShape { owner = mc, mesh = mesh, version = mesh.Version, matrix = m };
            var v = mesh.VertexData ?? Array.Empty<Vector3>();
            var idx = mesh.TriangleData ?? Array.Empty<int>();
            var w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) w[i] = m.MultiplyPoint3x4(v[i]);
            var tris = new List<Tri>(idx.Length / 3);
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                int i0 = idx[i], i1 = idx[i + 1], i2 = idx[i + 2];
                if ((uint)i0 >= w.Length || (uint)i1 >= w.Length || (uint)i2 >= w.Length) continue;
                Vector3 a = w[i0], b = w[i1], c = w[i2], n = Vector3.Cross(b - a, c - a);
                float len = n.magnitude;
                if (len < 1e-9f) continue;
                var t = new Tri { a = a, e1 = b - a, e2 = c - a, n = n / len, lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c)) };
                lo = Vector3.Min(lo, t.lo);
                hi = Vector3.Max(hi, t.hi);
                tris.Add(t);
            }
            if (tris.Count == 0) lo = hi = Vector3.zero;
            s.tris = tris.ToArray();
            s.mark = new int[s.tris.Length];
            s.lo = lo; s.hi = hi;
            float cell = CellSize;
            while (((hi.x - lo.x) / cell + 1f) * ((hi.z - lo.z) / cell + 1f) > 1 << 20) cell *= 2f;
            s.cell = cell;
            s.nx = (int)((hi.x - lo.x) / cell) + 1;
            s.nz = (int)((hi.z - lo.z) / cell) + 1;
            // Two passes: count the triangles of each cell, then fill the cells' slices.
            var start = new int[s.nx * s.nz + 1];
            int[] fill = null, items = null;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int k = 0; k < s.tris.Length; k++)
                {
                    ref Tri t = ref s.tris[k];
                    int x0 = s.Cx(t.lo.x), x1 = s.Cx(t.hi.x), z1 = s.Cz(t.hi.z);
                    for (int iz = s.Cz(t.lo.z); iz <= z1; iz++)
                        for (int ix = x0; ix <= x1; ix++)
                        {
                            int c = iz * s.nx + ix;
                            if (pass == 0) start[c + 1]++;
                            else items[fill[c]++] = k;
                        }
                }
                if (pass > 0) break;
                for (int c = 1; c < start.Length; c++) start[c] += start[c - 1];
                items = new int[start[start.Length - 1]];
                fill = (int[])start.Clone();
            }
            s.start = start;
            s.items = items;
            return s;
        }

        // Narrows [t0, t1] to where o + d*t lies within [lo, hi] on one axis.
        static bool Clip(float o, float d, float lo, float hi, ref float t0, ref float t1)
        {
            if (MathF.Abs(d) < 1e-12f) return o >= lo && o <= hi;
            float a = (lo - o) / d, b = (hi - o) / d;
            if (a > b) (a, b) = (b, a);
            t0 = MathF.Max(t0, a);
            t1 = MathF.Min(t1, b);
            return t0 <= t1;
        }

        // Two-sided ray/triangle test; narrows best to a nearer hit.
        static bool RayTri(ref Tri t, Vector3 o, Vector3 d, ref float best)
        {
            Vector3 pv = Vector3.Cross(d, t.e2);
            float det = Vector3.Dot(t.e1, pv);
            if (MathF.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 tv = o - t.a;
            float u = Vector3.Dot(tv, pv) * inv;
            if (u < -1e-5f || u > 1.00001f) return false; // a hair of slack so shared edges can't leak
            Vector3 qv = Vector3.Cross(tv, t.e1);
            float v = Vector3.Dot(d, qv) * inv;
            if (v < -1e-5f || u + v > 1.00001f) return false;
            float dist = Vector3.Dot(t.e2, qv) * inv;
            if (dist < 0f || dist >= best) return false;
            best = dist;
            return true;
        }

        // Walks the grid cells the ray crosses, nearest first, and stops once a hit lies before the next cell.
        static int RayShape(TriShape s, Vector3 o, Vector3 d, ref float best)
        {
            float t0 = 0f, t1 = best, e = 0.01f;
            if (s.tris.Length == 0 || !Clip(o.x, d.x, s.lo.x - e, s.hi.x + e, ref t0, ref t1)
                || !Clip(o.y, d.y, s.lo.y - e, s.hi.y + e, ref t0, ref t1) || !Clip(o.z, d.z, s.lo.z - e, s.hi.z + e, ref t0, ref t1))
                return -1;
            Vector3 p = o + d * t0;
            int ix = s.Cx(p.x), iz = s.Cz(p.z), sx = d.x > 0f ? 1 : -1, sz = d.z > 0f ? 1 : -1, found = -1;
            float inf = float.PositiveInfinity;
            float tx = d.x == 0f ? inf : (s.lo.x + (ix + (d.x > 0f ? 1 : 0)) * s.cell - o.x) / d.x;
            float tz = d.z == 0f ? inf : (s.lo.z + (iz + (d.z > 0f ? 1 : 0)) * s.cell - o.z) / d.z;
            float dx = d.x == 0f ? inf : s.cell / MathF.Abs(d.x), dz = d.z == 0f ? inf : s.cell / MathF.Abs(d.z);
            while (true)
            {
                int c = iz * s.nx + ix;
                for (int k = s.start[c]; k < s.start[c + 1]; k++)
                    if (RayTri(ref s.tris[s.items[k]], o, d, ref best)) found = s.items[k];
                float next = MathF.Min(tx, tz);
                if (next >= best || next > t1) return found;
                if (tx < tz) { ix += sx; tx += dx; if ((uint)ix >= (uint)s.nx) return found; }
                else { iz += sz; tz += dz; if ((uint)iz >= (uint)s.nz) return found; }
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float len = direction.magnitude;
            if (len < 1e-8f || !(maxDistance >= 0f)) return false;
            Vector3 d = direction / len;
            float best = maxDistance;
            for (int i = 0; i < colliders.Count; i++)
            {
                // Only MeshColliders are tested, unlike Unity's Raycast, which also hits box and
                // other collider shapes.
                if (!(colliders[i] is MeshCollider mc) || !Usable(mc, layerMask, queryTriggerInteraction)) continue;
                var s = ShapeOf(mc);
                if (s == null) continue;
                int k = RayShape(s, origin, d, ref best);
                if (k < 0) continue;
                Vector3 n = s.tris[k].n;
                // Triangles facing away from the ray are hit as well, and the normal is flipped
                // toward the ray. Unity by default skips back faces of mesh colliders, since
                // Physics.queriesHitBackfaces is false.
                hitInfo = new RaycastHit { point = origin + d * best, normal = Vector3.Dot(n, d) > 0f ? -n : n, distance = best, collider = mc };
            }
            return hitInfo.collider is object;
        }

        // Boxes taken as their bounding spheres (the craft the chase camera looks past).
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            float len = direction.magnitude;
            if (len < 1e-8f) return 0;
            Vector3 d = direction / len;
            int count = 0;
            for (int i = 0; i < colliders.Count && count < results.Length; i++)
            {
                // Only BoxColliders are found, each treated as its bounding sphere. Unity sweeps
                // the exact sphere against every collider type, so hits here can come earlier than
                // Unity's, and meshes are never reported.
                if (!(colliders[i] is BoxCollider box) || !Usable(box, layerMask, queryTriggerInteraction)) continue;
                Vector3 c = box.transform.TransformPoint(box.center);
                float r = radius + box.transform.TransformVector(box.size).magnitude * 0.5f;
                Vector3 m = origin - c;
                float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r, disc = b * b - cc;
                if (disc < 0f || (cc > 0f && b > 0f)) continue;
                float t = MathF.Max(0f, -b - MathF.Sqrt(disc));
                if (t > maxDistance) continue;
                Vector3 at = origin + d * t, n = (at - c).normalized;
                if (n.sqrMagnitude < 0.5f) n = -d;
                results[count++] = new RaycastHit { point = at - n * radius, normal = n, distance = t, collider = box };
            }
            return count;
        }

        static float Combine(float a, float b, PhysicsMaterialCombine ma, PhysicsMaterialCombine mb)
        {
            switch ((PhysicsMaterialCombine)Math.Max((int)ma, (int)mb))
            {
                case PhysicsMaterialCombine.Minimum: return MathF.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Maximum: return MathF.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        // Called by the frame loop after each round of FixedUpdate.
        internal static void Step(float dt)
        {
            colliders.RemoveAll(c => c.destroyed);
            bodies.Clear();
            bodies.AddRange(Engine.Live<Rigidbody>());
            events.Clear();
            foreach (var rb in bodies) Move(rb, dt);
            foreach (var (go, message, collision) in events)
                if (go) Engine.Send(go, message, collision);
        }

        static void Move(Rigidbody rb, float dt)
        {
            var tr = rb.transform;
            Matrix4x4 before = tr.localToWorldMatrix;
            Vector3 v = rb.linearVelocity + rb.kick + (rb.accel + (rb.useGravity ? gravity : Vector3.zero)) * dt;
            v *= 1f / (1f + rb.linearDamping * dt);
            if (v.sqrMagnitude > rb.maxLinearVelocity * rb.maxLinearVelocity) v = v.normalized * rb.maxLinearVelocity;
            Quaternion rot = rb.turnTo ?? tr.rotation;
            Vector3 w = rb.angularVelocity * (1f / (1f + rb.angularDamping * dt));
            float spin = w.magnitude;
            if (spin > 1e-6f) rot = Quaternion.AngleAxis(spin * dt * Mathf.Rad2Deg, w / spin) * rot;
            tr.SetPositionAndRotation(tr.position + v * dt, rot);
            rb.linearVelocity = v;
            rb.angularVelocity = w;
            rb.accel = rb.kick = Vector3.zero;
            rb.turnTo = null;
            // Only a body's BoxCollider collides, and only with MeshColliders, unlike Unity, where
            // bodies and all collider shapes collide with one another. Contacts here change only
            // linear velocity, never spin, whereas Unity's contacts also turn bodies. No OnTrigger
            // messages are ever sent.
            var box = rb.GetComponent<BoxCollider>();
            if (box is object && box.enabled && !box.isTrigger) Contacts(rb, box, before, tr.localToWorldMatrix);
        }

        // Keeps the box out of the mesh colliders: its 26 surface sample points (corners, edge middles,
        // face centres) are pushed back out of any triangle they went behind, as seen from the box's centre.
        static void Contacts(Rigidbody rb, BoxCollider box, Matrix4x4 before, Matrix4x4 after)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int k = 0, i = 0; k < 27; k++)
            {
                if (k == 13) continue;
                var local = box.center + Vector3.Scale(box.size * 0.5f, new Vector3(k % 3 - 1, k / 3 % 3 - 1, k / 9 - 1));
                oldPts[i] = before.MultiplyPoint3x4(local);
                newPts[i] = after.MultiplyPoint3x4(local);
                lo = Vector3.Min(lo, Vector3.Min(oldPts[i], newPts[i]));
                hi = Vector3.Max(hi, Vector3.Max(oldPts[i], newPts[i]));
                i++;
            }
            Vector3 centre = before.MultiplyPoint3x4(box.center), pad = Vector3.one * (ContactOffset + 0.05f);
            float limit = (hi - lo).magnitude + 0.5f;
            lo -= pad; hi += pad;

            // Candidate triangles: those whose bounds meet the swept bounds of the box.
            cands.Clear();
            stamp++;
            for (int i = 0; i < colliders.Count; i++)
            {
                if (!(colliders[i] is MeshCollider mc) || mc.gameObject == box.gameObject || !Usable(mc, ~0, QueryTriggerInteraction.Ignore)
                    || ignored.Contains(Pair(mc, box))) continue;
                var s = ShapeOf(mc);
                if (s == null || s.tris.Length == 0 || !Overlap(lo, hi, s.lo, s.hi)) continue;
                int x0 = s.Cx(lo.x), x1 = s.Cx(hi.x), z1 = s.Cz(hi.z);
                for (int iz = s.Cz(lo.z); iz <= z1; iz++)
                    for (int ix = x0; ix <= x1; ix++)
                    {
                        int c = iz * s.nx + ix;
                        for (int k = s.start[c]; k < s.start[c + 1]; k++)
                        {
                            int t = s.items[k];
                            if (s.mark[t] == stamp || !Overlap(lo, hi, s.tris[t].lo, s.tris[t].hi)) continue;
                            s.mark[t] = stamp;
                            cands.Add((s, t));
                        }
                    }
            }

            Vector3 v = rb.linearVelocity, impact = v, push = Vector3.zero;
            hits.Clear();
            if (cands.Count > 0)
            {
                for (int iter = 0; iter < 4; iter++)
                {
                    float depth = Scan(push, centre, limit, null, out var n, out var col);
                    if (depth >= 0f) break;
                    push += n * (Skin - depth);
                    Respond(ref v, n, box, col);
                }
                Scan(push, centre, limit, impact, out _, out _);
                foreach (var h in hits.Values)
                    foreach (var cp in h.points) Respond(ref v, cp.normal, box, h.collider);
                if (push != Vector3.zero) rb.transform.position += push;
                rb.linearVelocity = v;
            }

            // Enter on a new contact, Stay while it lasts, Exit when it ends.
            foreach (var h in hits.Values)
                events.Add((rb.gameObject, rb.touching.Contains(h.collider) ? "OnCollisionStay" : "OnCollisionEnter", h));
            foreach (var c in rb.touching)
                if (c && !hits.ContainsKey(c)) events.Add((rb.gameObject, "OnCollisionExit", new Collision { collider = c, relativeVelocity = impact }));
            rb.touching.Clear();
            rb.touching.AddRange(hits.Keys);
        }

        static bool Overlap(Vector3 alo, Vector3 ahi, Vector3 blo, Vector3 bhi) =>
            alo.x <= bhi.x && ahi.x >= blo.x && alo.y <= bhi.y && ahi.y >= blo.y && alo.z <= bhi.z && ahi.z >= blo.z;

        // Deepest penetration of the pushed sample points (negative when any is behind a triangle); with
        // impact given, lists every point touching or behind a triangle as a contact of that collider instead.
        static float Scan(Vector3 push, Vector3 centre, float limit, Vector3? impact, out Vector3 normal, out Collider col)
        {
            float deepest = 0f;
            normal = Vector3.zero;
            col = null;
            foreach (var (s, k) in cands)
            {
                ref Tri t = ref s.tris[k];
                Vector3 ns = Vector3.Dot(t.n, centre - t.a) >= 0f ? t.n : -t.n;
                for (int i = 0; i < 26; i++)
                {
                    Vector3 p = newPts[i] + push;
                    float dist = Vector3.Dot(ns, p - t.a);
                    if (dist >= ContactOffset || dist < -limit || !Inside(ref t, p)) continue;
                    if (impact == null)
                    {
                        if (dist < deepest) { deepest = dist; normal = ns; col = s.owner; }
                        continue;
                    }
                    if (!hits.TryGetValue(s.owner, out var h))
                        hits[s.owner] = h = new Collision { collider = s.owner, relativeVelocity = impact.Value };
                    if ((h.seen & (1L << i)) != 0) continue;
                    h.seen |= 1L << i;
                    h.points.Add(new ContactPoint { point = p - ns * dist, normal = ns });
                }
            }
            return deepest;
        }

        // Whether p, projected onto the triangle's plane, falls inside it.
        static bool Inside(ref Tri t, Vector3 p)
        {
            Vector3 w = p - t.a;
            float d00 = Vector3.Dot(t.e1, t.e1), d01 = Vector3.Dot(t.e1, t.e2), d11 = Vector3.Dot(t.e2, t.e2);
            float d20 = Vector3.Dot(w, t.e1), d21 = Vector3.Dot(w, t.e2), den = d00 * d11 - d01 * d01;
            if (den <= 0f) return false;
            float b1 = (d11 * d20 - d01 * d21) / den, b2 = (d00 * d21 - d01 * d20) / den, e = -1e-4f;
            return b1 >= e && b2 >= e && b1 + b2 <= 1f - e;
        }

        // Removes the velocity into the surface, keeping the combined bounciness of it (not for slow
        // touches, so resting contacts stay), and applies friction.
        static void Respond(ref Vector3 v, Vector3 n, Collider self, Collider other)
        {
            float vn = Vector3.Dot(v, n);
            if (vn >= 0f) return;
            PhysicsMaterial a = self.sharedMaterial, b = other.sharedMaterial;
            float bounce = -vn < BounceThreshold ? 0f
                : Combine(a ? a.bounciness : 0f, b ? b.bounciness : 0f, a ? a.bounceCombine : 0, b ? b.bounceCombine : 0);
            float mu = Combine(a ? a.dynamicFriction : 0.6f, b ? b.dynamicFriction : 0.6f, a ? a.frictionCombine : 0, b ? b.frictionCombine : 0);
            Vector3 vt = v - n * vn;
            float slip = vt.magnitude, drop = MathF.Min(slip, mu * -vn * (1f + bounce));
            v = n * (-vn * bounce) + (slip > 1e-6f ? vt * (1f - drop / slip) : Vector3.zero);
        }
    }
}
