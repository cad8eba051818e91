// Stand-in for Unity's physics: rays, line casts and sphere checks against enabled BoxColliders by
// layer mask; rigidbodies that hold what is set on them and never move.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        [SerializeField] internal bool enabledField = true;
        public bool enabled { get => enabledField; set => enabledField = value; }
        public bool isTrigger;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                foreach (var c in Corners()) b.Encapsulate(new Bounds(c, Vector3.zero));
                return b;
            }
        }

        Vector3[] Corners()
        {
            var h = size / 2;
            return (from x in new[] { -1, 1 } from y in new[] { -1, 1 } from z in new[] { -1, 1 }
                    select transform.TransformPoint(center + new Vector3(h.x * x, h.y * y, h.z * z))).ToArray();
        }

        // The ray in the box's own space, where the box is center ± size/2.
        internal bool Ray(Vector3 origin, Vector3 dir, float max, out float distance)
        {
            distance = 0;
            var o = transform.InverseTransformPoint(origin) - center;
            var d = transform.InverseTransformPoint(origin + dir) - center - o;
            var h = size / 2;
            // Like Unity, a ray that starts inside a box doesn't hit it.
            if (MathF.Abs(o.x) <= h.x && MathF.Abs(o.y) <= h.y && MathF.Abs(o.z) <= h.z) return false;
            float near = 0, far = max;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z, hi = i == 0 ? h.x : i == 1 ? h.y : h.z;
                if (MathF.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = MathF.Max(near, t1);
                far = MathF.Min(far, t2);
                if (near > far) return false;
            }
            distance = near;
            return true;
        }

        internal Vector3 Closest(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p) - center;
            var h = size / 2;
            return transform.TransformPoint(center + new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z)));
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 velocity, angularVelocity;
        public float maxDepenetrationVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// WakeUp does nothing in this stub; in Unity it wakes a sleeping rigidbody so the physics
        /// engine moves it again.
        /// </summary>
        public void WakeUp() { }
        internal Vector3 last;
        internal bool seen;
    }

    /// <summary>Holds two bodies together: when one is moved, what hangs from it is moved along.</summary>
    public class Joint : Component { public Rigidbody connectedBody; }
    public class CharacterJoint : Joint { }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        /// <summary>
        /// Nothing falls, but jointed bodies hang together: the free bodies joined (through any
        /// chain of joints) to a kinematic one that moved are moved by as much, unless they moved too.
        /// </summary>
        internal static void Simulate()
        {
            var joints = Object.FindObjectsOfType<Joint>().Where(j => j.connectedBody != null && j.GetComponent<Rigidbody>() != null).ToList();
            var links = new Dictionary<Rigidbody, List<Rigidbody>>();
            void Link(Rigidbody a, Rigidbody b) { if (!links.TryGetValue(a, out var l)) links[a] = l = new(); l.Add(b); }
            foreach (var j in joints) { Link(j.GetComponent<Rigidbody>(), j.connectedBody); Link(j.connectedBody, j.GetComponent<Rigidbody>()); }
            var moved = new HashSet<Rigidbody>();
            foreach (var lead in links.Keys.Where(b => b.isKinematic && b.seen && b.position != b.last).ToList())
            {
                var delta = lead.position - lead.last;
                var queue = new Queue<Rigidbody>(new[] { lead });
                while (queue.Count > 0)
                    foreach (var next in links[queue.Dequeue()])
                        if (!next.isKinematic && next.position == next.last && moved.Add(next)) { next.position += delta; queue.Enqueue(next); }
            }
            foreach (var b in Object.FindObjectsOfType<Rigidbody>()) { b.last = b.position; b.seen = true; }
        }

        /// <summary>
        /// Only enabled BoxColliders are found here, so other collider shapes are never hit, unlike
        /// Unity; UseGlobal is treated as Collide, whereas Unity follows
        /// Physics.queriesHitTriggers.
        /// </summary>
        static BoxCollider[] Boxes(int mask, QueryTriggerInteraction q) => Object.FindObjectsOfType<BoxCollider>()
            .Where(b => b.enabled && (mask & 1 << b.gameObject.layer) != 0 && (!b.isTrigger || q != QueryTriggerInteraction.Ignore)).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hit = default;
            var dir = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (var b in Boxes(layerMask, queryTriggerInteraction))
                if (b.Ray(origin, dir, maxDistance, out float d) && d < best)
                {
                    best = d;
                    // The normal is always the reversed ray direction in this stub; Unity gives
                    // the normal of the surface that was hit.
                    hit = new RaycastHit { point = origin + dir * d, distance = d, collider = b, normal = -dir };
                }
            return hit.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Boxes(layerMask, queryTriggerInteraction).Any(b => Vector3.Distance(b.Closest(position), position) <= radius);
    }
}
