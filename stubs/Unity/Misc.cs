// Stand-in for Unity's ScriptableObject, UnityEvent, NavMesh/NavMeshAgent, TextMeshPro text and UI pieces.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Minimal imitations of Unity's ScriptableObject, UnityEvent, navigation and text types;
    /// agents walk only when the host runs StepAll each frame, and most other members only store
    /// values.
    /// </summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable message is sent to the new instance here, unlike Unity's
        /// CreateInstance, which sends both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>Runtime listeners; like Unity, a cloned event does not keep the runtime listeners of its original.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase CloneWithoutRuntimeListeners();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> _calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) _calls.Add(call); }
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }

        internal override UnityEventBase CloneWithoutRuntimeListeners() => new UnityEvent();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
        public int mask { get; set; }
    }

    /// <summary>The level's walkable surface: a flat floor at y = 0 without bounds.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public const float FloorHeight = 0f;

        /// <summary>The nearest floor point (straight below or above) when it lies within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            float d = Math.Abs(sourcePosition.y - FloorHeight);
            if (d > maxDistance || areaMask == 0)
            {
                hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
                return false;
            }
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, FloorHeight, sourcePosition.z), normal = Vector3.up, distance = d, hit = true, mask = 1 };
            return true;
        }
    }

    /// <summary>Walks in a straight line toward its destination at its speed, once per frame.</summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;

        public float speed { get; set; } = 3.5f;
        /// <summary>
        /// acceleration, autoBraking, radius, height and baseOffset are only stored here and never
        /// affect movement, unlike Unity.
        /// </summary>
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => isActiveAndEnabled;
        public Vector3 velocity { get; set; }
        public Vector3 steeringTarget => hasPath ? _destination : transform.position;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        /// <summary>
        /// The offset is applied as given, with no check that the agent stays on the walkable
        /// surface, unlike Unity, which keeps it on the mesh.
        /// </summary>
        public void Move(Vector3 offset) { if (isOnNavMesh) transform.position += offset; }

        /// <summary>One frame of walking for every active agent (called by Engine.Step).</summary>
        internal static void StepAll(float dt)
        {
            var agents = Engine.AllGameObjects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.OfType<NavMeshAgent>()).ToList();
            foreach (var a in agents) if (a && a.isActiveAndEnabled) a.Step(dt);
        }

        private void Step(float dt)
        {
            Vector3 to = _destination - transform.position;
            float dist = to.magnitude;
            if (!hasPath || isStopped || dist <= Math.Max(stoppingDistance, 1e-4f) || dt <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 step = to / dist * Math.Min(speed * dt, dist);
            velocity = step / dt;
            transform.position += step;
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            if (updateRotation && flat.sqrMagnitude > 1e-10f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}

namespace TMPro
{
    /// <summary>Text on a canvas: a value holder.</summary>
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public float fontSize { get; set; } = 36f;
    }
}

namespace UnityEngine.UI
{
    /// <summary>A UI image (the mod names the namespace but uses none of its members).</summary>
    public class Image : Behaviour { }
}
