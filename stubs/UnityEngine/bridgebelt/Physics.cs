// Stand-in for UnityEngine's physics queries: colliders as world-space boxes and a ray cast against them.
using System.Linq;

namespace UnityEngine
{
    /// <summary>A solid shape on a GameObject; <see cref="bounds"/> is its world-space box.</summary>
    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
    }

    /// <summary>A box around the transform's position, sized by its scale.</summary>
    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public partial struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static partial class Physics
    {
        /// <summary>The nearest enabled collider on an active object that the ray enters within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            var colliders = Object.LiveObjects.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<Collider>().Where(c => c.enabled);
            foreach (Collider c in colliders)
            {
                if (!RayBox(origin, dir, c.bounds, out float dist) || dist > maxDistance || dist >= best) continue;
                best = dist;
                hitInfo = new RaycastHit { collider = c, point = origin + dir * dist, distance = dist };
            }
            return hitInfo.collider != null;
        }

        // Slab test: the distance along the ray at which it enters the box (0 when it starts inside).
        private static bool RayBox(Vector3 origin, Vector3 dir, Bounds b, out float enter)
        {
            float tMin = 0f, tMax = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (System.Math.Abs(dir[i]) < 1e-8f)
                {
                    if (origin[i] < b.min[i] || origin[i] > b.max[i]) { enter = 0; return false; }
                    continue;
                }
                float t1 = (b.min[i] - origin[i]) / dir[i], t2 = (b.max[i] - origin[i]) / dir[i];
                tMin = System.Math.Max(tMin, System.Math.Min(t1, t2));
                tMax = System.Math.Min(tMax, System.Math.Max(t1, t2));
            }
            enter = tMin;
            return tMin <= tMax;
        }
    }
}
