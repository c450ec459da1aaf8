// Stand-in for the engine's navigation (UnityEngine.AI): the whole world is walkable up to the level's walls; an agent
// walks in a straight line toward its destination at its speed, once a frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshObstacleShape { Capsule, Box }
    public enum OffMeshLinkType { LinkTypeManual, LinkTypeDropDown, LinkTypeJumpAcross }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public struct OffMeshLinkData
    {
        public bool valid => false;
        public bool activated => false;
        public Vector3 startPos => Vector3.zero;
        public Vector3 endPos => Vector3.zero;
        public OffMeshLinkType linkType => OffMeshLinkType.LinkTypeManual;
    }

    /// <summary>An agent type's build settings; the stand-in has the default humanoid agent only.</summary>
    public struct NavMeshBuildSettings { public int agentTypeID; public float agentRadius, agentHeight, agentSlope, agentClimb; }

    public struct NavMeshQueryFilter { public int areaMask { get; set; } public int agentTypeID { get; set; } }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = Array.Empty<Vector3>();
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) { int n = Math.Min(results.Length, m_Corners.Length); Array.Copy(m_Corners, results, n); return n; }
        public void ClearCorners() { m_Corners = Array.Empty<Vector3>(); status = NavMeshPathStatus.PathInvalid; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f };
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // This stub always succeeds at the given point. Unity returns false when no nav mesh
            // lies within maxDistance, and otherwise snaps to the nearest point on the mesh.
            hit = new NavMeshHit { position = sourcePosition, hit = true, distance = 0f, normal = Vector3.up, mask = 1 };
            return true;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter) => SamplePosition(sourcePosition, out hit, maxDistance, filter.areaMask);
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // The path is always one straight leg marked complete. Unity routes around obstacles
            // and can return partial or invalid paths.
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path) => CalculatePath(sourcePosition, targetPosition, filter.areaMask, path);
        /// <summary>The walk between the points stops at the first wall: a solid collider of the level (layers Room, Colliders).</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            Vector3 along = targetPosition - sourcePosition;
            if (along.sqrMagnitude > 0f && Physics.Raycast(sourcePosition, along.normalized, out RaycastHit wall, along.magnitude, LayerMask.GetMask("Room", "Colliders"), QueryTriggerInteraction.Ignore))
            {
                hit = new NavMeshHit { position = wall.point, distance = wall.distance, normal = wall.normal, hit = true, mask = 1 };
                return true;
            }
            hit = new NavMeshHit { position = targetPosition, distance = along.magnitude, hit = false };
            return false;
        }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            // The point itself comes back with an infinite distance, where Unity gives the nearest
            // edge of the nav mesh.
            hit = new NavMeshHit { position = sourcePosition, hit = true, distance = float.PositiveInfinity };
            return true;
        }
        /// <summary>
        /// Only "Walkable" is known here. Unity also names its built-in areas "Not Walkable" (1)
        /// and "Jump" (2), and any custom areas.
        /// </summary>
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : -1;
        public static float avoidancePredictionTime { get; set; } = 2f;
    }

    public class NavMeshAgent : Behaviour
    {
        private static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        private bool m_HasPath;
        private Vector3 m_Destination;
        // The agent's own point on the nav mesh (its floor), once bound, and where it last put the body.
        private bool m_Bound;
        private Vector3 m_Floor, m_Body;

        static NavMeshAgent() { EngineLoop.AfterUpdate += MoveAll; }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = -1;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => m_HasPath && !isStopped ? (OnFloor(m_Destination) - Floor).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { if (updatePosition) transform.position = value; } }
        public Vector3 pathEndPosition => m_HasPath ? m_Destination : transform.position;
        public Vector3 steeringTarget => m_HasPath ? m_Destination : transform.position;
        /// <summary>
        /// This is true for any enabled, active agent. Unity is true only once the agent is placed
        /// on a nav mesh.
        /// </summary>
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool isOnOffMeshLink => false;
        /// <summary>
        /// A path is never pending here, because destinations are taken at once. Unity may compute
        /// the path over later frames.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => m_HasPath;
        public bool isPathStale => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public OffMeshLinkData currentOffMeshLinkData => default;
        public OffMeshLinkData nextOffMeshLinkData => default;
        public float remainingDistance => m_HasPath ? Vector3.Distance(Floor, OnFloor(m_Destination)) : 0f;
        public NavMeshPath path
        {
            get { NavMeshPath p = new NavMeshPath(); if (m_HasPath) NavMesh.CalculatePath(transform.position, m_Destination, areaMask, p); return p; }
            set { if (value != null && value.m_Corners.Length > 0) SetDestination(value.m_Corners[value.m_Corners.Length - 1]); }
        }
        public Vector3 destination { get => m_HasPath ? m_Destination : transform.position; set => SetDestination(value); }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            m_Destination = target;
            m_HasPath = true;
            return true;
        }
        public bool SetPath(NavMeshPath p) { path = p; return true; }
        public void ResetPath() { m_HasPath = false; velocity = Vector3.zero; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public bool Warp(Vector3 newPosition) { m_Floor = newPosition; m_Bound = true; transform.position = m_Body = newPosition + Vector3.up * baseOffset; m_HasPath = false; velocity = Vector3.zero; return true; }
        /// <summary>
        /// The body moves freely, where Unity keeps the move on the nav mesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;
        public void Stop() => isStopped = true;
        public void Resume() => isStopped = false;
        public void CompleteOffMeshLink() { }
        /// <summary>
        /// This always fails, where Unity samples along the agent's current path.
        /// </summary>
        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit) { hit = new NavMeshHit { position = transform.position, hit = false }; return false; }
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) => NavMesh.Raycast(transform.position, targetPosition, out hit, areaMask);
        public bool FindClosestEdge(out NavMeshHit hit) => NavMesh.FindClosestEdge(transform.position, out hit, areaMask);

        private void OnEnable() { if (!s_Agents.Contains(this)) s_Agents.Add(this); }
        private void OnDisable() { s_Agents.Remove(this); m_Bound = false; }

        /// <summary>The floor: an unbound agent stands where its body is (the stand-in's nav mesh lies everywhere).</summary>
        private Vector3 Floor => m_Bound ? m_Floor : transform.position;
        /// <summary>A point taken onto the agent's floor: the stand-in's levels are flat, so the agent walks at its floor's height.</summary>
        private Vector3 OnFloor(Vector3 point) => new Vector3(point.x, Floor.y, point.z);

        private static void MoveAll(float dt)
        {
            foreach (NavMeshAgent a in s_Agents.ToArray())
            {
                if (!IsAlive(a) || !a.isActiveAndEnabled) { s_Agents.Remove(a); continue; }
                a.Tick(dt);
            }
        }

        private void Tick(float dt)
        {
            // The agent binds to the nav mesh where its body stands; a body that other code moved (or that the
            // agent does not move) takes the floor baseOffset below it. The body rides baseOffset above the floor.
            if (!m_Bound) { m_Floor = transform.position; m_Bound = true; }
            else if (!updatePosition || transform.position != m_Body) m_Floor = transform.position - Vector3.up * baseOffset;
            Vector3 pos = m_Floor;
            // The agent walks at a constant speed. Acceleration, auto-braking and avoidance have
            // no effect, unlike in Unity.
            if (m_HasPath && !isStopped && Vector3.Distance(pos, OnFloor(m_Destination)) > Math.Max(stoppingDistance, 0.01f))
                m_Floor = Vector3.MoveTowards(pos, OnFloor(m_Destination), speed * dt);
            // A velocity set from outside is overwritten each frame here, while in Unity setting
            // it steers the agent.
            velocity = (m_Floor - pos) / Math.Max(dt, 1e-6f);
            if (updatePosition) transform.position = m_Body = m_Floor + Vector3.up * baseOffset;
            if (velocity == Vector3.zero) return;
            Vector3 to = m_Destination - pos;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
            }
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
    }

    public class OffMeshLink : Behaviour
    {
        public Transform startTransform { get; set; }
        public Transform endTransform { get; set; }
        public bool activated { get; set; } = true;
        public bool biDirectional { get; set; } = true;
    }
}
