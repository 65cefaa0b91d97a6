/*
 * Unit tests of the engine-free core on hand-built data: graph distances and paths with cut edges,
 * the picker's exit-route safety and clustering, the plan search over doorway layouts, portal
 * sight, label texts, message byte round trips, tile fingerprints, list parsing and yaw placement.
 * Each test builds its inputs through small static helpers (Line, Seal, Settings, Room, Straight,
 * Corridor), so tile and edge numbers stay fixed and every expected value can be traced by hand.
 * Every Random here is seeded with 1, so picks repeat from run to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LeMatrix.Core;
using Xunit;

namespace LeMatrix.Tests
{
    public class CoreTests
    {
        // 0 - 1 - 2 - 3 - 4 - 5, exits at both ends, and a bypass 1 - 6 - 4.
        static TileGraph Line()
        {
            // Edge indices follow AddEdge order: 0 to 4 are 0-1 up to 4-5, 5 is 1-6 and 6 is 6-4.
            // The removed-edge sets and Seal arguments below name edges by these indices, not by
            // tile pairs.
            var g = new TileGraph(7);
            for (int i = 0; i < 5; i++) g.AddEdge(i, i + 1);
            g.AddEdge(1, 6); g.AddEdge(6, 4);
            g.Exits.Add(0); g.Exits.Add(5);
            return g;
        }

        static SwapPlan Seal(int tile, params int[] edges)
        {
            // A seal-only plan for one room that drops the room's door 0 and removes the given
            // edge indices from the graph.
            var p = new SwapPlan { Mode = SwapMode.SealOnly, Tile = tile };
            p.Drop.Add(0); p.RemovedEdges.AddRange(edges);
            return p;
        }

        [Fact]
        public void TileGraphDistancesAndPathsHonourRemovedEdges()
        {
            var g = Line();
            // From tile 0, tile 4 is 3 hops away by the bypass 0-1-6-4 rather than 4 along the
            // line, and tile 5 is one hop more.
            Assert.Equal(new[] { 0, 1, 2, 3, 3, 4, 2 }, g.Distances(new[] { 0 }));
            Assert.Equal(new List<int> { 2, 1, 0 }, g.ShortestPath(2, 0));
            // Cutting 1-2 sends tile 2 round the far side.
            g.ShortestPath(2, 0, new HashSet<int> { 1 }, out var edges);
            Assert.Equal(new List<int> { 2, 3, 4, 6, 1, 0 }, g.ShortestPath(2, 0, new HashSet<int> { 1 }));
            // The detour 2-3-4-6-1-0 crosses five edges: 2, 3, 6, 5 and 0.
            Assert.Equal(5, edges.Count);
            // With edges 1 and 2 removed, tile 2 has no link left, so tile 0 is unreachable and
            // its distance is -1.
            Assert.Equal(-1, g.Distances(new[] { 2 }, new HashSet<int> { 1, 2 })[0]);
            // The result holds positions in Exits (0 for tile 0, 1 for tile 5), not tile numbers.
            Assert.Equal(new List<int> { 0, 1 }, g.ReachableExits(2));
        }

        [Fact]
        public void PickerProtectsSingleExitRoutesAndRefusesBadPlans()
        {
            var g = Line();
            var routes = Picker.Routes(g, new[] { 2 }, null);
            // The player at tile 2 is 2 hops from tile 0 and 3 from tile 5 (2-3-4-5). Because both
            // exits stay reachable, the route is not single-exit.
            Assert.Equal(0, routes[0].ClosestExit);
            Assert.Equal(2, routes[0].ClosestDist);
            Assert.False(routes[0].SingleExit);

            // With exit 5 cut off (edge 4-5), the player at 2 has one way out, and it is protected.
            var active = new HashSet<int> { 4 };
            // The active set holds edges that are already removed. Removing edge 4 (4-5) leaves
            // tile 0 as the only way out from tile 2.
            Assert.True(Picker.Routes(g, new[] { 2 }, active)[0].SingleExit);
            // Tile 1 lies on the remaining route 2-1-0, so its plan is refused even though the
            // edge it seals (1-6) is off that route.
            Assert.False(Picker.PlanAllowed(g, new[] { 2 }, active, Seal(1, 5), out var why));
            Assert.Equal("room is on a single-exit route", why);
            // Tile 6 is off the route, but its plan removes edge 0 (0-1), which the route crosses.
            Assert.False(Picker.PlanAllowed(g, new[] { 2 }, active, Seal(6, 0), out why));
            Assert.Equal("plan seals a single-exit route", why);
            // A player on tile -1 is refused on that ground alone, with the same plan that passes
            // in the last assertion when the player stands on tile 2.
            Assert.False(Picker.PlanAllowed(g, new[] { -1 }, null, Seal(3, 2), out why));
            Assert.Equal("a player inside isn't on any tile", why);
            // Both ways out of 2 (edges 1-2 and 2-3) gone: nobody may be cut off.
            Assert.False(Picker.PlanAllowed(g, new[] { 2 }, new HashSet<int> { 1 }, Seal(3, 2), out why));
            // Edge 1 is already gone and the plan removes edge 2, which leaves tile 2 with no
            // neighbour at all.
            Assert.Equal("plan would cut a player off from every exit", why);
            // With nothing else removed, cutting 2-3 still leaves the route 2-1-0, so the same
            // plan passes.
            Assert.True(Picker.PlanAllowed(g, new[] { 2 }, null, Seal(3, 2), out why));
        }

        static PickSettings Settings()
        {
            // Setting both MinRooms and MaxRooms to 2 makes every successful pick exactly two
            // rooms.
            return new PickSettings { ExitWeights = new double[] { 0, 20, 8, 3, 1 }, ModeWeights = new double[] { 30, 50, 20 },
                                      RouteBonus = 2, CutClosestBonus = 3, MinRooms = 2, MaxRooms = 2 };
        }

        [Fact]
        public void PickReturnsAConnectedClusterWithADeadEnd()
        {
            var g = Line();
            // Each room can seal its link towards exit 0.
            var edgeToward0 = new Dictionary<int, int> { { 1, 0 }, { 6, 5 }, { 3, 2 }, { 4, 3 } };
            var w = new PickWorld
            {
                Graph = g, PlayerTiles = new[] { 2 },
                PlansFor = t => edgeToward0.ContainsKey(t) ? new List<SwapPlan> { Seal(t, edgeToward0[t]) } : new List<SwapPlan>()
            };
            var res = Picker.Pick(w, Settings(), new Random(1));
            Assert.Null(res.FailReason);
            Assert.Equal(2, res.Picks.Count);
            Assert.True(Picker.IsConnected(g, res.Picks.Select(p => p.Tile).ToList()));
            // Seed 1 fixes which pair comes out. The test expects the pair to be reported as a
            // dead end and to include tile 1, whose plan cuts 0-1 beside the player.
            Assert.True(res.DeadEnd);
            Assert.Contains(res.Picks, p => p.Tile == 1);
        }

        [Fact]
        public void PickFailsWithItsReason()
        {
            var w = new PickWorld { Graph = Line(), PlayerTiles = new[] { 2 }, PlansFor = t => new List<SwapPlan>() };
            // Every tile of this seven-tile graph lies within 6 hops of tile 2, so this failure
            // comes from the empty plan lists alone.
            Assert.Equal("no room within 6 hops of the target has a valid plan", Picker.Pick(w, Settings(), new Random(1)).FailReason);
            w.PlayerTiles = new int[0];
            // With no players the picker gives its own reason, which keeps this case apart from a
            // lack of plans.
            Assert.Equal("nobody alive is inside", Picker.Pick(w, Settings(), new Random(1)).FailReason);
        }

        // Square rooms 10 x 10 with doorways in the middle of their sides.
        static readonly V3 N = new V3(0, 0, 5), E = new V3(5, 0, 0), S = new V3(0, 0, -5), W = new V3(-5, 0, 0);

        static PrefabDef Room(int key, bool selfSeal, params V3[] doors)
        {
            // Every prefab has the same 10 x 4 x 10 hull centred on its origin in x and z. Doors
            // are numbered in argument order, each faces outward from the centre, and all use
            // socket 1.
            var p = new PrefabDef { Key = key, Name = "room" + key, LocalBounds = new Box(new V3(-5, 0, -5), new V3(5, 4, 5)) };
            for (int i = 0; i < doors.Length; i++)
                p.Doors.Add(new DoorDef { Index = i, Pos = doors[i], Fwd = doors[i].Normalized, Socket = 1, SelfSeal = selfSeal });
            return p;
        }

        static RoomDef Straight(bool canDrop)
        {
            // A room on tile 3 built from prefab 0. It uses its north door on edge 7 and its south
            // door on edge 8, and both neighbours use socket 1.
            var r = new RoomDef { Tile = 3, PrefabKey = 0, Bounds = new Box(new V3(-5, 0, -5), new V3(5, 4, 5)) };
            r.Used.Add(new UsedDoor { DoorIndex = 0, Pos = N, Fwd = N.Normalized, NeighbourSocket = 1, Edge = 7, CanDrop = canDrop, CanSealSelf = true });
            r.Used.Add(new UsedDoor { DoorIndex = 1, Pos = S, Fwd = S.Normalized, NeighbourSocket = 1, Edge = 8, CanDrop = canDrop, CanSealSelf = true });
            return r;
        }

        [Fact]
        public void PlanSearchFindsEachKindOfPlanAndCountsRejections()
        {
            var prefabs = new List<PrefabDef> { Room(0, false, N, S), Room(1, true, N, E, S, W), Room(2, true, N, E) };
            var stats = new SearchStats();
            var plans = PlanSearch.Search(Straight(true), prefabs, new SearchSettings(), stats);

            // Prefab 0 is the room's own prefab and survives once, turned 180 degrees. That turn
            // carries the used door 0 (north) onto the prefab's door 1 (south), hence the Keep
            // pair [0, 1]. The search counts exactly one candidate as identical.
            var own = Assert.Single(plans, p => p.PrefabKey == 0);
            Assert.True(own.OwnPrefab);
            Assert.Equal(180, own.Yaw, 6);
            Assert.Equal(SwapMode.SameLinks, own.Mode);
            Assert.Contains(own.Keep, k => k[0] == 0 && k[1] == 1);

            // Prefab 1 has four doors, so it keeps both links and leaves its two spare doors as
            // Extra while staying SameLinks.
            Assert.Contains(plans, p => p.PrefabKey == 1 && p.Mode == SwapMode.SameLinks && p.Keep.Count == 2 && p.Extra.Count == 2);
            // Prefab 2 only has N and E. Turned so that one of them meets a used door, it cannot
            // meet the opposite door too, so it drops one link and becomes FewerLinks.
            var fewer = plans.First(p => p.PrefabKey == 2);
            Assert.Equal(SwapMode.FewerLinks, fewer.Mode);
            Assert.Single(fewer.Drop);
            Assert.Equal(2, plans.Count(p => p.Mode == SwapMode.SealOnly));
            Assert.Equal(1, stats.RejIdentical);

            // A room that may not drop a door, and a prefab of another scale.
            prefabs[2].Scale = new V3(2, 2, 2);
            stats = new SearchStats();
            // Prefab 2, now at scale 2, is rejected once for scale. Prefab 3 has the same corner
            // shape at unit scale and, like every plan that needs a dropped door, is rejected
            // because CanDrop is false.
            plans = PlanSearch.Search(Straight(false), prefabs.Concat(new[] { Room(3, true, N, E) }).ToList(), new SearchSettings(), stats);
            Assert.DoesNotContain(plans, p => p.Mode != SwapMode.SameLinks);
            Assert.True(stats.RejCannotDrop > 0);
            Assert.Equal(1, stats.RejScale);
        }

        static SightWorld Corridor(double secondPortalZ)
        {
            // Three 10 x 4 x 10 tiles lie in a row along x. The first doorway is in the wall x =
            // 10 at z = 5, and the second is in the wall x = 20 at the given z.
            var w = new SightWorld
            {
                Tiles = new[] { new Box(new V3(0, 0, 0), new V3(10, 4, 10)), new Box(new V3(10, 0, 0), new V3(20, 4, 10)), new Box(new V3(20, 0, 0), new V3(30, 4, 10)) }
            };
            w.Portals.Add(SightWorld.MakePortal(0, 1, new V3(10, 0, 5), new V3(0, 0, 1), new V3(0, 1, 0), 2, 3, 0));
            w.Portals.Add(SightWorld.MakePortal(1, 2, new V3(20, 0, secondPortalZ), new V3(0, 0, 1), new V3(0, 1, 0), 2, 3, 0));
            return w;
        }

        [Fact]
        public void SightFollowsDoorwaysAndFallsBackOnBudget()
        {
            var eye = new V3(5, 1.6, 5);
            var seen = new bool[3];
            // The eye stands mid-tile at height 1.6. With the second doorway pushed near the side
            // wall at z = 0.5, no line from the eye through the first doorway reaches it, so tile
            // 2 stays unseen.
            Assert.True(Sight.Seen(Corridor(0.5), eye, false, 10, seen));
            Assert.Equal(new[] { true, true, false }, seen);
            seen = new bool[3];
            // With both doorways at z = 5, a straight line runs down the corridor into tile 2.
            Assert.True(Sight.Seen(Corridor(5), eye, false, 10, seen));
            Assert.True(seen[2]);
            seen = new bool[3];
            // A last argument of 1 leaves too little budget to finish. Seen then returns false and
            // marks every tile seen rather than leaving any out.
            Assert.False(Sight.Seen(Corridor(0.5), eye, false, 10, seen, 1));
            Assert.Equal(new[] { true, true, true }, seen);

            // An eye beside a wall does not see through a far doorway that lies in that wall's plane.
            var w = new SightWorld
            {
                Tiles = new[] { new Box(new V3(0, 0, 0), new V3(10, 4, 10)), new Box(new V3(0, 0, 10), new V3(10, 4, 20)), new Box(new V3(10, 0, 10), new V3(20, 4, 20)) }
            };
            // Tile 1 lies north of tile 0, and tile 2 lies east of tile 1. The first doorway is in
            // the wall z = 10 at x = 5, and the second is in the wall x = 10 at z = 15.
            w.Portals.Add(SightWorld.MakePortal(0, 1, new V3(5, 0, 10), new V3(1, 0, 0), new V3(0, 1, 0), 2, 3, 0));
            w.Portals.Add(SightWorld.MakePortal(1, 2, new V3(10, 0, 15), new V3(0, 0, 1), new V3(0, 1, 0), 2, 3, 0));
            seen = new bool[3];
            // At x = 9.8 the eye is 0.2 from the plane x = 10 that holds the second doorway, so it
            // sees that doorway only edge-on.
            Assert.True(Sight.Seen(w, new V3(9.8, 1.6, 2), false, 10, seen));
            Assert.Equal(new[] { true, true, false }, seen);
        }

        [Fact]
        public void RoomMarksTexts()
        {
            // An active mark appends the restore countdown to the head; a countdown built from
            // 42.1 and 10 prints as 33 s.
            Assert.Equal("#4 FewerLinks -> Hall (restores in 33 s)", RoomMarks.Label(RoomMarks.Head(4, SwapMode.FewerLinks, "Hall"), MarkKind.Active, RoomMarks.Countdown(42.1, 10), null, false));
            // A SealOnly head leaves out the target name, and the cluster name goes in brackets.
            // The dry-run flag and the restored state go together in parentheses.
            Assert.Equal("#5 SealOnly [c] (DryRun, restored)", RoomMarks.Label(RoomMarks.WithCluster(RoomMarks.Head(5, SwapMode.SealOnly, "x"), "c"), MarkKind.Restored, 0, null, true));
            Assert.Equal(0.75, RoomMarks.RestoredAlpha(2.5));
            Assert.StartsWith("LeMatrix: Survey mode", RoomMarks.DayNote(new DayNoteInput { Mode = "Survey", Allowed = false }));
            // The planned point is printed to two decimals, followed by the count of candidates.
            Assert.Equal("LeMatrix: event planned at 0.40, 3 eligible rooms",
                RoomMarks.DayNote(new DayNoteInput { Rolled = true, RollHit = true, PlannedAt = 0.4, Candidates = 3 }));
        }

        [Fact]
        public void MessagesRoundTripAndMalformedOnesAreRefused()
        {
            // Most fields get values other than their defaults, so a field skipped on either write
            // or read would show up after the round trip.
            var m = new PrepareMsg { SwapId = 3, DayKey = 77, Tile = 5, OrigPrefab = "Cross", Mode = SwapMode.FewerLinks, SetIndex = 0, WeightIndex = 2, Prefab = "T", Px = 1.5f, Yaw = 90, Seed = 42 };
            m.Keep.Add(new[] { 0, 1 }); m.Drop.Add(2); m.Extra.Add(3);
            m.Seals.Add(new SealSpec { Tile = 6, Door = 1, Kind = 1, Index = 0, Blocker = "Wall" });
            var w = new ByteWriter(); m.Write(w);
            var back = PrepareMsg.Read(new ByteReader(w.ToArray()));
            Assert.Equal((3, 77, 5, "Cross", SwapMode.FewerLinks, 2, "T", 1.5f, 90f, 42), (back.SwapId, back.DayKey, back.Tile, back.OrigPrefab, back.Mode, back.WeightIndex, back.Prefab, back.Px, back.Yaw, back.Seed));
            Assert.Equal(new[] { 0, 1 }, back.Keep[0]);
            Assert.Equal("Wall", back.Seals[0].Blocker);

            var q = new QueryMsg { QueryId = 9, SwapId = 3, ForRestore = true, Radar = true, Margin = 0.5f, MinX = -1, MaxZ = 4 };
            w = new ByteWriter(); q.Write(w);
            var qb = QueryMsg.Read(new ByteReader(w.ToArray()));
            // Adjacent is never set and must come back false.
            Assert.Equal((9, 3, true, false, true, 0.5f, -1f, 4f), (qb.QueryId, qb.SwapId, qb.ForRestore, qb.Adjacent, qb.Radar, qb.Margin, qb.MinX, qb.MaxZ));

            var bytes = new ByteWriter(); m.Write(bytes);
            var raw = bytes.ToArray();
            // A message one byte short is refused with FormatException.
            Assert.Throws<FormatException>(() => PrepareMsg.Read(new ByteReader(raw.Take(raw.Length - 1).ToArray())));
            // Three int32 fields take 12 bytes, and "Cross" takes a 4-byte length plus 5
            // characters, which puts the mode byte at offset 21.
            raw[12 + 4 + 5] = 3;   // the mode byte after SwapId, DayKey, Tile and "Cross"
            Assert.Throws<FormatException>(() => PrepareMsg.Read(new ByteReader(raw)));
        }

        [Fact]
        public void FingerprintDependsOnOrderNamesAndPositions()
        {
            var names = new[] { "A", "B" };
            var pos = new[] { new V3(0, 0, 0), new V3(10, 0, 0) };
            uint h = Fingerprint.Of(names, pos);
            // Moving a tile by 0.04 keeps the hash, but moving it by 0.2 changes it. Swapping the
            // tile order also changes it, and names are compared with case.
            Assert.Equal(h, Fingerprint.Of(names, new[] { new V3(0.04, 0, 0), new V3(10, 0, 0) }));
            Assert.NotEqual(h, Fingerprint.Of(new[] { "B", "A" }, new[] { pos[1], pos[0] }));
            Assert.NotEqual(h, Fingerprint.Of(names, new[] { new V3(0, 0, 0), new V3(10.2, 0, 0) }));
            Assert.NotEqual(h, Fingerprint.Of(new[] { "A", "b" }, pos));
        }

        [Fact]
        public void ListParseKeepsPositionsAndFallsBack()
        {
            // Commas and spaces both split the list. The unreadable "x" and the negative -1 each
            // become 0 in place, so the 3 stays fourth.
            Assert.Equal(new double[] { 2, 0, 0, 3 }, ListParse.Doubles("2,x,-1 3", null));
            var fallback = new double[] { 1 };
            // Input with no entries gives back the very array passed in as fallback.
            Assert.Same(fallback, ListParse.Doubles(",;", fallback));
            // Names split on semicolons and commas but not on spaces, are upper-cased, and are
            // de-duplicated without regard to case. That leaves FOO BAR and MANSION.
            var names = ListParse.Names("Foo Bar; foo bar,Mansion");
            Assert.Equal(2, names.Count);
            Assert.Contains("FOO BAR", names);
        }

        [Fact]
        public void YawPlacementFollowsUnityRotation()
        {
            // Quaternion.Euler(0, 90, 0) is (0, sin 45, 0, cos 45).
            double s = Math.Sqrt(0.5);
            var f = Frame.FromQuaternion(new V3(1, 0, 0), 0, s, 0, s);
            // ToLocal of world point (2, 0, 0) first removes the frame's offset (1, 0, 0), leaving
            // (1, 0, 0), then undoes the 90 degree turn, giving (0, 0, 1).
            var viaFrame = f.ToLocal(new V3(1, 0, 0) + new V3(1, 0, 0));
            Assert.Equal(0, V3.Distance(viaFrame, new V3(0, 0, 1)), 9);
            Assert.Equal(0, V3.Distance(Yaw.Rotate(new V3(0, 0, 1), 90), new V3(1, 0, 0)), 9);
            // YawOnly accepts this pure yaw quaternion and reads 90 degrees from it.
            Assert.True(Tilt.YawOnly(0, s, 0, s, 0.5, out double yaw));
            Assert.Equal(90, yaw, 9);
            // Scale, then yaw, then position.
            Assert.Equal(0, V3.Distance(Yaw.PlacePoint(new V3(0, 0, 2), new V3(1, 1, 3), 90, new V3(0, 1, 0)), new V3(6, 1, 0)), 9);
            // PlaceBox returns the bounds of the turned box. The turn maps x 0..2 to z -2..0 and z
            // 0..4 to x 0..4, so Max is (4, 1, 0).
            var hull = Yaw.PlaceBox(new Box(new V3(0, 0, 0), new V3(2, 1, 4)), V3.One, 90, V3.Zero);
            Assert.Equal(0, V3.Distance(hull.Max, new V3(4, 1, 0)), 9);
            // 181 is 1 degree from 180, inside the 1.5 tolerance, so it snaps to 180. 135 is 45
            // degrees from both neighbours and does not snap.
            Assert.True(Yaw.SnapTo90(181, 0, 1.5, out double snapped));
            Assert.Equal(180, snapped);
            Assert.False(Yaw.SnapTo90(135, 0, 1.5, out _));
        }
    }
}
