/*
 * Models tiles as boxes joined by rectangular portals, and finds which tiles the eye can see
 * through chains of portals. Index builds a per-tile list of portal indices, which PortalsOf
 * builds on first use and then caches. Seen starts from the tiles around the eye and walks through
 * portals depth-first. At each portal it clips the portal rectangle by the incoming frustum and
 * builds a narrower frustum for the tile behind it. Results go into the caller's seen array,
 * indexed by tile; a work budget switches to the plain Flood breadth-first walk.
 */
using System.Collections.Generic;

namespace LeMatrix.Core
{
    public sealed class PortalDef
    {
        public int A, B;            // adjacent cell indices, -1 = outside
        public V3 Center, Right, Up; // Up = ceiling direction
        /// <summary>
        /// Half extents of the portal rectangle along Right and Up, already enlarged by the margin.
        /// </summary>
        public double HalfW, HalfH;
    }

    /// <summary>
    /// Tiles and the portals between them, for the frustum-based sight test.
    /// </summary>
    public sealed class SightWorld
    {
        public Box[] Tiles = new Box[0];
        public readonly List<PortalDef> Portals = new List<PortalDef>();

        /// <summary>
        /// Cached after the first PortalsOf call and not refreshed automatically, so changes to
        /// Tiles or Portals after that need an explicit Index call.
        /// </summary>
        private List<int>[] _byTile;

        public void Index()
        {
            _byTile = new List<int>[Tiles.Length];
            for (int i = 0; i < Tiles.Length; i++) _byTile[i] = new List<int>();
            for (int i = 0; i < Portals.Count; i++)
            {
                var p = Portals[i];
                if (p.A >= 0 && p.A < Tiles.Length) _byTile[p.A].Add(i);
                // A portal with both ends in the same tile is listed once, and ends outside the
                // tile range are not listed.
                if (p.B >= 0 && p.B < Tiles.Length && p.B != p.A) _byTile[p.B].Add(i);
            }
        }

        public IList<int> PortalsOf(int tile)
        {
            if (_byTile == null) Index();
            return _byTile[tile];
        }

        public static PortalDef MakePortal(int a, int b, V3 pos, V3 right, V3 up, double width, double height, double margin)
        {
            // A near-zero size is replaced by a 2 by 3 doorway.
            if (width <= 0.01 || height <= 0.01) { width = 2.0; height = 3.0; }
            var u = up.Normalized;
            var r = right.Normalized;
            return new PortalDef
            {
                A = a,
                B = b,
                Center = pos + u * (height * 0.5),
                Right = r,
                Up = u,
                HalfW = width * 0.5 + margin,
                HalfH = height * 0.5 + margin
            };
        }
    }

    public static class Sight
    {
        /// <summary>
        /// Returns every tile whose box contains the eye, padded; otherwise the single nearest tile
        /// centre within maxNearest, with ties going to the later index; otherwise an empty list.
        /// </summary>
        public static List<int> TilesAt(SightWorld w, V3 eye, double pad = 0.25, double maxNearest = 10.0)
        {
            var list = new List<int>();
            for (int i = 0; i < w.Tiles.Length; i++)
                if (w.Tiles[i].Contains(eye, pad)) list.Add(i);
            if (list.Count > 0) return list;

            int best = -1; double bd = maxNearest;
            for (int i = 0; i < w.Tiles.Length; i++)
            {
                double d = V3.Distance(w.Tiles[i].Center, eye);
                if (d <= bd) { bd = d; best = i; }
            }
            if (best >= 0) list.Add(best);
            return list;
        }

        /// <summary>
        /// Marks every tile visible from the player's eye through the portal funnel.
        /// For each portal the visible window is the portal rectangle clipped by the
        /// incoming frustum; the tile behind it gets a frustum through that window.
        /// Returns false when the work budget ran out and a plain flood was used.
        /// </summary>
        public static bool Seen(SightWorld w, V3 eye, bool adjacentCounts, int maxDepth, bool[] seen, int budget = 20000)
        {
            var starts = TilesAt(w, eye, 0.25, 10.0);
            // An eye near no tile marks nothing and counts as a completed search.
            if (starts.Count == 0) return true;

            foreach (var t in starts)
            {
                seen[t] = true;
                // With adjacentCounts, direct neighbours of the start tiles are marked whether or
                // not the eye sees them.
                if (!adjacentCounts) continue;
                foreach (var pi in w.PortalsOf(t))
                {
                    var pp = w.Portals[pi];
                    var adj = pp.A == t ? pp.B : pp.A;
                    if (adj >= 0 && adj < seen.Length) seen[adj] = true;
                }
            }

            var stack = new Stack<Step>();
            // An empty plane list is an unbounded frustum, so the first portals pass unclipped.
            foreach (var t in starts)
                stack.Push(new Step { Tile = t, FromPortal = -1, Depth = 0, Planes = new List<Plane>() });

            int work = 0;
            while (stack.Count > 0)
            {
                var st = stack.Pop();
                // Depth counts portals crossed, so tiles reached at maxDepth are marked but not
                // expanded further.
                if (st.Depth >= maxDepth) continue;

                foreach (var pi in w.PortalsOf(st.Tile))
                {
                    // Only the portal just entered is skipped; a tile can be reached again through
                    // other routes with other frustums, bounded by depth and budget.
                    if (pi == st.FromPortal) continue;
                    // Work counts portal examinations over the whole search; marks made so far are
                    // kept, and Flood adds its own on top.
                    if (++work > budget) { Flood(w, starts, maxDepth, seen); return false; }

                    var p = w.Portals[pi];
                    var other = p.A == st.Tile ? p.B : p.A;
                    if (other < 0 || other >= seen.Length) continue;

                    var n = V3.Cross(p.Right, p.Up).Normalized;
                    // Eye in the doorway itself (close to its plane and within its rectangle):
                    // pass through with the current frustum.
                    var d = eye - p.Center;
                    // An eye within 0.3 of the portal plane and inside its rectangle cannot form a
                    // useful frustum, so the tile behind it is seen through the current frustum.
                    if (System.Math.Abs(V3.Dot(d, n)) < 0.3 && System.Math.Abs(V3.Dot(d, p.Right)) <= p.HalfW && System.Math.Abs(V3.Dot(d, p.Up)) <= p.HalfH)
                    {
                        seen[other] = true;
                        stack.Push(new Step { Tile = other, FromPortal = pi, Depth = st.Depth + 1, Planes = st.Planes });
                        continue;
                    }

                    // Corners run in order around the rectangle, which clipping and FrustumThrough
                    // rely on to form edges.
                    var poly = new List<V3>
                    {
                        p.Center - p.Right * p.HalfW - p.Up * p.HalfH,
                        p.Center + p.Right * p.HalfW - p.Up * p.HalfH,
                        p.Center + p.Right * p.HalfW + p.Up * p.HalfH,
                        p.Center - p.Right * p.HalfW + p.Up * p.HalfH
                    };
                    foreach (var pl in st.Planes)
                    {
                        // Each plane of the incoming frustum cuts the window; fewer than three
                        // vertices left means the portal is out of view.
                        poly = Poly.Clip(poly, pl, 1e-6);
                        if (poly.Count < 3) break;
                    }
                    if (poly.Count < 3) continue;

                    seen[other] = true;
                    var planes = FrustumThrough(eye, poly);
                    // Keep the previous frustum when the clipped polygon is degenerate.
                    if (planes == null) planes = st.Planes;
                    stack.Push(new Step { Tile = other, FromPortal = pi, Depth = st.Depth + 1, Planes = planes });
                }
            }
            return true;
        }

        /// <summary>Planes through the eye and each clipped-polygon edge, flipped so
        /// the polygon centroid is inside. null when the polygon is degenerate.</summary>
        public static List<Plane> FrustumThrough(V3 eye, List<V3> poly)
        {
            var c = V3.Zero;
            foreach (var q in poly) c += q;
            c *= 1.0 / poly.Count;

            var planes = new List<Plane>();
            for (int i = 0; i < poly.Count; i++)
            {
                var d0 = poly[i] - eye;
                var d1 = poly[(i + 1) % poly.Count] - eye;
                // The normal of the plane containing the eye and edge i, taken from the cross
                // product of the two eye-to-vertex vectors.
                var n = V3.Cross(d0, d1);
                double len = n.Length;
                // Edges that are collinear with the eye give no plane and are skipped.
                if (len < 1e-9) continue;
                n *= 1.0 / len;
                var plane = new Plane(n, -V3.Dot(n, eye));
                // Both forms pass through the eye; the plane is flipped when the centroid falls on
                // its negative side.
                if (plane.Side(c) < 0) plane = new Plane(-n, V3.Dot(n, eye));
                planes.Add(plane);
            }
            // Fewer than three planes cannot bound a window, and the caller then reuses the
            // previous frustum.
            return planes.Count < 3 ? null : planes;
        }

        /// <summary>Budget fallback: plain bounded portal BFS from the start tiles.</summary>
        private static void Flood(SightWorld w, List<int> starts, int maxDepth, bool[] seen)
        {
            // The dist map serves both as the visited set and as the hop count for the depth
            // limit.
            var dist = new Dictionary<int, int>();
            var q = new Queue<int>();
            foreach (var t in starts) { dist[t] = 0; q.Enqueue(t); seen[t] = true; }
            while (q.Count > 0)
            {
                int t = q.Dequeue();
                if (dist[t] >= maxDepth) continue;
                foreach (var pi in w.PortalsOf(t))
                {
                    var p = w.Portals[pi];
                    var other = p.A == t ? p.B : p.A;
                    if (other < 0 || other >= seen.Length || dist.ContainsKey(other)) continue;
                    dist[other] = dist[t] + 1;
                    seen[other] = true;
                    q.Enqueue(other);
                }
            }
        }

        private struct Step
        {
            public int Tile, FromPortal, Depth;
            /// <summary>
            /// A plane list can be shared by several steps; it is never changed after it is built.
            /// </summary>
            public List<Plane> Planes;
        }
    }
}
