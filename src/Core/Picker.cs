using System;
using System.Collections.Generic;
using System.Linq;

namespace LeMatrix.Core {
  /// <summary>
  /// Works out the players' routes to the exits and picks which rooms to change
  /// so a target player's closest exit is cut off or made longer.
  /// </summary>
  public static class Picker {

    /// <summary>
    /// Builds one route per player, in the same order as players, so indexes line up with the
    /// player list. A player whose tile is outside the graph still gets an entry, with no exits
    /// filled in.
    /// </summary>
    public static List<PlayerRoute> Routes(TileGraph g, IList<int> players, ICollection<int> removed) {
      var routes = new List<PlayerRoute>();
      if (players == null) return routes;
      foreach (var t in players) {
        var r = new PlayerRoute { Tile = t };
        if (t >= 0 && t < g.TileCount) {
          var d = g.Distances(new[] { t }, removed);
          for (int e = 0; e < g.Exits.Count; e++) {
            int ex = g.Exits[e];
            if (ex < 0 || ex >= g.TileCount) continue;
            // A negative distance means the exit can't be reached once the removed edges are taken
            // out.
            if (d[ex] < 0) continue;
            r.Reachable.Add(e);
            // The comparison is strict, so on a tie the exit with the lower index stays closest.
            if (r.ClosestExit < 0 || d[ex] < r.ClosestDist) { r.ClosestExit = e; r.ClosestDist = d[ex]; }
          }
          if (r.ClosestExit >= 0) {
            List<int> edges;
            // A missing path becomes an empty list, so later code can build sets from it without a
            // null check.
            r.RouteTiles = g.ShortestPath(t, g.Exits[r.ClosestExit], removed, out edges) ?? new List<int>();
            r.RouteEdges = edges ?? new List<int>();
          }
        }
        routes.Add(r);
      }
      return routes;
    }

    /// <summary>True if every player can still reach an exit when `removed` is applied.</summary>
    public static bool EveryoneReachesAnExit(TileGraph g, IList<int> players, ICollection<int> removed) {
      if (players == null) return true;
      foreach (var t in players) {
        // Unlike Routes, a player off the graph fails the whole check.
        if (t < 0 || t >= g.TileCount) return false;
        if (g.ReachableExits(t, removed).Count == 0) return false;
      }
      return true;
    }

    /// <summary>
    /// True if, for some player who can reach two or more exits, `removedAfter`
    /// cuts off the closest exit or lengthens the way to it by two or more hops
    /// while another exit stays reachable.
    /// </summary>
    public static bool CutsClosest(TileGraph g, List<PlayerRoute> routes, ICollection<int> removedAfter) {
      foreach (var r in routes) {
        // Players with fewer than two reachable exits are skipped, since losing their closest exit
        // would leave them none.
        if (r.Tile < 0 || r.Reachable.Count < 2 || r.ClosestExit < 0) continue;
        var d = g.Distances(new[] { r.Tile }, removedAfter);
        int ex = g.Exits[r.ClosestExit];
        // Counts when the exit is gone or at least two hops further. For example, a closest
        // distance of 3 counts at 5 or more.
        if (d[ex] < 0 || d[ex] >= r.ClosestDist + 2) {
          // A different exit the target could reach instead is what counts.
          bool otherExit = false;
          for (int i = 0; i < g.Exits.Count; i++)
            if (i != r.ClosestExit && g.Exits[i] >= 0 && d[g.Exits[i]] >= 0) { otherExit = true; break; }
          if (otherExit) return true;
        }
      }
      return false;
    }

    /// <summary>Add the tiles and edges every single‑exit route must keep open.</summary>
    public static void Protected(List<PlayerRoute> routes, HashSet<int> tiles, HashSet<int> edges) {
      foreach (var r in routes) {
        // Only routes marked SingleExit are protected; all other routes may be bent.
        if (!r.SingleExit) continue;
        foreach (var t in r.RouteTiles) tiles.Add(t);
        foreach (var e in r.RouteEdges) edges.Add(e);
      }
    }

    /// <summary>
    /// Always returns a new set, so the caller's collection is never changed; a null first set
    /// starts empty.
    /// </summary>
    static HashSet<int> With(ICollection<int> a, IEnumerable<int> b) {
      var s = a == null ? new HashSet<int>() : new HashSet<int>(a);
      if (b != null) foreach (var x in b) s.Add(x);
      return s;
    }

    /// <summary>
    /// The hard checks for a plan: every player on a tile, the room (or any edge
    /// the plan removes) not on a single‑exit route, and every player can still
    /// reach an exit.
    /// </summary>
    public static bool PlanAllowed(TileGraph g, IList<int> players, ICollection<int> activeRemoved,
                                   SwapPlan plan, out string why) {
      why = null;
      if (players != null) foreach (var t in players) if (t < 0) { why = "a player inside isn't on any tile"; return false; }

      var routes = Routes(g, players, activeRemoved);
      var tiles = new HashSet<int>(); var edges = new HashSet<int>();
      Protected(routes, tiles, edges);
      if (tiles.Contains(plan.Tile)) { why = "room is on a single-exit route"; return false; }
      foreach (var e in plan.RemovedEdges)
        if (edges.Contains(e)) { why = "plan seals a single-exit route"; return false; }
      // Reachability is judged with the plan's edges added to the edges already removed.
      if (!EveryoneReachesAnExit(g, players, With(activeRemoved, plan.RemovedEdges))) {
        why = "plan would cut a player off from every exit"; return false;
      }
      return true;
    }

    /// <summary>
    /// Indexed by hops from the nearest exit. Hop 0, a missing table or an index past its end give
    /// 0, and negative entries are clamped. With ExitWeights {0, 5, 3}: 1 hop gives 5, 2 hops give
    /// 3, 3 hops give 0.
    /// </summary>
    public static double BaseWeight(int hops, PickSettings s) {
      if (hops <= 0 || s.ExitWeights == null || hops >= s.ExitWeights.Length) return 0;
      return Math.Max(0, s.ExitWeights[hops]);
    }

    /// <summary>Which player's route a cluster will bend toward.</summary>
    public static int ChooseTarget(List<PlayerRoute> routes, int forced, Random rng) {
      if (routes.Count == 0) return -1;
      // A forced index is used as is whenever it is in range.
      if (forced >= 0 && forced < routes.Count) return forced;
      // Prefers players whose closest exit is 2 to 6 hops away. Otherwise any player is picked
      // uniformly.
      var ok = Enumerable.Range(0, routes.Count)
        .Where(i => routes[i].ClosestDist >= 2 && routes[i].ClosestDist <= 6).ToList();
      if (ok.Count > 0) return ok[rng.Next(ok.Count)];
      return rng.Next(routes.Count);
    }

    /// <summary>Would `removedAfter` cut off the target's closest exit, or lengthen the way to it by at least `minDetour`, while another exit stays reachable?</summary>
    public static bool DeadEndFor(TileGraph g, PlayerRoute r, ICollection<int> removedAfter, int minDetour, out int detour) {
      detour = 0;
      if (r == null || r.Tile < 0 || r.Reachable.Count < 2 || r.ClosestExit < 0) return false;
      var d = g.Distances(new[] { r.Tile }, removedAfter);
      int ex = g.Exits[r.ClosestExit];
      // The detour is the new distance minus the old one: 3 hops becoming 6 gives 3. A lost exit
      // is reported as -1.
      if (d[ex] >= 0) { detour = d[ex] - r.ClosestDist; if (detour < minDetour) return false; }
      else detour = -1;
      for (int i = 0; i < g.Exits.Count; i++)
        if (i != r.ClosestExit && g.Exits[i] >= 0 && d[g.Exits[i]] >= 0) return true;
      return false;
    }

    /// <summary>
    /// Pick the whole plan: which player to bend toward, then a small connected
    /// cluster of rooms a short way away that can be changed to make it so.
    /// Pure over the snapshot.
    /// </summary>
    public static PickResult Pick(PickWorld w, PickSettings s, Random rng, int forcedCount = 0) {
      var res = new PickResult();
      var g = w.Graph;
      if (g == null || g.TileCount == 0) { res.FailReason = "no dungeon graph"; return res; }
      if (g.Exits.Count == 0) { res.FailReason = "no exit tiles found"; return res; }
      if (w.PlayerTiles == null || w.PlayerTiles.Count == 0) { res.FailReason = "nobody alive is inside"; return res; }
      foreach (var t in w.PlayerTiles)
        if (t < 0) { res.FailReason = "a player inside isn't on any tile"; return res; }

      var active = w.ActiveRemovedEdges ?? new HashSet<int>();
      var routes = Routes(g, w.PlayerTiles, active);
      int tIdx = ChooseTarget(routes, w.Target, rng);
      // The check above guarantees at least one player, and Routes returns one entry per player,
      // so tIdx is a valid index.
      var tr = routes[tIdx];
      res.TargetIndex = tIdx; res.TargetTile = tr.Tile;
      res.TargetExit = tr.ClosestExit; res.TargetExitHops = tr.ClosestDist;
      // The target's fields are set before this check, so a failed result still reports who was
      // targeted.
      if (tr.ClosestExit < 0) { res.FailReason = "the target can't reach any exit"; return res; }
      bool canDeadEnd = tr.Reachable.Count >= 2;
      if (!canDeadEnd) res.Notes.Add("target can only reach one exit: no dead end, nearby rooms only");

      // Protected: every single-exit route stays open.
      var singleTiles = new HashSet<int>(); var singleEdges = new HashSet<int>();
      Protected(routes, singleTiles, singleEdges);
      if (singleTiles.Count > 0) res.Notes.Add("single-exit route protected (" + singleTiles.Count + " tiles)");

      // Busy tiles and their neighbours are left alone.
      var busy = new HashSet<int>();
      // A busy tile's neighbours are blocked as well as the tile itself.
      foreach (var t in w.BusyTiles) { busy.Add(t); foreach (var n in g.Neighbours(t)) busy.Add(n); }

      int tExit = g.Exits[tr.ClosestExit];
      var hops = g.HopsFromExits();
      var dist = g.Distances(new[] { tr.Tile }, active);
      var exitDist = g.Distances(new[] { tExit }, active);
      var routeSet = new HashSet<int>(tr.RouteTiles);
      var routeEdgeSet = new HashSet<int>(tr.RouteEdges);

      int cap = Math.Max(1, s.ClusterRadius);
      var cand = new List<Cand>();
      for (int t = 0; t < g.TileCount; t++) {
        if (g.IsExit(t) || t == tr.Tile || busy.Contains(t)) continue;
        // A distance below 1 drops rooms the target can't reach. The cap keeps rooms within
        // ClusterRadius hops, and the radius is at least 1.
        if (singleTiles.Contains(t) || dist[t] < 1 || dist[t] > cap) continue;
        bool onRoute = routeSet.Contains(t);
        // A room on the target's route gets a base weight of at least 1, even where the exit-hop
        // table gives 0.
        double b = Math.Max(BaseWeight(hops[t], s), onRoute ? 1.0 : 0.0);
        if (b <= 0) continue;
        // Seen and Eligible run last, after the cheap filters have cut the set down.
        if (w.Seen != null && w.Seen(t)) continue;
        if (!w.Eligible(t)) continue;
        cand.Add(new Cand { Tile = t, Hops = hops[t], TargetHops = dist[t],
          ExitHops = exitDist[t], OnRoute = onRoute,
          NextToExit = g.AreAdjacent(t, tExit), Weight = b * (onRoute ? s.RouteBonus : 1.0) });
      }
      // Sorts by weight, then by closeness to the target's exit (unreachable sorts as 99), then by
      // tile id so the order is stable. Only the top CandidateLimit rooms are kept, and never
      // fewer than one.
      cand = cand.OrderByDescending(c => c.Weight).ThenBy(c => c.ExitHops < 0 ? 99 : c.ExitHops)
                 .ThenBy(c => c.Tile).Take(Math.Max(1, s.CandidateLimit)).ToList();
      res.Candidates = cand.Count;

      var valid = new List<Cand>();
      foreach (var c in cand) {
        bool anyDeadEnd = false;
        foreach (var p in w.PlansFor(c.Tile) ?? new List<SwapPlan>()) {
          double we = ModeWeight(s, p.Mode); if (we <= 0) continue;
          if (p.RemovedEdges.Any(singleEdges.Contains)) continue;       // would seal a protected route
          var rem = With(active, p.RemovedEdges);
          if (!EveryoneReachesAnExit(g, w.PlayerTiles, rem)) continue;
          bool cutsRoute = p.RemovedEdges.Any(routeEdgeSet.Contains);
          // A dead end is only tried when the plan removes edges. It needs the closest exit lost
          // or made at least 2 hops longer.
          int td; bool de = canDeadEnd && p.RemovedEdges.Count > 0
            && DeadEndFor(g, tr, rem, 2, out td);
          // Bonuses are clamped to at least 1, so they can only raise a weight. With weight 2,
          // CutClosestBonus 3 and DifferentPrefabBonus 1.5, the plan weight is 9.
          double pw = we * ((de || cutsRoute) ? Math.Max(1.0, s.CutClosestBonus) : 1.0)
                         * ((p.Mode != SwapMode.SealOnly && !p.OwnPrefab) ? Math.Max(1.0, s.DifferentPrefabBonus) : 1.0);
          c.Plans.Add(p); c.PlanWeights.Add(pw);
          // The room gets the cut bonus if any one of its plans makes a dead end.
          anyDeadEnd |= de;
        }
        if (c.Plans.Count == 0) continue;
        if (anyDeadEnd) c.Weight *= Math.Max(1.0, s.CutClosestBonus);
        if (c.NextToExit) c.Weight *= Math.Max(1.0, s.ExitNeighbourBonus);
        valid.Add(c);
      }
      res.CandidatesWithPlans = valid.Count;
      if (valid.Count == 0) { res.FailReason = "no room within " + cap + " hops of the target has a valid plan"; return res; }

      // Room counts are held to 1..5 with lo ≤ hi. MinRooms 0 and MaxRooms 9 give 1..5. Next's
      // upper bound is exclusive, hence hi + 1.
      int lo = Math.Max(1, Math.Min(5, s.MinRooms));
      int hi = Math.Max(lo, Math.Min(5, s.MaxRooms));
      res.Target = forcedCount > 0 ? Math.Max(1, Math.Min(5, forcedCount)) : rng.Next(lo, hi + 1);

      var byTile = valid.ToDictionary(c => c.Tile);
      Cluster best = null;
      int attempts = Math.Max(1, s.Attempts);
      for (int i = 0; i < attempts; i++) {
        var cl = Grow(g, w, s, rng, valid, byTile, active, res.Target);
        if (cl == null || cl.Rooms.Count == 0) continue;
        Score(g, tr, routes, active, exitDist, tExit, canDeadEnd, cl);
        // The tolerance keeps the earlier cluster when scores tie, so rounding noise can't replace
        // it.
        if (best == null || cl.Score > best.Score + 1e-9) best = cl;
      }
      if (best == null) { res.FailReason = "no compatible cluster of rooms"; return res; }
      res.DeadEnd = best.DeadEnd; res.Unreachable = best.Unreachable; res.Detour = best.Detour;
      res.HasExitNeighbour = best.HasExitNeighbour; res.Score = best.Score;
      for (int i = 0; i < best.Rooms.Count; i++) {
        var c = best.Rooms[i];
        res.Picks.Add(new Pick { Tile = c.Tile, Plan = best.Plans[i], Hops = c.Hops,
          OnRoute = c.OnRoute, CutsClosest = best.DeadEnd, Weight = c.Weight, TargetHops = c.TargetHops });
      }
      // Grow stops when no adjacent room is left, so a cluster can come out smaller than asked.
      if (res.Picks.Count < res.Target) res.Notes.Add("connected cluster of only " + res.Picks.Count + " of " + res.Target + " rooms");
      if (canDeadEnd && !best.DeadEnd) res.Notes.Add("no dead end possible for the target from these rooms");
      return res;
    }

    sealed class Cand {
      public int Tile, Hops, TargetHops, ExitHops; public bool OnRoute, NextToExit; public double Weight;
      public List<SwapPlan> Plans = new List<SwapPlan>(); public List<double> PlanWeights = new List<double>();
    }

    sealed class Cluster {
      public readonly List<Cand> Rooms = new List<Cand>();
      public readonly List<SwapPlan> Plans = new List<SwapPlan>();
      /// <summary>
      /// 99 matches the value used elsewhere for an unreachable exit distance.
      /// </summary>
      public double Score; public bool DeadEnd, Unreachable, HasExitNeighbour; public int Detour = -1, MinExitHops = 99;
    }

    /// <summary>
    /// Grow a connected cluster: seed with a weighted pick, then repeatedly pick
    /// from adjacent rooms that still have a compatible plan. The chosen set
    /// stays connected so a whole patch changes at once instead of just one room.
    /// </summary>
    static Cluster Grow(TileGraph g, PickWorld w, PickSettings s, Random rng, List<Cand> pool,
                        Dictionary<int, Cand> byTile, ICollection<int> active, int target) {
      var cl = new Cluster();
      // Each chosen plan's edges are added, so later plans are tested against the earlier ones as
      // well as the active removals.
      var rem = new HashSet<int>(active);
      var chosen = new HashSet<int>(); var dead = new HashSet<int>();
      var frontier = new List<Cand>(pool);
      while (cl.Rooms.Count < target && frontier.Count > 0) {
        int idx = Draw(frontier.Select(c => c.Weight).ToList(), rng);
        var c = frontier[idx]; frontier.RemoveAt(idx);
        var plan = ChoosePlan(g, w, c, rem, rng);
        // A room with no workable plan is marked dead. Before the first room is placed, the
        // frontier is refilled from the whole pool minus dead rooms, so the seed can be drawn
        // again.
        if (plan == null) { dead.Add(c.Tile); if (cl.Rooms.Count == 0) frontier = pool.Where(x => !dead.Contains(x.Tile)).ToList(); continue; }
        cl.Rooms.Add(c); cl.Plans.Add(plan); chosen.Add(c.Tile);
        foreach (var e in plan.RemovedEdges) rem.Add(e);
        // frontier: eligible pool rooms adjacent to anything chosen
        frontier = new List<Cand>();
        foreach (var t in chosen)
          foreach (var n in g.Neighbours(t)) {
            // A room is listed only once, even when it touches several chosen rooms, so its draw
            // chance isn't multiplied.
            Cand nc; if (!chosen.Contains(n) && !dead.Contains(n) && byTile.TryGetValue(n, out nc) && !frontier.Contains(nc)) frontier.Add(nc);
          }
      }
      return cl;
    }

    /// <summary>Weighted random pick among the room's plans that still leave every player a way to an exit.</summary>
    static SwapPlan ChoosePlan(TileGraph g, PickWorld w, Cand c, HashSet<int> removed, Random rng) {
      // Plans that fail are removed from alive and weights together, keeping the two lists in
      // step. Returns null once every plan has failed.
      var alive = Enumerable.Range(0, c.Plans.Count).ToList();
      var weights = alive.Select(k => c.PlanWeights[k]).ToList();
      while (alive.Count > 0) {
        int idx = Draw(weights, rng);
        var p = c.Plans[alive[idx]];
        var rem = With(removed, p.RemovedEdges);
        if (EveryoneReachesAnExit(g, w.PlayerTiles, rem)) return p;
        alive.RemoveAt(idx); weights.RemoveAt(idx);
      }
      return null;
    }

    /// <summary>
    /// A dead end dominates the score. A lost exit adds 1200, and a detour of 4 adds 1040, with the
    /// detour capped at 10 (1100). Room count and the other terms only rank clusters that are
    /// otherwise alike.
    /// </summary>
    static void Score(TileGraph g, PlayerRoute tr, List<PlayerRoute> routes, ICollection<int> active,
                      int[] fromExit, int exitTile, bool canDeadEnd, Cluster cl) {
      var rem = new HashSet<int>(active);
      foreach (var p in cl.Plans) foreach (var e in p.RemovedEdges) rem.Add(e);

      int td = 0;
      cl.DeadEnd = canDeadEnd && DeadEndFor(g, tr, rem, 2, out td);
      cl.Unreachable = cl.DeadEnd && td < 0;              // closest exit no longer reachable
      cl.Detour = cl.DeadEnd ? td : 0;
      cl.HasExitNeighbour = cl.Rooms.Any(r => g.AreAdjacent(r.Tile, exitTile));
      // Pick never scores an empty cluster, so Min always has rooms to work on.
      cl.MinExitHops = cl.Rooms.Min(r => r.ExitHops < 0 ? 99 : r.ExitHops);
      // Connectivity of the cluster itself: count internal adjacencies.
      int internalAdj = 0;
      for (int i = 0; i < cl.Rooms.Count; i++)
        for (int k = i + 1; k < cl.Rooms.Count; k++)
          if (g.AreAdjacent(cl.Rooms[i].Tile, cl.Rooms[k].Tile)) internalAdj++;
      cl.Score = 0;
      if (cl.DeadEnd) cl.Score += 1000 + (cl.Unreachable ? 200.0 : 10 * Math.Min(td, 10));
      if (cl.HasExitNeighbour) cl.Score += 100;
      // A cluster 2 hops from the target's exit gains 60; 5 hops or more gains nothing.
      cl.Score += 20 * Math.Max(0, 5 - cl.MinExitHops);
      cl.Score += 40 * cl.Rooms.Count;          // connected quarter > single room
      cl.Score += 5 * internalAdj;              // solidifies the blocked area
      cl.Score += 2 * cl.Plans.Count(p => p.Mode != SwapMode.SealOnly && !p.OwnPrefab);
      // The 0.01 factor lets candidate weight settle only near ties.
      cl.Score += 0.01 * cl.Rooms.Sum(r => r.Weight);
    }

    /// <summary>True if the given tiles form one connected group in the graph.</summary>
    public static bool IsConnected(TileGraph g, IList<int> tiles) {
      if (tiles == null || tiles.Count <= 1) return true;
      var set = new HashSet<int>(tiles);
      var seen = new HashSet<int> { tiles[0] };
      var q = new Queue<int>(); q.Enqueue(tiles[0]);
      while (q.Count > 0) {
        int u = q.Dequeue();
        foreach (var n in g.Neighbours(u)) if (set.Contains(n) && seen.Add(n)) q.Enqueue(n);
      }
      // Duplicates in tiles fold into the set, so the counts compare distinct tiles.
      return seen.Count == set.Count;
    }

    public static double ModeWeight(PickSettings s, SwapMode m) {
      int i = (int)m;
      // A mode with no entry weighs 0, and Pick then skips plans of that mode.
      if (s.ModeWeights == null || i >= s.ModeWeights.Length) return 0;
      return Math.Max(0, s.ModeWeights[i]);
    }

    /// <summary>
    /// Negative weights count as 0, and if every weight is 0 the pick is uniform. With {1, 3}, r
    /// falls in [0, 4) and r &lt; 1 picks index 0. The last return covers rounding that leaves r at
    /// the total.
    /// </summary>
    public static int Draw(IList<double> weights, Random rng) {
      double total = 0; foreach (var w in weights) total += Math.Max(0, w);
      if (total <= 0) return rng.Next(weights.Count);
      double r = rng.NextDouble() * total;
      for (int i = 0; i < weights.Count; i++) { r -= Math.Max(0, weights[i]); if (r < 0) return i; }
      return weights.Count - 1;
    }
  }
}
