/*
 * End-to-end tests of each job in the example game: day start and planning, survey counts, the
 * daily event from change to restore, the test modes, forced triggers, restore requests, status
 * output and the safety hooks. Each test builds a fresh world with Game.Start or Game.Landed from
 * an INI-style config text and advances simulated time with Frames or Game.RunUntil. It then
 * checks the state exposed by Director, Api and MatrixState along with the text written to
 * Game.Log.
 */
using System.Linq;
using LeMatrix.Core;
using UnityEngine;
using Xunit;

namespace LeMatrix.Tests
{
    /// <summary>One test a job, each through the program's own joins.</summary>
    public class JobTests
    {
        [Fact]
        public void DayStartReadsTheInteriorAndPlansInTheWindow()
        {
            // A day chance of 100 makes the roll always hit, so the only open question is whether
            // PlannedAt falls inside the 0.3 to 0.5 window.
            var w = Game.Start("[Event]\nDayChancePercent = 100\nWindowStart = 0.3\nWindowEnd = 0.5\n");
            w.Generate();
            Assert.Contains("Day 1234 on Facility (flow Level1Flow, 20 tiles, 24 links), mode Live: roll", Game.Log);
            Assert.True(Director.Today.RollHit);
            Assert.InRange(Director.Today.PlannedAt, 0.3f, 0.5f);

            // Naming the interior in Deny stops the day before any roll.
            Game.Start("[Event]\nDayChancePercent = 100\n[Interiors]\nDeny = Facility\n").Generate();
            Assert.False(Director.Today.Rolled);
            Assert.Contains("no event, interior 'Facility' is in Deny", Game.Log);
        }

        [Fact]
        public void SurveyAndLandingInfoCountTheSwappableRooms()
        {
            Game.Landed("[General]\nMode = Survey\n");
            Frames.Run(4f);
            // Of the 20 tiles, 18 are eligible; the two exit tiles are not.
            Assert.Contains("[Survey] Eligible tiles: 18 of 20. Not eligible: 2 exit tile.", Game.Log);
            Assert.Contains("LeMatrix: Facility has 13 swappable rooms near exits", Game.Log);
            Assert.Contains(Api.Survey(), l => l.StartsWith("Tiles with a SameLinks (corridor) option: 18"));
        }

        [Fact]
        public void DailyEventChangesAClusterUnseenAndRestoresIt()
        {
            var w = Game.Landed("[Event]\nDayChancePercent = 100\nWindowStart = 0.2\nWindowEnd = 0.9\n[Rooms]\nMinRooms = 2\nMaxRooms = 2\n");
            // Moving the day clock just past the planned point starts the event without running
            // through the day.
            w.Day.currentDayTime = Director.Today.PlannedAt * w.Day.totalTime + 1f;
            Game.RunUntil(() => Director.Recs.Count > 0 && Director.Recs.All(r => r.IsCommitted));
            Assert.Contains("Event (daily roll): cluster of", Game.Log);
            var recs = Director.Recs.ToList();
            Assert.True(Picker.IsConnected(Director.View.Graph, recs.Select(r => r.Pick.Tile).ToList()));
            foreach (var r in recs)
            {
                Assert.False(w.Dungeon.AllTiles[r.Pick.Tile].gameObject.activeSelf);
                var l = Director.Local[r.Id];
                // Seal-only plans place no replacement, so only the other modes are checked for
                // the replacement's local position and yaw.
                if (r.Plan.Mode == SwapMode.SealOnly) continue;
                Assert.True(l.Repl.activeInHierarchy);
                Assert.Equal(0, Vector3.Distance(l.Repl.transform.localPosition, Conv.U(r.Plan.Pos)), 3);
                Assert.Equal(0, Yaw.Diff(l.Repl.transform.localRotation.eulerAngles.y, r.Plan.Yaw), 2);
            }
            // Each seal in each prepare message must have exactly one blocker in the scene.
            Assert.Equal(recs.Sum(r => r.Msg.Seals.Count), Game.Blockers(w));
            Game.RunUntil(() => Director.Recs.Count == 0, 60f);
            Frames.Step(0.02f);
            Assert.True(Game.AllBack(w));
            Assert.Contains("Event over: every changed room is back.", Game.Log);
        }

        [Fact]
        public void ModesDryRunPrepareTestAndSurveyChangeNothing()
        {
            // DryRun logs what it would change and leaves the interior untouched.
            var w = Game.Landed("[General]\nMode = DryRun\n");
            Assert.True(Api.Trigger(1));
            Frames.Run(3f);
            Assert.Contains("[DryRun] Would change", Game.Log);
            Assert.True(Game.AllBack(w));

            // PrepareTest builds the change, keeps no record of it, and puts everything back.
            w = Game.Landed("[General]\nMode = PrepareTest\n");
            Assert.True(Api.Trigger(1));
            Frames.Run(2f);
            Assert.Contains("[PrepareTest] Built", Game.Log);
            Assert.Empty(Director.Recs);
            Assert.True(Game.AllBack(w));

            Game.Landed("[General]\nMode = Survey\n");
            Assert.False(Api.Trigger(1));
            Assert.Contains("Last: Trigger refused: Mode is Survey", Api.Status());
        }

        [Fact]
        public void ForcedEventsStartForAPlayerInsideOnly()
        {
            // Landing with inside -1 puts no player in the interior, so the mod is available but a
            // trigger has nobody to build around.
            var w = Game.Landed("", inside: -1);
            Assert.True(Api.Available);
            Assert.False(Api.Trigger(2));
            Assert.Contains("Last: Trigger refused: nobody alive is inside", Api.Status());
            w.Goto(0, 12);
            // After Goto(0, 12), player 0 is inside but player 1 is not, so only the trigger for
            // player 0 goes through.
            Assert.False(Api.TriggerFor(2, 1));
            Assert.Contains("the picked player isn't alive inside", Game.Log);
            Assert.True(Api.TriggerFor(2, 0));
            Assert.NotEmpty(Director.Recs);
        }

        [Fact]
        public void RestoreOnRequestWhenUnseenOrAtOnce()
        {
            var w = Game.Landed();
            var recs = Game.Changed();
            Assert.True(Api.RestoreWhenUnseen());
            // RestoreWhenUnseen brings every RestoreAt forward to now at the latest, which leaves
            // the restore waiting only on the rooms being unseen.
            Assert.All(recs, r => Assert.True(r.RestoreAt <= Time.time));
            Game.RunUntil(() => Director.Recs.Count == 0, 5f);

            Game.Changed();
            // RestoreImmediately drops the records at once; the rooms themselves are checked a
            // frame later.
            Assert.True(Api.RestoreImmediately());
            Assert.Empty(Director.Recs);
            Frames.Step(0.02f);
            Assert.True(Game.AllBack(w));
        }

        [Fact]
        public void StatusLinesAndMatrixStateFollowTheEvent()
        {
            Game.Landed("[Integration]\nShowInPerfWatcher = true\n");
            var recs = Game.Changed();
            Frames.Run(0.3f);
            // With ShowInPerfWatcher on, MatrixState mirrors the running event: every changed room
            // counts as active and none as pending.
            Assert.Equal(recs.Count, MatrixState.Active);
            Assert.Equal(0, MatrixState.Pending);
            Assert.StartsWith("event running (DNC trigger", MatrixState.LastResult);
            var status = Api.Status();
            Assert.Contains(status, l => l.StartsWith(recs[0].Label) && l.Contains(": changed, restore allowed in"));
        }

        [Fact]
        public void SafetyRestoresOnLeavingAndPausesOnTeleports()
        {
            var w = Game.Landed();
            Game.Changed();
            // The ship leaving restores every changed room at once.
            w.Round.ShipLeave();
            Assert.Contains("Restoring every changed room now (ship leaving).", Game.Log);
            Frames.Step(0.02f);
            Assert.True(Game.AllBack(w));

            w = Game.Landed();
            Assert.True(Api.Trigger(1));
            var entrance = Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding);
            // Teleporting a player through the main entrance puts the pending change on hold with
            // the reason "teleport pause".
            entrance.TeleportPlayerClientRpc(1);
            Frames.Run(1.5f);
            Assert.Equal("teleport pause", Director.Recs[0].Waiting);

            w = Game.Landed();
            Game.Changed();
            w.InverseTeleporter.PressTeleportButtonOnLocalClient();
            Assert.Contains("inverse teleporter pressed", Game.Log);
            Frames.Step(0.02f);
            Assert.True(Game.AllBack(w));
            // Once the ship has left, the day counts as ended and further triggers are refused.
            w.Round.ShipHasLeft();
            Assert.True(Director.Today.Ended);
            Assert.False(Api.Trigger(1));
        }
    }
}
