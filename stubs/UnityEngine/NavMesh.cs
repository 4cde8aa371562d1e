// Stand-in for UnityEngine.AI's NavMesh, NavMeshAgent, NavMeshHit and NavMeshPath (written from the plug-in's callers; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.AI;

public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

public struct NavMeshHit
{
    public Vector3 position { get; set; }
    public float distance { get; set; }
    public bool hit { get; set; }
}

public class NavMeshPath
{
    public Vector3[] corners { get; internal set; } = new Vector3[0];
    public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

    public void ClearCorners()
    {
        corners = new Vector3[0];
        status = NavMeshPathStatus.PathInvalid;
    }
}

// The walkable area is a set of boxes the host lists in Areas; a box's floor is its min y.
public static class NavMesh
{
    public const int AllAreas = -1;

    public static List<Bounds> Areas { get; } = new List<Bounds>();

    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = default;
        float best = float.MaxValue;
        foreach (var b in Areas)
        {
            Vector3 min = b.min, max = b.max;
            var p = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), min.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
            float d = Vector3.Distance(p, sourcePosition);
            if (d <= maxDistance && d < best)
            {
                best = d;
                hit = new NavMeshHit { position = p, distance = d, hit = true };
            }
        }
        return hit.hit;
    }

    // A straight path when both ends lie on the walkable area.
    public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
    {
        path.ClearCorners();
        if (!SamplePosition(sourcePosition, out _, 0.5f, areaMask) || !SamplePosition(targetPosition, out _, 0.5f, areaMask)) return false;
        path.corners = new[] { sourcePosition, targetPosition };
        path.status = NavMeshPathStatus.PathComplete;
        return true;
    }
}

public class NavMeshAgent : Behaviour
{
    public float speed { get; set; } = 3.5f;
}
