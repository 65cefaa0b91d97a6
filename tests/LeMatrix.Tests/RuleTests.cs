/*
 * Checks on the example interior the rules the jobs depend on: the prefab catalogue and its
 * addressing; the dungeon view's edges, exits, tile lookup, seals and interior filter; room
 * eligibility; the content scan; failed and undone local swaps; sight and radar; the network
 * length check; log buffering by role; and the event schedule. Most tests land with Quiet, so no
 * daily event changes rooms while a rule is probed, and then call the pieces directly through
 * Director.View.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DunGen;
using HarmonyLib;
using LeMatrix.Core;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LeMatrix.Tests
{
    /// <summary>The rules the jobs rest on, on the example's interior.</summary>
    public class RuleTests
    {
        /// <summary>
        /// A day chance of 0 keeps the daily roll from starting an event during these tests.
        /// </summary>
        const string Quiet = "[Event]\nDayChancePercent = 0\n";

        [Fact]
        public void CatalogueAddressesFallbacksAndResolve()
        {
            var w = Game.Landed(Quiet);
            var cat = Director.View.GetCatalogue();
            // Entries are addressed as (set, weight index); the example has one set with four
            // weights.
            Assert.Equal(new[] { (0, 0), (0, 1), (0, 2), (0, 3) }, cat.Entries.Select(e => (e.Set, e.Weight)));
            Assert.Same(w.Prefabs[2], cat.Resolve(0, 2, null));
            // Set -1 returns the fallback passed in, while an unknown set or a weight index past
            // the last returns null.
            Assert.Same(w.Prefabs[1], cat.Resolve(-1, 0, w.Prefabs[1]));
            Assert.Null(cat.Resolve(1, 0, null));
            Assert.Null(cat.Resolve(0, 4, null));
            // Only the wall is listed for the example's socket id, and an unknown id gets an empty
            // list.
            Assert.Equal(new List<GameObject> { w.Wall }, cat.FallbackBlockers(Director.View.Sockets.Id(w.Socket)));
            Assert.Empty(cat.FallbackBlockers(99));
            var extra = cat.For(new GameObject("Loose"));
            // An object outside the catalogue gets the next key, 4, with set -1 and a reason.
            Assert.Equal((4, -1, "no Tile component"), (extra.Key, extra.Set, extra.Reject));
        }

        [Fact]
        public void DungeonViewEdgesExitsTilesSealsAndInteriors()
        {
            var w = Game.Landed(Quiet);
            var v = Director.View;
            for (int i = 0; i < v.Conns.Count; i++)
            {
                // EdgeA[i] holds the view index of connection i's A tile, and EdgeOf maps each
                // connection's B doorway back to i.
                Assert.Equal(v.IndexOf(v.Conns[i].A.Tile), v.Graph.EdgeA[i]);
                Assert.Equal(i, v.EdgeOf[v.Conns[i].B]);
            }
            Assert.Equal(new[] { 0, 19 }, v.Graph.Exits);
            Assert.Equal(new[] { "main entrance", "fire exit 1" }, v.ExitNames);
            // A point 4.9 off tile 7's centre in both x and z still lies in tile 7, while a point
            // 60 behind the origin lies in no tile.
            Assert.Equal(7, v.TileAt(w.Centre(7) + new Vector3(4.9f, 1, -4.9f)));
            Assert.Equal(-1, v.TileAt(new Vector3(0, 0, -60)));

            var d = w.Dungeon.AllTiles[7].AllDoorways[0];
            // Whatever kind and index SealFor draws with a seeded random, ResolveSeal turns them
            // back into the same prefab.
            var s = v.SealFor(d, new System.Random(1));
            Assert.Same(s.Prefab, v.ResolveSeal(d, s.Kind, s.Index));
            d.BlockerPrefabWeights[0].Weight = 0;
            s = v.SealFor(d, null);
            // With the first blocker's weight at 0 and no random, the seal comes out as kind 1,
            // which resolves to the wall.
            Assert.Equal((1, w.Wall), (s.Kind, v.ResolveSeal(d, s.Kind, s.Index)));

            Plugin.InteriorAllow.Value = "Mansion";
            // "Mansion" matches neither the interior nor the flow, while "level1flow" matches the
            // flow name regardless of case.
            Assert.False(v.InteriorAllowed(out var why));
            Assert.Equal("interior 'Facility' (flow Level1Flow) isn't in Allow", why);
            Plugin.InteriorAllow.Value = "level1flow";
            Assert.True(v.InteriorAllowed(out _));

            // Under a turned root the hulls stay in root space, the world ones turn with it.
            w.Dungeon.transform.rotation = Quaternion.Euler(0, 90, 0);
            var turned = DungeonView.Build(w.Dungeon);
            // Tile 7's local hull centre stays at (20, 2, 10) in root space, while its world hull
            // centre is that point carried through the turned root.
            Assert.Equal(0, V3.Distance(turned.LocalBounds[7].Center, new V3(20, 2, 10)), 3);
            Assert.Equal(0, V3.Distance(turned.Bounds[7].Center, Conv.V(w.Dungeon.transform.TransformPoint(new Vector3(20, 2, 10)))), 3);
            Assert.Equal(0, Yaw.Diff(turned.TileYaw[7], w.Dungeon.AllTiles[7].transform.localRotation.eulerAngles.y), 3);
        }

        [Fact]
        public void RoomsIneligibleReasonsAndSealsKeptForTheDoors()
        {
            var w = Game.Landed(Quiet);
            var v = Director.View;
            var scan = ContentScan.Take();
            Assert.Equal("exit tile", Rooms.Ineligible(v, 0, scan));
            Assert.Null(Rooms.Ineligible(v, 7, scan));
            var seals = new Dictionary<Doorway, SealSource>();
            // Describe fills seals for both sides of each used doorway of tile 7, and the seeded
            // random fixes which blocker each side gets.
            var room = Rooms.Describe(v, 7, scan, seals, new System.Random(1));
            Assert.Equal(w.Dungeon.AllTiles[7].UsedDoorways.Count, room.Used.Count);
            Assert.All(room.Used, u => Assert.True(u.CanDrop && u.CanSealSelf));
            Assert.All(w.Dungeon.AllTiles[7].UsedDoorways, d => Assert.True(seals.ContainsKey(d) && seals.ContainsKey(d.ConnectedDoorway)));
            // NeighbourTile is the view index of the tile across each used door.
            Assert.All(room.Used, u => Assert.Equal(v.IndexOf(w.Dungeon.AllTiles[7].AllDoorways[u.DoorIndex].ConnectedDoorway.Tile), u.NeighbourTile));

            // A blocker that carries a network object is refused, so no side can be sealed.
            w.Wall.AddComponent<NetworkObject>();
            // Components caches its verdicts, so the cache is cleared after the wall gains a
            // network object.
            Components.ClearCache();
            room = Rooms.Describe(v, 7, scan, new Dictionary<Doorway, SealSource>(), null);
            // With the wall refused as a blocker, no door may be dropped or sealed from the room's
            // side.
            Assert.All(room.Used, u => Assert.False(u.CanDrop || u.CanSealSelf));

            w.Dungeon.AllTiles[8].transform.localRotation = Quaternion.Euler(10, 0, 0);
            // A 10 degree tilt about x makes tile 8 ineligible; the view is rebuilt first so that
            // it reads the new rotation.
            Assert.Equal("tilted", Rooms.Ineligible(DungeonView.Build(w.Dungeon), 8, scan));
        }

        [Fact]
        public void ContentScanPinsRoomsButNotAtKeptDoors()
        {
            var w = Game.Landed(Quiet);
            var item = new GameObject("Item").AddComponent<GrabbableObject>();
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = "Bolt";
            item.transform.position = w.Centre(7) + new Vector3(1, 0.5f, 1);
            // Position of a doorway of tile 8 that leads somewhere other than tile 7.
            var door = w.Dungeon.AllTiles[8].UsedDoorways.First(d => d.ConnectedDoorway.Tile != w.Dungeon.AllTiles[7]).transform.position;
            new GameObject("Valve").AddComponent<NetworkObject>().transform.position = door;
            var scan = ContentScan.Take();
            // With the second argument true the item inside tile 7 is reported; with false it is
            // not.
            Assert.Equal("item Bolt", scan.Inside(Director.View.Bounds[7], true, null));
            Assert.Null(scan.Inside(Director.View.Bounds[7], false, null));
            // The valve at tile 8's doorway counts only once the hull grows by 0.25, and it is
            // ignored when that doorway's position is passed as kept.
            Assert.Equal("network object Valve", scan.Inside(Director.View.Bounds[8].Expanded(0.25), true, null));
            Assert.Null(scan.Inside(Director.View.Bounds[8].Expanded(0.25), true, new List<Vector3> { door }));
        }

        [Fact]
        public void LocalSwapFailsCleanlyAndUndoesAFailedCommit()
        {
            var w = Game.Landed(Quiet);
            var tile = w.Dungeon.AllTiles[7];
            string result = null;
            var wrong = new LocalSwap(new PrepareMsg { SwapId = 90, Tile = 7, OrigPrefab = tile.Prefab.name, Mode = SwapMode.SameLinks, SetIndex = 0, WeightIndex = 0, Prefab = "Nope" }, Director.View);
            Director.Runner.StartCoroutine(wrong.Prepare((ok, why) => result = why));
            // Set 0, weight 0 resolves to Cross while the message names Nope, so Prepare refuses.
            Assert.Equal("replacement is Cross, host has Nope", result);
            var noDoor = new PrepareMsg { SwapId = 91, Tile = 7, OrigPrefab = tile.Prefab.name, Mode = SwapMode.SealOnly };
            // Tile 7 has no doorway 9.
            noDoor.Seals.Add(new SealSpec { Tile = 7, Door = 9 });
            Director.Runner.StartCoroutine(new LocalSwap(noDoor, Director.View).Prepare((ok, why) => result = why));
            Assert.Equal("seal doorway missing", result);
            Frames.Step(0.02f);
            // Neither failed prepare left a change behind.
            Assert.True(Game.AllBack(w));

            // A seal whose blocker turns out to carry a network object throws mid-commit.
            Plugin.ModeSealOnly.Value = 0;
            // With the SealOnly and SameLinks weights at 0, the trigger can only pick FewerLinks
            // plans.
            Plugin.ModeSameLinks.Value = 0;
            Assert.True(Api.Trigger(1));
            var rec = Director.Recs[0];
            Game.RunUntil(() => rec.LocalReady);
            // Each door object's parent and position are recorded before the commit, so their
            // return can be checked afterwards.
            var doors = w.Dungeon.AllTiles.SelectMany(t => t.UsedDoorways).Select(d => d.UsedDoorPrefabInstance).Distinct()
                .Select(g => (g, g.transform.parent, g.transform.position)).ToList();
            // The wall gains its network object only after the swap has prepared, so the failure
            // happens during the commit.
            w.Wall.AddComponent<NetworkObject>();
            Game.RunUntil(() => rec.IsOver);
            Assert.Contains("commit on the host failed", Game.Log);
            Assert.True(Director.Today.Disabled);
            Frames.Step(0.02f);
            Assert.True(Game.AllBack(w));
            // After the failed commit, each door object is active again under its old parent and
            // within 1e-3 of its old position.
            Assert.All(doors, d => Assert.True(d.g.activeSelf && d.g.transform.parent == d.parent && Vector3.Distance(d.g.transform.position, d.position) < 1e-3f));
        }

        [Fact]
        public void ViewersSeeThroughDoorwaysAndTheRadarOnlyWhileItsScreenIsOn()
        {
            var w = Game.Landed(Quiet);
            var v = Director.View;
            var eyes = new List<Vector3> { w.Centre(12) + new Vector3(0, 1.6f, 0) };
            var seen = Viewers.Seen(v, eyes, false, 0.5f, false, true);
            Assert.True(seen[12]);
            // From the middle of tile 12, the tile itself and every neighbour are seen through
            // doorways, but exit tile 0 is not.
            foreach (int n in v.Graph.Neighbours(12)) Assert.True(seen[n]);
            Assert.False(seen[0]);

            Assert.True(Viewers.RadarRect(true, out _, out _, out _, out _));
            // With the map camera 30 above tile 0, the radar shows it, so tile 0 counts as seen
            // while the radar flag is on.
            w.Round.mapScreen.mapCamera.transform.position = w.Centre(0) + new Vector3(0, 30, 0);
            Assert.True(Viewers.Seen(v, eyes, false, 0.5f, true, true)[0]);
            // Once the screen is off, RadarRect fails and the radar no longer makes tile 0 seen.
            w.Round.mapScreen.SwitchScreenOn(false);
            Assert.False(Viewers.RadarRect(true, out _, out _, out _, out _));
            Assert.False(Viewers.Seen(v, eyes, false, 0.5f, true, true)[0]);
        }

        [Fact]
        public void NetRefusesALengthPrefixOutsideOneByteTo64KiB()
        {
            Game.Landed(Quiet);
            // Receive is private and is reached by reflection.
            var receive = AccessTools.Method(typeof(Net), "Receive");
            var report = Net.Msg(Op.DayReport);
            report.Str("1.0.5"); report.I32(1); report.I32(Director.DayKey); report.I32(20); report.U32(7); report.Bool(true);
            byte[] body = report.ToArray();
            foreach (int n in new[] { 0, 64 * 1024 + 1, body.Length })
            {
                // Each buffer is a 4-byte length from BitConverter followed by the body, padded
                // with zeros up to that length.
                var bytes = BitConverter.GetBytes(n).Concat(body).Concat(new byte[Math.Max(0, n - body.Length)]).ToArray();
                receive.Invoke(null, new object[] { 5UL, new FastBufferReader(bytes) });
                // Only the exact length is accepted and stores client 5's report; both 0 and 64
                // KiB + 1 are refused.
                Assert.Equal(n == body.Length, Director.Reports.ContainsKey(5));
            }
        }

        [Fact]
        public void LogLinesWaitForTheRoleAndAClientDropsThem()
        {
            Game.Start();
            Frames.UnloadAll();
            var host = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            host.Port = 0;
            // L holds this line until the network role is known.
            L.Info("held until the role is known");
            Assert.DoesNotContain("held until", Game.Log);
            host.StartHost();
            L.Flush();
            Assert.Contains("[Info   : LeMatrix] held until the role is known", Game.Log);

            // A client of a bare host that only hands out its id.
            host.Shutdown();
            Frames.UnloadAll();
            // A bare TCP listener acts as the host; all it does is write the 8-byte client id 3.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            client.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            L.Info("dropped on a client");
            // StartClient waits for that id, so it runs on its own thread while the listener
            // answers.
            var join = new System.Threading.Thread(() => client.StartClient());
            join.Start();
            using (var peer = listener.AcceptTcpClient()) { new BinaryWriter(peer.GetStream()).Write(3L); join.Join(); }
            L.Warn("also dropped");
            L.Flush();
            listener.Stop();
            client.Shutdown();
            // As a client, neither the held line nor the later warning is written.
            Assert.DoesNotContain("dropped", Game.Log);
        }

        [Fact]
        public void ScheduleSpendsTheRollAfterTheWindowAndKeepsTheGap()
        {
            var w = Game.Landed("[Event]\nDayChancePercent = 100\nWindowStart = 0.1\nWindowEnd = 0.3\n", inside: -1);
            // At 0.35 of the day the window ending at 0.3 has passed with nobody inside, so the
            // day's roll is spent.
            w.Day.currentDayTime = 0.35f * w.Day.totalTime;
            Frames.Run(0.5f);
            Assert.False(Director.Today.RollHit);
            Assert.Contains("Event dropped: nobody was inside before 0.30 of the day.", Game.Log);

            w = Game.Landed("[Event]\nDayChancePercent = 100\nWindowStart = 0.1\nWindowEnd = 1\nMaxEventsPerDay = 2\n");
            w.Day.currentDayTime = Director.Today.PlannedAt * w.Day.totalTime;
            Game.RunUntil(() => Director.Recs.Count > 0);
            Api.RestoreImmediately();
            Assert.True(Director.Today.RollHit);
            float end = Director.Today.LastEventEnd;
            w.Day.currentDayTime = Director.Today.PlannedAt * w.Day.totalTime;
            Game.RunUntil(() => Director.Recs.Count > 0, 120f);
            // MaxEventsPerDay 2 allows a second event. Even with the clock moved straight to its
            // planned point, it starts only 90 to 91 s after the first one ended.
            Assert.InRange(Time.time - end, 90f, 91f);
        }
    }
}
