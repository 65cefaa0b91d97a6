// Stand-in for Unity's AI module (NavMesh, NavMeshAgent, NavMeshBuilder) and the
// Unity.AI.Navigation package's NavMeshSurface. A navmesh here is the box its surface covers;
// updates finish on a later frame.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public class NavMeshData : Object
    {
        public Bounds sourceBounds;
        public int updates;
    }

    public struct NavMeshBuildSettings { public int agentTypeID; }
    public struct NavMeshBuildMarkup { public Transform root; public bool overrideArea; }
    public struct NavMeshBuildSource { public Bounds bounds; public int area; public Component component; }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
        public bool hit;
    }

    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Warp always returns true and never checks for a navmesh, unlike Unity, which returns
        /// false when the point is not near one.
        /// </summary>
        public bool Warp(Vector3 p) { transform.position = p; return true; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static NavMeshBuildSettings GetSettingsByID(int id) => new NavMeshBuildSettings { agentTypeID = id };

        /// <summary>The nearest point on a surface's floor within maxDistance.</summary>
        public static bool SamplePosition(Vector3 p, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here, unlike Unity, which only samples the areas in the mask.
            hit = default;
            float best = float.MaxValue;
            foreach (var s in Object.FindObjectsOfType<Unity.AI.Navigation.NavMeshSurface>())
            {
                if (s.navMeshData == null) continue;
                var b = s.navMeshData.sourceBounds;
                var q = new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), b.min.y, Mathf.Clamp(p.z, b.min.z, b.max.z));
                float d = Vector3.Distance(p, q);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = q, distance = d, hit = true }; }
            }
            return hit.hit;
        }
    }

    public static class NavMeshBuilder
    {
        /// <summary>The colliders inside the bounds, on the layers in the mask.</summary>
        public static void CollectSources(Bounds b, int includedLayerMask, NavMeshCollectGeometry geometry, int defaultArea,
                                          List<NavMeshBuildMarkup> markups, List<NavMeshBuildSource> results)
        {
            results.Clear();
            foreach (var c in Object.FindObjectsOfType<BoxCollider>())
                if (c.enabled && !c.isTrigger && (includedLayerMask & (1 << c.gameObject.layer)) != 0 && c.WorldBounds().Intersects(b))
                    results.Add(new NavMeshBuildSource { bounds = c.WorldBounds(), area = defaultArea, component = c });
        }

        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            var op = new AsyncOperation();
            // The settings, sources and bounds are ignored and nothing is built; the only change
            // is the update count, on a later frame.
            Frames.Later(() => { data.updates++; op.isDone = true; });
            return op;
        }
    }
}

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        public NavMeshData navMeshData;
        public LayerMask layerMask = -1;
        public NavMeshCollectGeometry useGeometry;
        public int defaultArea;
        public int agentTypeID;

        /// <summary>
        /// An empty source list is passed, while Unity's surface first collects its sources by its
        /// own settings.
        /// </summary>
        public AsyncOperation UpdateNavMesh(NavMeshData data) =>
            NavMeshBuilder.UpdateNavMeshDataAsync(data, NavMesh.GetSettingsByID(agentTypeID), new List<NavMeshBuildSource>(), data.sourceBounds);
    }
}
