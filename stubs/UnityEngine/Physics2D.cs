// Stand-in for UnityEngine's 2D physics (colliders, Rigidbody2D, Physics2D queries), so the plug-ins run without the engine.
// Every collider is a convex outline (1 to 4 world points) widened by a radius; queries are plain geometry on the live colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }

    public struct RaycastHit2D
    {
        internal Vector2 m_Point, m_Normal; internal float m_Distance; internal Collider2D m_Collider;
        public Vector2 point => m_Point;
        public Vector2 normal => m_Normal;
        public float distance => m_Distance;
        public Collider2D collider => m_Collider;
        public Rigidbody2D rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public static implicit operator bool(RaycastHit2D h) => h.m_Collider != null;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
        public Rigidbody2D attachedRigidbody { get { for (var t = transform; t != null; t = t.par) { var rb = t.go.GetComponent<Rigidbody2D>(); if (rb != null) return rb; } return null; } }
        internal bool Live => isActiveAndEnabled;
        // The world outline (points) and the radius around it.
        internal abstract Vector2[] Outline(out float radius);
        public Bounds bounds
        {
            get
            {
                var p = Outline(out float r); Vector2 mn = p[0], mx = p[0];
                foreach (var q in p) { mn = Vector2.Min(mn, q); mx = Vector2.Max(mx, q); }
                var b = new Bounds(); b.SetMinMax(new Vector3(mn.x - r, mn.y - r, transform.position.z), new Vector3(mx.x + r, mx.y + r, transform.position.z)); return b;
            }
        }
        internal Vector2 W(Vector2 local) => transform.TransformPoint(local);
        internal float Scale() { var s = transform.lossyScale; return Math.Max(Math.Abs(s.x), Math.Abs(s.y)); }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;
        internal override Vector2[] Outline(out float radius)
        {
            radius = 0f; Vector2 h = size * 0.5f;
            return new[] { W(offset + new Vector2(-h.x, -h.y)), W(offset + new Vector2(h.x, -h.y)), W(offset + new Vector2(h.x, h.y)), W(offset + new Vector2(-h.x, h.y)) };
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
        internal override Vector2[] Outline(out float r) { r = radius * Scale(); return new[] { W(offset) }; }
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float angularVelocity;
        public float mass = 1f, gravityScale = 1f, drag, angularDrag = 0.05f;
        float? inertiaSet;
        // Unity derives the rotational inertia from the mass and the collider shapes unless it is set.
        public float inertia
        {
            get
            {
                if (inertiaSet.HasValue) return inertiaSet.Value;
                var c = Colliders().FirstOrDefault(); if (c == null) return mass * 0.1f;
                var b = c.bounds.size; return c is CircleCollider2D ? mass * b.x * b.x / 8f : mass * (b.x * b.x + b.y * b.y) / 12f;
            }
            set => inertiaSet = value;
        }
        public bool simulated = true, freezeRotation;
        public RigidbodyType2D bodyType = RigidbodyType2D.Dynamic;
        [NonSerialized] internal Vector2 force; [NonSerialized] internal float torque;
        /// <summary>
        /// Setting position or rotation here moves the Transform at once. In Unity the body's pose
        /// changes, and the Transform follows only after the next physics step.
        /// </summary>
        public Vector2 position { get => transform.position; set => transform.position = new Vector3(value.x, value.y, transform.position.z); }
        public float rotation { get => transform.eulerAngles.z; set => transform.rotation = Quaternion.Euler(0, 0, value); }
        
        public void AddForce(Vector2 f) => AddForce(f, ForceMode2D.Force);
        public void AddForce(Vector2 f, ForceMode2D mode)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) velocity += f / Math.Max(mass, 0.0001f); else force += f;
        }
        public void AddForceAtPosition(Vector2 f, Vector2 at, ForceMode2D mode = ForceMode2D.Force)
        {
            AddForce(f, mode);
            Vector2 r = at - position; AddTorque(r.x * f.y - r.y * f.x, mode);
        }
        public void AddTorque(float t, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) angularVelocity += t / Math.Max(inertia, 0.0001f) * Mathf.Rad2Deg; else torque += t;
        }
        internal IEnumerable<Collider2D> Colliders() => Engine.colliders.Where(c => c.Live && c.attachedRigidbody == this);

        // One physics step: gravity, forces, drag, then a move that stops at non-trigger colliders that are not dynamic bodies.
        internal void Tick(float dt, List<Collider2D> solids)
        {
            var t = transform;
            if (bodyType == RigidbodyType2D.Static) { force = Vector2.zero; torque = 0f; return; }
            if (bodyType == RigidbodyType2D.Dynamic)
            {
                velocity += (Physics2D.gravity * gravityScale + force / Math.Max(mass, 0.0001f)) * dt;
                angularVelocity += torque / Math.Max(inertia, 0.0001f) * Mathf.Rad2Deg * dt;
                velocity *= 1f / (1f + drag * dt); angularVelocity *= 1f / (1f + angularDrag * dt);
            }
            force = Vector2.zero; torque = 0f;
            if (freezeRotation) angularVelocity = 0f;
            Vector2 delta = velocity * dt;
            var mine = bodyType == RigidbodyType2D.Dynamic ? Colliders().Where(c => !c.isTrigger).ToList() : new List<Collider2D>();
            if (mine.Count == 0) t.position += (Vector3)delta;
            else
            {
                var others = solids.Where(s => s.attachedRigidbody != this && true).ToList();
                // Pushed out of whatever it already sinks into (a spinning corner, a body placed inside); what still overlaps is left out of this step.
                bool ground = false;
                for (int pass = 0; pass < 4; pass++)
                {
                    bool pushed = false;
                    foreach (var o in others) foreach (var m in mine)
                            if (Geo.Penetration(m, o, out Vector2 n, out float depth) && depth > 1e-4f)
                            {
                                t.position += (Vector3)(n * (depth + 1e-3f)); pushed = true;
                                float vn = Vector2.Dot(velocity, n); if (vn < 0f) velocity -= n * vn;
                                Rub(n, dt); ground |= n.y > 0.3f;
                            }
                    if (!pushed) break;
                }
                var inside = new HashSet<Collider2D>(others.Where(s => mine.Any(m => Geo.Overlap(m, s))));
                others.RemoveAll(inside.Contains);
                delta = velocity * dt;
                int steps = Math.Min(20, Math.Max(1, (int)Math.Ceiling(delta.magnitude / 0.2f)));
                bool hitX = false, hitY = false;
                for (int i = 0; i < steps; i++)
                {
                    if (!hitX && delta.x != 0f) hitX = Slide(new Vector2(delta.x / steps, 0f), mine, others);
                    if (!hitY && delta.y != 0f) hitY = Slide(new Vector2(0f, delta.y / steps), mine, others);
                }
                if (hitX) velocity.x = 0f;
                if (hitY) { if (velocity.y < 0f) { Rub(Vector2.up, dt); ground = true; } velocity.y = 0f; }
                // Resting on a corner: gravity tips the body over that corner until it lies flat.
                if (ground && !freezeRotation)
                {
                    var pts = mine.SelectMany(m => m.Outline(out float _)).ToList(); float low = pts.Min(p => p.y);
                    float sx = pts.Where(p => p.y < low + 0.02f).Average(p => p.x), cx = pts.Average(p => p.x);
                    angularVelocity -= (cx - sx) * Math.Abs(Physics2D.gravity.y * gravityScale) * mass / Math.Max(inertia, 0.0001f) * Mathf.Rad2Deg * dt;
                }
            }
            if (angularVelocity != 0f) t.rotation = Quaternion.Euler(0, 0, t.eulerAngles.z + angularVelocity * dt);
        }
        // Contact friction on a surface with normal n: slows the sliding and the spin.
        void Rub(Vector2 n, float dt)
        {
            if (n.y <= 0.3f) return;
            float f = 0.4f * Math.Abs(Physics2D.gravity.y * gravityScale) * dt;
            velocity.x = Mathf.MoveTowards(velocity.x, 0f, f);
            angularVelocity *= Math.Max(0f, 1f - 10f * dt);
        }
        // Moves by d, or as far as possible before touching one of the others; true if it was stopped.
        bool Slide(Vector2 d, List<Collider2D> mine, List<Collider2D> others)
        {
            var t = transform; Vector3 start = t.position;
            bool Blocked() => others.Any(o => mine.Any(m => Geo.Overlap(m, o)));
            t.position = start + (Vector3)d;
            if (!Blocked()) return false;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 6; i++) { float mid = (lo + hi) * 0.5f; t.position = start + (Vector3)(d * mid); if (Blocked()) hi = mid; else lo = mid; }
            t.position = start + (Vector3)(d * lo);
            return true;
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// This stub starts gravity at (0, -20), and Reset puts it back there. Unity's default is
        /// (0, -9.81), so bodies here fall about twice as fast.
        /// </summary>
        public static Vector2 gravity = new Vector2(0f, -20f);
        internal static void Reset() { gravity = new Vector2(0f, -20f); }


        public static bool Simulate(float step)
        {
            if (step <= 0f) return false;
            // Only colliders without a simulated dynamic body count as solids, so dynamic bodies
            // pass through each other here. Unity makes them collide and push one another.
            var solids = Engine.colliders.Where(c => c.Live && !c.isTrigger && (c.attachedRigidbody == null || c.attachedRigidbody.bodyType != RigidbodyType2D.Dynamic || !c.attachedRigidbody.simulated)).ToList();
            foreach (var rb in Engine.bodies.ToArray())
                if (!rb.destroyed && rb.simulated && rb.gameObject.activeInHierarchy) rb.Tick(step, solids);
            return true;
        }

        static IEnumerable<Collider2D> Candidates(int mask) => Engine.colliders.ToArray().Where(c => c.Live && ((1 << c.gameObject.layer) & mask) != 0);

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => Raycast(origin, direction, float.PositiveInfinity, DefaultRaycastLayers);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance) => Raycast(origin, direction, distance, DefaultRaycastLayers);
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) => RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        /// <summary>
        /// minDepth and maxDepth are ignored in this stub, so every collider counts whatever its z.
        /// Unity keeps only colliders whose z lies in that range.
        /// </summary>
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask, float minDepth, float maxDepth = float.PositiveInfinity) => Raycast(origin, direction, distance, layerMask);
        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) => Cast(origin, direction, distance, layerMask);

        // A ray against every candidate, sorted by distance; a ray that starts inside a collider hits it at distance 0.
        static RaycastHit2D[] Cast(Vector2 origin, Vector2 direction, float distance, int mask)
        {
            var hits = new List<RaycastHit2D>();
            Vector2 dir = direction.normalized;
            if (dir == Vector2.zero && distance > 0f) return hits.ToArray();
            foreach (var c in Candidates(mask))
            {
                var pts = c.Outline(out float r);
                if (!Geo.Ray(origin, dir, pts, r, out float t, out Vector2 n)) continue;
                if (t > distance) continue;
                hits.Add(new RaycastHit2D { m_Collider = c, m_Distance = t, m_Normal = n, m_Point = origin + dir * t });
            }
            return hits.OrderBy(h => h.m_Distance).ToArray();
        }

        static Collider2D[] Overlap(Vector2[] pts, float r, int mask) => Candidates(mask).Where(c => { var q = c.Outline(out float cr); return Geo.PolyDistance(pts, q) <= r + cr; }).ToArray();
        static Vector2[] Capsule(Vector2 point, Vector2 size, CapsuleDirection2D d, float angle, out float r)
        {
            bool v = d == CapsuleDirection2D.Vertical; r = (v ? size.x : size.y) * 0.5f;
            float half = Math.Max(0f, (v ? size.y : size.x) * 0.5f - r);
            Vector2 a = (Vector2)(Quaternion.Euler(0, 0, angle) * (v ? new Vector3(0, half, 0) : new Vector3(half, 0, 0)));
            return new[] { point - a, point + a };
        }
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => OverlapCircleAll(point, radius, layerMask).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) => Overlap(new[] { point }, radius, layerMask);
        public static Collider2D[] OverlapCapsuleAll(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, int layerMask = DefaultRaycastLayers) { var p = Capsule(point, size, direction, angle, out float r); return Overlap(p, r, layerMask); }
    }

    // Plain geometry on convex outlines widened by a radius.
    static class Geo
    {
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
        internal static Vector2 OnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / l);
        }
        internal static bool Inside(Vector2 p, Vector2[] poly)
        {
            if (poly.Length < 3) return false;
            int sign = 0;
            for (int i = 0; i < poly.Length; i++)
            {
                float c = Cross(poly[(i + 1) % poly.Length] - poly[i], p - poly[i]);
                if (Math.Abs(c) < 1e-9f) continue;
                int s = c > 0 ? 1 : -1; if (sign == 0) sign = s; else if (s != sign) return false;
            }
            return true;
        }
        internal static Vector2 OnOutline(Vector2 p, Vector2[] poly)
        {
            if (poly.Length == 1) return poly[0];
            if (Inside(p, poly)) return p;
            Vector2 best = poly[0]; float bd = float.MaxValue;
            for (int i = 0; i < poly.Length; i++)
            {
                if (poly.Length == 2 && i == 1) break;
                var q = OnSegment(p, poly[i], poly[(i + 1) % poly.Length]); float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
        static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            float d1 = Cross(b - a, c - a), d2 = Cross(b - a, d - a), d3 = Cross(d - c, a - c), d4 = Cross(d - c, b - c);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        static IEnumerable<(Vector2, Vector2)> Edges(Vector2[] p)
        {
            if (p.Length == 2) yield return (p[0], p[1]);
            else if (p.Length > 2) for (int i = 0; i < p.Length; i++) yield return (p[i], p[(i + 1) % p.Length]);
        }
        // Distance between two convex outlines (0 when they touch or overlap).
        internal static float PolyDistance(Vector2[] a, Vector2[] b)
        {
            if (Inside(a[0], b) || Inside(b[0], a)) return 0f;
            foreach (var (p, q) in Edges(a)) foreach (var (r, s) in Edges(b)) if (SegmentsCross(p, q, r, s)) return 0f;
            float best = float.MaxValue;
            foreach (var p in a) best = Math.Min(best, (OnOutline(p, b) - p).magnitude);
            foreach (var p in b) best = Math.Min(best, (OnOutline(p, a) - p).magnitude);
            return best;
        }
        // Separating-axis test on the two outlines widened by their radii: the direction (unit) and depth that push x out of y.
        internal static bool Penetration(Collider2D x, Collider2D y, out Vector2 dir, out float depth)
        {
            var a = x.Outline(out float ra); var b = y.Outline(out float rb);
            dir = Vector2.up; depth = float.MaxValue;
            var axes = new List<Vector2>();
            void Add(Vector2 v) { if (v.sqrMagnitude > 1e-12f) axes.Add(v.normalized); }
            foreach (var poly in new[] { a, b })
                foreach (var (p, q) in Edges(poly)) { Vector2 e = q - p; Add(new Vector2(-e.y, e.x)); if (poly.Length == 2) Add(e); }
            foreach (var p in a) Add(p - OnOutline(p, b));
            foreach (var p in b) Add(OnOutline(p, a) - p);
            Vector2 ca = Centre(a), cb = Centre(b); Add(ca - cb);
            if (axes.Count == 0) axes.Add(Vector2.up);
            foreach (var n in axes)
            {
                float amin = float.MaxValue, amax = float.MinValue, bmin = float.MaxValue, bmax = float.MinValue;
                foreach (var p in a) { float d = Vector2.Dot(p, n); amin = Math.Min(amin, d); amax = Math.Max(amax, d); }
                foreach (var p in b) { float d = Vector2.Dot(p, n); bmin = Math.Min(bmin, d); bmax = Math.Max(bmax, d); }
                amin -= ra; amax += ra; bmin -= rb; bmax += rb;
                float o = Math.Min(amax - bmin, bmax - amin);
                if (o <= 0f) { depth = 0f; return false; }
                if (o < depth) { depth = o; dir = amax - bmin < bmax - amin ? -n : n; }
            }
            return true;
        }
        static Vector2 Centre(Vector2[] p) { Vector2 c = Vector2.zero; foreach (var q in p) c += q; return c / p.Length; }
        internal static bool Overlap(Collider2D x, Collider2D y)
        {
            var a = x.Outline(out float ra); var b = y.Outline(out float rb);
            return PolyDistance(a, b) <= ra + rb;
        }
        // First hit of a ray (unit direction) on an outline widened by r: distance and surface normal.
        internal static bool Ray(Vector2 o, Vector2 dir, Vector2[] poly, float r, out float t, out Vector2 n)
        {
            t = 0f; n = -dir;
            if ((OnOutline(o, poly) - o).magnitude <= r) return true;
            float bt = float.MaxValue; Vector2 bn = -dir; bool hit = false;
            void Seg(Vector2 a, Vector2 b, Vector2 normal)
            {
                Vector2 e = b - a; float den = Cross(dir, e);
                if (Math.Abs(den) < 1e-12f) return;
                float tt = Cross(a - o, e) / den, s = Cross(a - o, dir) / den;
                if (tt >= 0f && s >= 0f && s <= 1f && tt < bt) { bt = tt; bn = normal; hit = true; }
            }
            void Circle(Vector2 c)
            {
                Vector2 m = o - c; float bq = Vector2.Dot(m, dir), cq = m.sqrMagnitude - r * r;
                if (cq > 0f && bq > 0f) return;
                float disc = bq * bq - cq; if (disc < 0f) return;
                float tt = Math.Max(0f, -bq - (float)Math.Sqrt(disc));
                if (tt < bt) { bt = tt; bn = (o + dir * tt - c).normalized; hit = true; }
            }
            foreach (var (a, b) in Edges(poly))
            {
                Vector2 e = (b - a).normalized, nn = new Vector2(e.y, -e.x);
                if (Vector2.Dot(nn, dir) > 0f) nn = -nn;
                Seg(a + nn * r, b + nn * r, nn);
            }
            if (r > 0f) foreach (var c in poly) Circle(c);
            t = bt; n = bn;
            return hit;
        }
    }
}
