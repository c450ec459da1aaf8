// Stand-in for the engine's physics (UnityEngine): colliders keep their shape, and queries
// test against the colliders placed in the scene (boxes exactly, other shapes by their box).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    /// <summary>
    /// Values follow the declaration as written, so code that compares or casts ForceMode numbers
    /// sees this stub's numbering.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public class PhysicMaterial : Object { public float dynamicFriction { get; set; } public float staticFriction { get; set; } public float bounciness { get; set; } }

    public class Collider : Component
    {
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public LayerMask includeLayers { get; set; }
        public LayerMask excludeLayers { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get; set; }
        public bool providesContacts { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The shape in local space as a box: centre and half size.</summary>
        internal virtual void LocalBox(out Vector3 center, out Vector3 half) { center = Vector3.zero; half = Vector3.one * 0.5f; }

        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 h);
                Bounds b = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
                    b.Encapsulate(transform.TransformPoint(c + corner));
                }
                return b;
            }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            LocalBox(out Vector3 c, out Vector3 h);
            Vector3 l = transform.InverseTransformPoint(position) - c;
            l = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return transform.TransformPoint(l + c);
        }
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            LocalBox(out Vector3 c, out Vector3 h);
            Vector3 o = transform.InverseTransformPoint(ray.origin) - c;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - c - o;
            float tmin = 0f, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            // A ray that starts inside the collider does not hit it.
            if (axis < 0 || tmin > maxDistance) return false;
            Vector3 n = Vector3.zero;
            if (axis >= 0) n[axis] = -Math.Sign(d[axis]);
            hitInfo = new RaycastHit { point = ray.GetPoint(tmin), distance = tmin, normal = transform.TransformDirection(n).normalized, m_Collider = this };
            return true;
        }

        internal bool Active => IsAlive(this) && enabled && gameObject.activeInHierarchy && InScene;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void LocalBox(out Vector3 c, out Vector3 h) { c = center; h = size * 0.5f; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void LocalBox(out Vector3 c, out Vector3 h) { c = center; h = Vector3.one * radius; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override void LocalBox(out Vector3 c, out Vector3 h)
        {
            c = center;
            h = Vector3.one * radius;
            h[direction] = Math.Max(radius, height * 0.5f);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override void LocalBox(out Vector3 c, out Vector3 h)
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            c = b.center; h = b.extents;
        }
    }

    public class CharacterController : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        /// <summary>
        /// The value is a settable flag that stays true unless set, where Unity makes it read-only
        /// and updates it on each Move.
        /// </summary>
        public bool isGrounded { get; set; } = true;
        public Vector3 velocity { get; private set; }
        internal override void LocalBox(out Vector3 c, out Vector3 h) { c = center; h = new Vector3(radius, Math.Max(radius, height * 0.5f), radius); }
        /// <summary>
        /// The full motion is applied with no collision, and the result is always None; Unity's
        /// Move stops or slides against colliders and reports which sides were touched.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            transform.position += motion;
            return CollisionFlags.None;
        }
        /// <summary>
        /// The vertical part of speed is passed through and no gravity is added, and the result is
        /// always true; Unity's SimpleMove ignores the y speed, applies gravity and returns whether
        /// the controller is grounded.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return true; }
    }

    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Nothing moves a body by its velocity, and gravity is never applied here, unlike Unity's
        /// simulation, which moves non-kinematic bodies each physics step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public float linearDamping { get => drag; set => drag = value; }
        public float angularDamping { get => angularDrag; set => angularDrag = value; }
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => velocity == Vector3.zero;
        public void Sleep() { velocity = Vector3.zero; }
        public void WakeUp() { }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            velocity += mode == ForceMode.Impulse ? force / Math.Max(mass, 1e-4f) : mode == ForceMode.VelocityChange ? force : force * Time.fixedDeltaTime / (mode == ForceMode.Force ? Math.Max(mass, 1e-4f) : 1f);
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        /// <summary>
        /// The position is ignored, so no torque results; Unity also spins the body when the force
        /// acts off its centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        /// <summary>
        /// upwardsModifier is ignored here, where Unity uses it to add lift to the push.
        /// </summary>
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = transform.position - explosionPosition;
            if (d.magnitude > explosionRadius) return;
            AddForce(d.normalized * explosionForce * (1f - d.magnitude / Math.Max(explosionRadius, 1e-4f)), mode);
        }
        /// <summary>
        /// Torque has no effect in this stub, while Unity changes angularVelocity.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Vector2 textureCoord => Vector2.zero;
        public int triangleIndex => -1;
        public Collider collider => m_Collider;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Vector3 relativeVelocity { get; internal set; }
        public Vector3 impulse { get; internal set; }
        /// <summary>
        /// No contact points are ever given, where Unity reports the points at which the colliders
        /// touched.
        /// </summary>
        public int contactCount => 0;
        public ContactPoint GetContact(int index) => default;
        public ContactPoint[] contacts => Array.Empty<ContactPoint>();
    }

    public struct ContactPoint { public Vector3 point { get; set; } public Vector3 normal { get; set; } }

    public static class Physics
    {
        private static HashSet<(Collider Trigger, Collider Other)> s_Touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Sends OnTriggerEnter/Stay/Exit to both sides of every trigger collider that overlaps
        /// another collider of a different object tree, once a frame.
        /// </summary>
        internal static void DispatchTriggers()
        {
            Collider[] all = Object.FindObjectsOfType<Collider>().Where(c => c.Active).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (Collider trigger in all)
            {
                if (!trigger.isTrigger) continue;
                Bounds tb = trigger.bounds;
                Transform root = trigger.transform.root;
                foreach (Collider other in all)
                {
                    if (other == trigger || other.transform.root == root || !tb.Intersects(other.bounds)) continue;
                    if (other.isTrigger && now.Contains((other, trigger))) continue;
                    now.Add((trigger, other));
                    string message = s_Touching.Contains((trigger, other)) ? "OnTriggerStay" : "OnTriggerEnter";
                    Send(trigger, message, other);
                    Send(other, message, trigger);
                }
            }
            foreach (var (trigger, other) in s_Touching)
            {
                if (now.Contains((trigger, other))) continue;
                if (Object.IsAlive(trigger)) Send(trigger, "OnTriggerExit", other);
                if (Object.IsAlive(other)) Send(other, "OnTriggerExit", trigger);
            }
            s_Touching = now;
        }

        private static void Send(Collider to, string message, Collider arg)
        {
            if (!Object.IsAlive(to) || !Object.IsAlive(arg)) return;
            foreach (MonoBehaviour b in to.gameObject.GetComponents<MonoBehaviour>())
            {
                try { EngineLoop.SendMessageTo(b, message, arg); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Collision and layer ignores are not stored, so GetIgnoreLayerCollision is always false,
        /// even after IgnoreLayerCollision.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }
        public static bool GetIgnoreLayerCollision(int a, int b) => false;
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindObjectsOfType<Collider>().Where(c => c.Active && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q)) if (c.Raycast(ray, out RaycastHit h, maxDistance)) hits.Add(h);
            // Hits come sorted nearest first here; Unity's RaycastAll gives its hits in no set
            // order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(ray, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(new Ray(origin, direction), maxDistance, layerMask, q), results);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        /// <summary>
        /// These casts drop the radius, half size and orientation and cast a thin ray (capsules
        /// from the middle of p1 and p2), whereas Unity sweeps the whole shape.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out hitInfo, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out _, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(origin, direction, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, q), results);
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll((p1 + p2) * 0.5f, direction, maxDistance, layerMask, q), results);
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(p1, p2, radius, direction, out _, maxDistance, layerMask, q);
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast((p1 + p2) * 0.5f, direction, out hitInfo, maxDistance, layerMask, q);
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(center, direction, maxDistance, layerMask, q), results);
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(center, direction, out hitInfo, maxDistance, layerMask, q);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.w == 0f && orientation.x == 0f && orientation.y == 0f && orientation.z == 0f) orientation = Quaternion.identity;
            Quaternion inv = Quaternion.Inverse(orientation);
            return Candidates(layerMask, q).Where(c =>
            {
                Vector3 p = inv * (c.ClosestPoint(center) - center);
                return Math.Abs(p.x) <= halfExtents.x + 1e-4f && Math.Abs(p.y) <= halfExtents.y + 1e-4f && Math.Abs(p.z) <= halfExtents.z + 1e-4f;
            }).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, layerMask, q), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
        /// <summary>
        /// Only the segment point nearest the collider's bounds centre is tested, so a collider
        /// touched elsewhere along the capsule can be missed, where Unity tests the whole capsule.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => { Vector3 p = ClosestOnSegment(p0, p1, c.bounds.center); return (c.ClosestPoint(p) - p).sqrMagnitude <= radius * radius; }).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapCapsule(p0, p1, radius, layerMask, q), results);
        public static bool CheckCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(p0, p1, radius, layerMask, q).Length > 0;
        /// <summary>
        /// This always returns false with a zero result, where Unity computes how far two
        /// overlapping colliders must be moved apart.
        /// </summary>
        public static bool ComputePenetration(Collider a, Vector3 pa, Quaternion ra, Collider b, Vector3 pb, Quaternion rb, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            return false;
        }

        private static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude < 1e-9f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * t;
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
