// Stand-in for Unity's physics: colliders, Rigidbody (plain integration of its velocity), HingeJoint, LayerMask, Physics queries that box-test the scene's BoxColliders, and contacts that whoever moves a body reports (Physics.Contact).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
    }

    /// <summary>Layer names and masks. The table is fixed: Unity's built-in layers plus the game's.</summary>
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[8] = "Player"; Names[9] = "PhysGrabObject"; Names[10] = "PhysGrabObjectHinge"; Names[11] = "PhysGrabObjectCart";
            Names[12] = "StaticGrabObject"; Names[13] = "NavmeshOnly"; Names[14] = "PlayerOnlyCollision"; Names[15] = "Enemy";
            Names[16] = "PlayerVisuals"; Names[17] = "Triggers";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    /// <summary>Unity colliders are components with their own enabled flag.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Unless a subclass overrides bounds and Cast (BoxCollider does), a collider here has
        /// zero-size bounds at its transform position and is never hit by the Physics queries; in
        /// Unity every collider's bounds enclose its shape and any enabled collider can be hit.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Ray test in world space; distance is along the (normalized) direction.</summary>
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit) { hit = default; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>World-space axis-aligned box around the (possibly rotated) collider.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 e = size * 0.5f, min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                    min = Vector3.Min(min, c);
                    max = Vector3.Max(max, c);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        internal override bool Cast(Vector3 origin, Vector3 dir, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Into the box's local space; the ray parameter stays in world units there.
            Vector3 o = transform.InverseTransformPoint(origin);
            Vector3 d = transform.InverseTransformPoint(origin + dir) - o;
            Vector3 s = transform.lossyScale;
            // A sphere cast is tested as a ray against the box grown by the radius.
            Vector3 half = size * 0.5f + new Vector3(radius / Math.Max(Math.Abs(s.x), 1e-6f), radius / Math.Max(Math.Abs(s.y), 1e-6f), radius / Math.Max(Math.Abs(s.z), 1e-6f));
            Vector3 min = center - half, max = center + half;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) return false;
            }
            // A query that starts inside the collider does not hit it (as in Unity).
            if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = d[axis] > 0 ? -1f : 1f;
            hit = new RaycastHit
            {
                collider = this,
                distance = tMin,
                point = origin + dir * tMin - transform.TransformDirection(localNormal).normalized * radius,
                normal = transform.TransformDirection(localNormal).normalized,
            };
            return true;
        }
    }

    /// <summary>
    /// A contact as Unity reports it to OnCollisionEnter: the other collider, the relative velocity of
    /// the two bodies and the contact point. No contacts are simulated; Physics.Contact reports one.
    /// </summary>
    public class Collision
    {
        public Collision(Collider collider, Vector3 relativeVelocity, Vector3 point)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            this.point = point;
        }

        public Collider collider { get; }
        public GameObject gameObject => collider.gameObject;
        public Vector3 relativeVelocity { get; }
        public Vector3 point { get; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static bool queriesHitTriggers { get; set; } = true;
        private static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        private static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (GameObject g in Engine.AllGameObjects.ToList())
            {
                if (!g || !g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (var c in g.components.OfType<Collider>())
                    if (c && c.enabled && (triggers || !c.isTrigger) && c.Cast(origin, dir, radius, maxDistance, out var h)) hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        /// <summary>
        /// This and SphereCastNonAlloc return hits sorted nearest first, and the farthest are
        /// dropped when the array is too short; Unity leaves the order of these results undefined.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>Two colliders touch at the point: OnCollisionEnter on the scripts of both objects, as Unity's physics reports a contact.</summary>
        public static void Contact(Collider a, Collider b, Vector3 point)
        {
            Vector3 relative = Velocity(a) - Velocity(b);
            Report(a.gameObject, new Collision(b, relative, point));
            Report(b.gameObject, new Collision(a, -relative, point));
        }

        private static Vector3 Velocity(Collider c)
        {
            Rigidbody rb = c.GetComponentInParent<Rigidbody>();
            return rb != null ? rb.linearVelocity : Vector3.zero;
        }

        private static void Report(GameObject g, Collision collision)
        {
            foreach (MonoBehaviour mb in g.components.OfType<MonoBehaviour>().ToList())
                if (mb.isActiveAndEnabled)
                    Engine.Message(mb, "OnCollisionEnter", collision);
        }

        /// <summary>Records that two colliders do not collide (there is no contact simulation to apply it to).</summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (a == null || b == null) return;
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

    }

    /// <summary>
    /// Velocity holder. Forces change the velocity; every frame a non-kinematic body moves its
    /// transform by its velocity (or turns on its HingeJoint), slowed by a fixed damping that
    /// stands in for contact with the floor (no gravity or contacts are simulated).
    /// </summary>
    public class Rigidbody : Component
    {
        /// <summary>Deceleration rate (1/s) standing in for ground contact and friction, which are not simulated.</summary>
        internal const float ContactDamping = 3f;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        private Vector3 Delta(Vector3 f, ForceMode mode)
        {
            float m = Math.Max(mass, 1e-4f);
            switch (mode)
            {
                case ForceMode.Impulse: return f / m;
                case ForceMode.VelocityChange: return f;
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                default: return f / m * Time.fixedDeltaTime;
            }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic) linearVelocity += Delta(force, mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            linearVelocity += Delta(force, mode);
            // The torque part goes through Delta, so it is divided by mass alone; Unity scales
            // torque by the body's inertia tensor instead.
            angularVelocity += Delta(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>
        /// As in AddForceAtPosition, the torque is divided by mass rather than by an inertia tensor
        /// as in Unity, and VelocityChange and Acceleration add it unscaled.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Delta(torque, mode); }

        /// <summary>Moves every awake body by its velocity for one frame (called by Engine.Step).</summary>
        internal static void StepAll(float dt)
        {
            foreach (GameObject g in Engine.AllGameObjects.ToList())
            {
                if (!g || !g.activeInHierarchy) continue;
                foreach (var rb in g.components.OfType<Rigidbody>())
                {
                    if (!rb || rb.isKinematic) continue;
                    HingeJoint hinge = rb.GetComponent<HingeJoint>();
                    if (hinge) hinge.Turn(rb, dt);
                    else if (rb.linearVelocity.sqrMagnitude > 1e-8f) rb.transform.position += rb.linearVelocity * dt;
                    // At dt = 0.02 s each frame keeps 1 - 3 × 0.02 = 0.94 of both velocities, and
                    // a frame of 1/3 s or longer stops the body at once; Unity slows a body only
                    // by its own drag settings.
                    float keep = Math.Max(0f, 1f - ContactDamping * dt);
                    rb.linearVelocity *= keep;
                    rb.angularVelocity *= keep;
                }
            }
        }
    }

    public class Joint : Component
    {
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
    }

    public struct JointLimits
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    /// <summary>
    /// Holds its body on the axis through the anchor: the body only turns about that axis, by
    /// its angular velocity along it, and angle (degrees) follows, kept inside the limits.
    /// </summary>
    public class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        /// <summary>
        /// The angle is writable here and is changed only by Turn; in Unity HingeJoint.angle is
        /// read-only and measured by the physics engine.
        /// </summary>
        public float angle { get; set; }

        internal void Turn(Rigidbody rb, float dt)
        {
            Transform t = rb.transform;
            Vector3 worldAxis = t.TransformDirection(axis).normalized;
            float step = Vector3.Dot(rb.angularVelocity, worldAxis) * Mathf.Rad2Deg * dt;
            float next = angle + step;
            if (useLimits && (next < limits.min || next > limits.max))
            {
                next = Mathf.Clamp(next, limits.min, limits.max);
                step = next - angle;
                rb.angularVelocity = Vector3.zero;
            }
            else rb.angularVelocity = worldAxis * Vector3.Dot(rb.angularVelocity, worldAxis);
            rb.linearVelocity = Vector3.zero;
            if (Math.Abs(step) < 1e-6f) return;
            Vector3 pivot = t.TransformPoint(anchor);
            Quaternion q = Quaternion.AngleAxis(step, worldAxis);
            t.position = pivot + q * (t.position - pivot);
            t.rotation = q * t.rotation;
            angle = next;
        }
    }
}
