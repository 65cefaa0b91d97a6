/*
 * Converts between Unity vectors, bounds and transforms and the Core geometry types, so Core code
 * can work with scene data and return results to Unity.
 */
using UnityEngine;

namespace LeMatrix
{
    // Conversions between Unity types and the Core types.
    static class Conv
    {
        internal static Core.V3 V(Vector3 v)
        {
            return new Core.V3(v.x, v.y, v.z);
        }

        internal static Vector3 U(Core.V3 v)
        {
            // Each Core component is cast to float, because Vector3 holds only floats.
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        internal static Core.Box B(Bounds b)
        {
            return new Core.Box(V(b.min), V(b.max));
        }

        internal static Bounds U(Core.Box b)
        {
            var bounds = new Bounds();
            bounds.SetMinMax(U(b.Min), U(b.Max));
            return bounds;
        }

        internal static Core.Frame F(Transform t)
        {
            var q = t.rotation;
            // Passes the transform's world position and world rotation quaternion.
            return Core.Frame.FromQuaternion(V(t.position), q.x, q.y, q.z, q.w);
        }
    }
}
