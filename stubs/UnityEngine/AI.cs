// Stand-in for the Unity engine: navigation. The walkable ground is the up-facing surface of the enabled solid mesh colliders; no path finding.
using System.Linq;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // The nearest walkable point within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default; float best = float.PositiveInfinity;
            foreach (var c in Collider.all.OfType<MeshCollider>().Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy).ToArray())
                if (c.Walkable(sourcePosition, maxDistance, out var point) && (point - sourcePosition).magnitude < best)
                { best = (point - sourcePosition).magnitude; hit = new NavMeshHit { position = point }; }
            return best <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, .5f, NavMesh.AllAreas);
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        // A point on the walkable ground is reachable from an agent standing on it.
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            bool reachable = isOnNavMesh && NavMesh.SamplePosition(targetPosition, out _, .5f, NavMesh.AllAreas);
            path.status = reachable ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return reachable;
        }
        public bool SetDestination(Vector3 target) => CalculatePath(target, new NavMeshPath());
    }
}
