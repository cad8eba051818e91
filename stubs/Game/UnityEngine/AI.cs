// Stand-in for Unity's navigation: the triangles that the world registers; SamplePosition finds the
// nearest point on them, CalculatePath is a straight path between two points on them.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly List<Vector3> vertices = new();

        /// <summary>Adds one walkable triangle.</summary>
        public static void AddTriangle(Vector3 a, Vector3 b, Vector3 c) { vertices.Add(a); vertices.Add(b); vertices.Add(c); }
        public static void RemoveAllNavMeshData() => vertices.Clear();

        public static NavMeshTriangulation CalculateTriangulation()
        {
            var idx = new int[vertices.Count];
            for (int i = 0; i < idx.Length; i++) idx[i] = i;
            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = idx };
        }

        /// <summary>
        /// The area mask is ignored here; Unity searches only the areas that the mask names.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < vertices.Count; i += 3)
            {
                var p = Closest(sourcePosition, vertices[i], vertices[i + 1], vertices[i + 2]);
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = p, distance = d, hit = true }; }
            }
            return hit.hit;
        }

        /// <summary>
        /// This stub gives a straight two-corner path between the sampled ends, whatever lies
        /// between them, and ignores the area mask; Unity routes along the mesh and adds corners at
        /// each turn.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            bool ok = SamplePosition(sourcePosition, out var a, 0.5f, areaMask) & SamplePosition(targetPosition, out var b, 0.5f, areaMask);
            path.corners = ok ? new[] { a.position, b.position } : new Vector3[0];
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }

        // The closest point on a triangle (Ericson, Real-Time Collision Detection 5.1.5).
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            var bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            var cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1 / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }

    /// <summary>
    /// The body is empty here; Unity's agent moves along paths and has members such as
    /// SetDestination.
    /// </summary>
    public class NavMeshAgent : Behaviour { }
}
