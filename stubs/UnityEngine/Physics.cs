// Stand-in for Unity's physics queries: Raycast against the world boxes of active, enabled
// BoxColliders.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>The axis-aligned world hull of the box.</summary>
        public Bounds WorldBounds()
        {
            // Rotated boxes are tested by this axis-aligned hull, which is larger than the
            // oriented box Unity tests.
            var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The nearest hit along the ray within maxDistance, on the layers in the mask.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            float best = float.MaxValue;
            var dir = direction / direction.magnitude;
            foreach (var c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!c.enabled || c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (Enter(c.WorldBounds(), origin, dir, out float d) && d <= maxDistance && d < best)
                {
                    best = d;
                    hit = new RaycastHit { point = origin + dir * d, distance = d, collider = c };
                }
            }
            return best < float.MaxValue;
        }

        static bool Enter(Bounds b, Vector3 o, Vector3 d, out float t)
        {
            float lo = 0, hi = float.MaxValue;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { b.min.x, b.min.y, b.min.z }, maxs = { b.max.x, b.max.y, b.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f) { if (os[i] < mins[i] || os[i] > maxs[i]) { t = 0; return false; } continue; }
                float a = (mins[i] - os[i]) / ds[i], c = (maxs[i] - os[i]) / ds[i];
                lo = Math.Max(lo, Math.Min(a, c)); hi = Math.Min(hi, Math.Max(a, c));
            }
            // When the origin lies inside a box, lo stays 0 and the box counts as hit at distance
            // 0, whereas Unity's Raycast ignores colliders the ray starts inside.
            t = lo;
            return lo <= hi;
        }
    }
}
