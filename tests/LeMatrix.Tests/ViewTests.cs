/*
 * Builds worlds from ini-style config strings through the Game harness and advances simulated time
 * with Frames.Run. It then asserts on shared static state such as Director.Recs, Screen.Shown and
 * RoomView, after waiting long enough for the per-frame work to run.
 */
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace LeMatrix.Tests
{
    /// <summary>The jobs that follow a change: the ShowRooms view, the aftercare, the prefab rules.</summary>
    public class ViewTests
    {
        /// <summary>
        /// Returns the first drawn overlay entry whose text starts with the prefix, or null if none
        /// does; the trailing space in the "#id " prefixes keeps #1 from matching #12.
        /// </summary>
        static Screen.Drawn Label(string start) => Screen.Shown.FirstOrDefault(d => d.Text != null && d.Text.StartsWith(start));

        [Fact]
        public void ShowRoomsMarksChangedWaitingAndRestoredRooms()
        {
            var w = Game.Landed("[Debug]\nShowRooms = true\n");
            Frames.Run(3.5f);
            Assert.True(Api.Trigger(1));
            Frames.Run(0.3f);
            var rec = Director.Recs[0];
            // The overlay draws from the active camera: one above the room, looking down.
            var cam = new GameObject("Above").AddComponent<Camera>();
            cam.transform.position = w.Centre(rec.Pick.Tile) + new Vector3(0, 30, 0);
            cam.transform.rotation = Quaternion.Euler(90, 0, 0);
            w.Round.activeCamera = cam;
            Frames.Run(0.2f);
            // While the change is pending the room's label is yellow, and once it commits the
            // label turns red.
            Assert.Equal(RoomView.Yellow, Label("#" + rec.Id + " ").Color);
            Game.RunUntil(() => rec.IsCommitted);
            Frames.Run(0.2f);
            Assert.Equal(RoomView.Red, Label("#" + rec.Id + " ").Color);
            Assert.NotNull(Label("LeMatrix 1.0.5, mode Live"));
            Assert.NotNull(Label("LeMatrix: "));
            Assert.True(Api.RestoreImmediately());
            Frames.Run(2f);
            var green = Label("#" + rec.Id + " ");
            // After an immediate restore the label stays on screen, ends in "(restored)" and is
            // green. Only the green channel is compared, because alpha is checked by range
            // instead.
            Assert.EndsWith("(restored)", green.Text);
            Assert.Equal(RoomView.Green.g, green.Color.g);
            Assert.InRange(green.Color.a, 0.7f, 0.9f);

            // PerfWatcher's Day Info panel turns the view on too.
            Game.Landed("[General]\nMode = DryRun\n");
            Frames.Run(0.5f);
            Assert.False(RoomView.On);
            PerfWatcher.Runner.I.Day.Open = true;
            Frames.Run(3.5f);
            Assert.True(RoomView.On);
            Assert.True(RoomView.CandsVisible);
            Assert.NotEmpty(RoomView.Cands);
        }

        [Fact]
        public void AfterAChangeTheNavmeshItemsAndLightsAreLookedAfter()
        {
            // Each navmesh mode gets its own landed world with ModeSealOnly = 0. Off must skip the
            // surface update, Local must take the NavMeshLock once more, and no mode may leave the
            // lock held.
            foreach (var mode in new[] { NavmeshMode.Surface, NavmeshMode.Local, NavmeshMode.Off })
            {
                var w = Game.Landed("[Navmesh]\nMode = " + mode + "\n[Rooms]\nModeSealOnly = 0\n");
                var data = Object.FindObjectsOfType<Unity.AI.Navigation.NavMeshSurface>()[0].navMeshData;
                int taken = PathfindingLib.API.NavMeshLock.Taken;
                var recs = Game.Changed(1);
                Frames.Run(0.1f);
                Assert.Equal(mode == NavmeshMode.Off ? 0 : 1, data.updates);
                Assert.Equal(mode == NavmeshMode.Local ? taken + 1 : taken, PathfindingLib.API.NavMeshLock.Taken);
                Assert.Equal(0, PathfindingLib.API.NavMeshLock.Held);
                if (mode != NavmeshMode.Surface) continue;

                // The replacement copy's light animator is registered while the change stands and
                // removed on restore, leaving 20 animators.
                var copy = Director.Local[recs[0].Id].Repl;
                var light = copy.GetComponentInChildren<Animator>();
                Assert.Contains(light, w.Manager.allPoweredLightsAnimators);
                var item = new GameObject("Item").AddComponent<GrabbableObject>();
                item.transform.position = w.Centre(recs[0].Pick.Tile) + new Vector3(1, 2, 1);
                var enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
                enemy.agent = enemy.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
                enemy.transform.position = w.Centre(recs[0].Pick.Tile) + new Vector3(-1, 2, 1);
                Assert.True(Api.RestoreImmediately());
                Frames.Run(1f);
                // Objects placed two units above the room centre must settle to the centre's
                // height, to three decimal places, after the restore.
                Assert.Equal(w.Centre(recs[0].Pick.Tile).y, item.transform.position.y, 3);
                Assert.True(item.hasHitGround);
                Assert.Equal(w.Centre(recs[0].Pick.Tile).y, enemy.transform.position.y, 3);
                Assert.DoesNotContain(light, w.Manager.allPoweredLightsAnimators);
                Assert.Equal(20, w.Manager.allPoweredLightsAnimators.Count);
            }
        }

        [Fact]
        public void PrefabsWithNetworkOrUnlistedModdedComponentsAreNeverUsed()
        {
            var w = Game.Start("[Event]\nDayChancePercent = 0\n");
            w.Generate();
            // Prefab 0 gets a network component and prefab 1 gets an unlisted component on a
            // doorway child. The catalogue must reject both with these exact reasons, leaving 2 of
            // 4 usable.
            w.Prefabs[0].AddComponent<NetworkObject>();
            w.Prefabs[1].GetComponentsInChildren<Doorway>(true)[0].gameObject.AddComponent<ModdedThing>();
            w.Round.shipHasLanded = true;
            w.Round.inShipPhase = false;
            w.Goto(0, 12);
            var cat = Director.View.GetCatalogue();
            Assert.Equal("network component NetworkObject", cat.Entries[0].Reject);
            Assert.Equal("component LeMatrix.Tests.ModdedThing (LeMatrix.Tests)", cat.Entries[1].Reject);
            Assert.Contains(Api.Survey(), l => l.StartsWith("Candidate prefabs: 2 usable of 4"));
            // Across three rounds, every change must be SealOnly or use a prefab key above 1, so
            // neither rejected prefab is ever picked.
            for (int i = 0; i < 3; i++)
            {
                Game.Changed();
                Assert.All(Director.Recs, r => Assert.True(r.Plan.Mode == Core.SwapMode.SealOnly || r.Plan.PrefabKey > 1));
                Api.RestoreImmediately();
            }
        }
    }
}
