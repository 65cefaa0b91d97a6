/*
 * Holds an undirected tile graph whose edges are numbered by insertion. Each edge's endpoints sit
 * at the same index in EdgeA and EdgeB, and each tile's adjacency list holds edge ids. The
 * distance, path and exit queries are breadth-first searches. They take an optional set of removed
 * edge ids that are skipped, so removing doors can be tested without changing the graph. Exits
 * holds tile indices that serve as sources for HopsFromExits and targets for ReachableExits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LeMatrix.Core
{
    /// <summary>
    /// Tile connection graph with distance and path queries.
    /// </summary>
    public sealed class TileGraph
    {
        public readonly int TileCount;
        public readonly List<int> EdgeA = new List<int>();
        public readonly List<int> EdgeB = new List<int>();
        public readonly List<int> Exits = new List<int>();
        private readonly List<int>[] _adj;

        public TileGraph(int tileCount)
        {
            TileCount = tileCount;
            _adj = new List<int>[tileCount];
            for (int i = 0; i < tileCount; i++) _adj[i] = new List<int>();
        }

        public int EdgeCount { get { return EdgeA.Count; } }

        /// <summary>
        /// Every call consumes an id, keeping ids in step with the caller's numbering; self-loops
        /// and out-of-range endpoints are stored but never adjacent, so no search traverses them.
        /// </summary>
        public int AddEdge(int a, int b)
        {
            int id = EdgeA.Count;
            EdgeA.Add(a);
            EdgeB.Add(b);
            if (a >= 0 && b >= 0 && a < TileCount && b < TileCount && a != b)
            {
                _adj[a].Add(id);
                _adj[b].Add(id);
            }
            return id;
        }

        public IList<int> EdgesOf(int tile) { return _adj[tile]; }

        /// <summary>
        /// Assumes the tile is one endpoint; for any other tile it returns EdgeA.
        /// </summary>
        public int Other(int edge, int tile)
        {
            return EdgeA[edge] == tile ? EdgeB[edge] : EdgeA[edge];
        }

        public bool IsExit(int tile) { return Exits.Contains(tile); }

        public bool AreAdjacent(int a, int b)
        {
            if (a < 0 || b < 0) return false;
            foreach (var e in _adj[a]) if (Other(e, a) == b) return true;
            return false;
        }

        /// <summary>
        /// Parallel edges to the same tile yield that neighbour once.
        /// </summary>
        public IEnumerable<int> Neighbours(int tile)
        {
            var seen = new HashSet<int>();
            foreach (var e in _adj[tile])
            {
                int o = Other(e, tile);
                if (seen.Add(o)) yield return o;
            }
        }

        /// <summary>
        /// Multi-source search where each tile gets its hop count to the nearest source and
        /// unreachable tiles get -1; invalid or repeated sources are skipped.
        /// </summary>
        public int[] Distances(IEnumerable<int> sources, ICollection<int> removedEdges = null)
        {
            var dist = new int[TileCount];
            for (int i = 0; i < TileCount; i++) dist[i] = -1;
            var q = new Queue<int>();
            foreach (var s in sources)
            {
                if (s < 0 || s >= TileCount || dist[s] >= 0) continue;
                dist[s] = 0;
                q.Enqueue(s);
            }
            while (q.Count > 0)
            {
                int t = q.Dequeue();
                foreach (var e in _adj[t])
                {
                    if (removedEdges != null && removedEdges.Contains(e)) continue;
                    int o = Other(e, t);
                    if (dist[o] >= 0) continue;
                    dist[o] = dist[t] + 1;
                    q.Enqueue(o);
                }
            }
            return dist;
        }

        public int[] HopsFromExits(ICollection<int> removedEdges = null)
        {
            return Distances(Exits, removedEdges);
        }

        public List<int> ShortestPath(int from, int to, ICollection<int> removedEdges = null)
        {
            List<int> unused;
            return ShortestPath(from, to, removedEdges, out unused);
        }

        /// <summary>
        /// Searches from from and stops once to is dequeued, while prev records the edge that first
        /// reached each tile. It returns null, with pathEdges left null, when either end is out of
        /// range or to is unreachable. When from equals to, the result is just [from] with no
        /// edges.
        /// </summary>
        public List<int> ShortestPath(int from, int to, ICollection<int> removedEdges, out List<int> pathEdges)
        {
            pathEdges = null;
            if (from < 0 || to < 0 || from >= TileCount || to >= TileCount) return null;

            var prev = new int[TileCount];
            var seen = new bool[TileCount];
            for (int i = 0; i < TileCount; i++) prev[i] = -1;

            var q = new Queue<int>();
            q.Enqueue(from);
            seen[from] = true;
            while (q.Count > 0)
            {
                int t = q.Dequeue();
                if (t == to) break;
                foreach (var e in _adj[t])
                {
                    if (removedEdges != null && removedEdges.Contains(e)) continue;
                    int o = Other(e, t);
                    if (seen[o]) continue;
                    seen[o] = true;
                    prev[o] = e;
                    q.Enqueue(o);
                }
            }
            if (!seen[to]) return null;

            var path = new List<int>();
            var edges = new List<int>();
            int cur = to;
            path.Add(cur);
            while (cur != from)
            {
                int e = prev[cur];
                edges.Add(e);
                cur = Other(e, cur);
                path.Add(cur);
            }
            // After reversal, pathEdges[i] joins path[i] and path[i+1].
            path.Reverse();
            edges.Reverse();
            pathEdges = edges;
            return path;
        }

        /// <summary>Indices of exits reachable from the tile through non-removed doors.</summary>
        public List<int> ReachableExits(int from, ICollection<int> removedEdges = null)
        {
            var res = new List<int>();
            if (from < 0 || from >= TileCount) return res;
            var dist = Distances(new[] { from }, removedEdges);
            for (int i = 0; i < Exits.Count; i++)
            {
                int e = Exits[i];
                // Adds the position within Exits rather than the tile number; for example, with
                // Exits [5, 9] and only tile 9 reachable, the result is [1].
                if (e >= 0 && e < TileCount && dist[e] >= 0) res.Add(i);
            }
            return res;
        }
    }
}
