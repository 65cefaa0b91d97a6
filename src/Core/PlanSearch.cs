/*
 * Builds the candidate plans for replacing one room with another prefab, or for sealing one of its
 * doors. For each usable prefab of matching scale, Search pairs every horizontal used door of the
 * room with every horizontal prefab door whose sockets connect. From each pair it derives a yaw
 * and a position that land the prefab door on the room door. TryPlace then matches all the room's
 * doors against that pose and checks tags, drops, extra doors and bounds. Every rejection bumps a
 * counter in the shared SearchStats.
 */
using System;
using System.Collections.Generic;

namespace LeMatrix.Core
{
    public static class PlanSearch
    {
        public static List<SwapPlan> Search(RoomDef room, IList<PrefabDef> prefabs, SearchSettings s, SearchStats stats)
        {
            // A null stats gets a local instance so the counters can be incremented without
            // checks, but the caller then sees none of them.
            if (stats == null) stats = new SearchStats();
            var plans = new List<SwapPlan>();
            // The same pose can be reached from several door pairs, so quantized pose keys ensure
            // each pose goes through TryPlace only once.
            var seen = new HashSet<string>();
            // A room with no used doors yields an empty list, including no seal plans.
            if (room == null || room.Used.Count == 0) return plans;

            foreach (var p in prefabs)
            {
                if (p == null || !p.Usable || p.Doors.Count == 0) continue;
                var isSelf = p.Key == room.PrefabKey;
                // The room's own prefab is a candidate only when rotated self placements are
                // allowed; TryPlace still rejects the unchanged pose.
                if (isSelf && !s.AllowRotatedSelf) continue;
                if (!V3.SameScale(p.Scale, room.Scale, 0.001)) { stats.RejScale++; continue; }
                stats.Prefabs++;

                // When the generator overrides rotation, its setting replaces the prefab's own
                // AllowRotation flag.
                var rotOk = s.GeneratorOverridesRotation ? s.GeneratorAllowsRotation : p.AllowRotation;
                foreach (var u in room.Used)
                {
                    if (!Horizontal(u.Fwd)) continue;
                    foreach (var pd in p.Doors)
                    {
                        if (!Horizontal(pd.Fwd)) continue;
                        if (!s.SocketsConnect(pd.Socket, u.NeighbourSocket)) continue;
                        stats.Anchors++;
                        double yaw;
                        // The raw yaw is the heading difference that turns the prefab door's
                        // forward onto the room door's forward; SnapTo90 either yields a usable
                        // yaw or rejects the pair.
                        if (!Yaw.SnapTo90(Yaw.Heading(u.Fwd) - Yaw.Heading(pd.Fwd), s.RootYaw, s.YawTol, out yaw))
                        { stats.RejRotation++; continue; }
                        // Without rotation permission, only a yaw within YawTol of RootYaw is
                        // accepted.
                        if (!rotOk && Math.Abs(Yaw.Diff(yaw, s.RootYaw)) > s.YawTol) { stats.RejRotation++; continue; }

                        // Solves pos + Rotate(pd.Pos * scale, yaw) = u.Pos, so the scaled and
                        // rotated prefab door sits exactly on the room door.
                        var pos = u.Pos - Yaw.Rotate(V3.Mul(pd.Pos, p.Scale), yaw);
                        // Yaw is rounded to whole units and the position to steps of 0.05; for
                        // example, X = 3.02 gives 60.4 and rounds to 60, while 3.03 rounds to 61.
                        var key = p.Key + "|" + Q(yaw) + "|" + Q(pos.X * 20.0) + "|" + Q(pos.Y * 20.0) + "|" + Q(pos.Z * 20.0);
                        if (!seen.Add(key)) continue;

                        var plan = TryPlace(room, p, yaw, pos, s, stats, isSelf);
                        if (plan != null) { plans.Add(plan); stats.Plans++; }
                    }
                }
            }

            // Seal plans need at least two used doors, so dropping one still leaves another.
            if (s.GenerateSeals && room.Used.Count >= 2)
            {
                foreach (var u in room.Used)
                {
                    if (!u.CanDrop || !u.CanSealSelf) continue;
                    // A SealOnly plan keeps the room's tile, pose and bounds, and drops exactly
                    // one door that may be dropped and can seal itself.
                    var plan = new SwapPlan { Mode = SwapMode.SealOnly, Tile = room.Tile, Pos = room.Pos, Yaw = room.Yaw, NewBounds = room.Bounds };
                    plan.Drop.Add(u.DoorIndex); plan.RemovedEdges.Add(u.Edge);
                    plans.Add(plan); stats.Plans++;
                }
            }
            return plans;
        }

        /// <summary>
        /// Rounds to the nearest integer with halves going up; the 1e-6 lets 2.4999999 round to 3.
        /// </summary>
        private static long Q(double x) { return (long)Math.Floor(x + 0.5 + 1e-6); }

        /// <summary>
        /// Accepts a forward whose Y is under 0.05 and whose horizontal squared length is above
        /// 0.5, which excludes vertical and near-zero vectors.
        /// </summary>
        private static bool Horizontal(V3 f) { return Math.Abs(f.Y) < 0.05 && (f.X * f.X + f.Z * f.Z) > 0.5; }

        private static SwapPlan TryPlace(RoomDef room, PrefabDef p, double yaw, V3 pos, SearchSettings s, SearchStats stats, bool isSelf)
        {
            if (isSelf && V3.Distance(pos, room.Pos) < 0.05 && Math.Abs(Yaw.Diff(yaw, room.Yaw)) < s.YawTol)
            { stats.RejIdentical++; return null; }

            var plan = new SwapPlan { Tile = room.Tile, PrefabKey = p.Key, Yaw = yaw, Pos = pos, OwnPrefab = isSelf };
            // Marks prefab doors already paired, so each one matches at most one room door;
            // matching is first-fit in room.Used order.
            var claimed = new bool[p.Doors.Count];

            foreach (var u in room.Used)
            {
                int hit = -1;
                for (int i = 0; i < p.Doors.Count; i++)
                {
                    if (claimed[i]) continue;
                    var pd = p.Doors[i];
                    if (V3.Distance(Yaw.PlacePoint(pd.Pos, p.Scale, yaw, pos), u.Pos) > s.PosTol) continue;
                    var pf = Yaw.Rotate(pd.Fwd, yaw);
                    // The normalized forwards must point the same way, with their dot product at
                    // least DotTol.
                    if (V3.Dot(pf.Normalized, u.Fwd.Normalized) < s.DotTol) continue;
                    if (!s.SocketsConnect(pd.Socket, u.NeighbourSocket)) continue;
                    hit = i; break;
                }
                if (hit >= 0)
                {
                    claimed[hit] = true;
                    // Each kept pair is stored as room door index, then prefab door index.
                    plan.Keep.Add(new[] { u.DoorIndex, p.Doors[hit].Index });
                }
                else
                {
                    plan.Drop.Add(u.DoorIndex);
                    plan.RemovedEdges.Add(u.Edge);
                }
            }

            // A placement that keeps no door would disconnect the room, so it is rejected without
            // a counter.
            if (plan.Keep.Count == 0) return null;

            foreach (var u in room.Used)
            {
                bool kept = false;
                foreach (var pair in plan.Keep) if (pair[0] == u.DoorIndex) { kept = true; break; }
                if (kept)
                {
                    // Kept doors need tag compatibility with the neighbouring tile, and dropped
                    // doors must allow dropping.
                    if (!s.TilesConnect(p.Key, u.NeighbourTile)) { stats.RejTags++; return null; }
                }
                else if (!u.CanDrop) { stats.RejCannotDrop++; return null; }
            }

            for (int i = 0; i < p.Doors.Count; i++)
            {
                if (claimed[i]) continue;
                // Every prefab door left unmatched must seal itself; those doors are recorded in
                // Extra.
                if (!p.Doors[i].SelfSeal) { stats.RejExtraOpen++; return null; }
                plan.Extra.Add(p.Doors[i].Index);
            }

            plan.NewBounds = Yaw.PlaceBox(p.LocalBounds, p.Scale, yaw, pos);
            plan.OutsideOriginal = !room.Bounds.ContainsBox(plan.NewBounds, s.ContainTol);
            if (plan.OutsideOriginal)
            {
                // The overlap and obstacle checks run only when the new bounds leave the original
                // ones; the room's own tile index is skipped.
                if (s.TileBounds != null)
                    for (int t = 0; t < s.TileBounds.Count; t++)
                        if (t != room.Tile && Box.Overlapping(plan.NewBounds, s.TileBounds[t], s.OverlapThreshold))
                        { stats.RejOverlap++; return null; }

                if (s.Obstacles != null)
                    foreach (var o in s.Obstacles)
                        if (plan.NewBounds.Contains(o) && !room.Bounds.Contains(o)) { stats.RejOverlap++; return null; }

                // This pose passed every other check, so it is counted as both outside and
                // otherwise valid.
                if (s.RequireWithinOriginal) { stats.RejOutside++; stats.OutsideButOtherwiseValid++; return null; }
            }

            // SameLinks when every used door is kept, FewerLinks when some are dropped.
            plan.Mode = plan.Drop.Count == 0 ? SwapMode.SameLinks : SwapMode.FewerLinks;
            return plan;
        }
    }
}
