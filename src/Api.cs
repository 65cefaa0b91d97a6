/*
 * Exposes LeMatrix to outside callers as a static surface that wraps Director. Every entry point
 * catches its own exceptions, so a caller only ever gets false or an error line back, never a
 * throw. The trigger methods clamp the room count, ask Director.CanStart, and only then call
 * Director.StartEvent. Status and Survey answer only on the host. UpdateState copies the current
 * day and record counts into MatrixState, and only does so while the ShowInPerfWatcher config
 * entry is on.
 */
using System;
using LeMatrix.Core;
namespace LeMatrix
{
    public static class Api
    {
        public const int ApiVersion = 1;
        /// <summary>
        /// Uses CanStartIgnoringInside, so this can be true while nobody is inside yet. Any
        /// exception reads as false.
        /// </summary>
        public static bool Available { get { try { string why; return Director.CanStartIgnoringInside(out why); } catch { return false; } } }
        public static bool Trigger(int rooms)
        {
            try
            {
                string err; bool ok;
                // The room count is clamped to 1..5, so 0 becomes 1 and 9 becomes 5. A refusal is
                // written into Today.LastResult through NoteResult, and nothing is started.
                if (!Director.CanStart(out err)) { Director.NoteResult("Trigger refused: " + err); ok = false; } else { ok = Director.StartEvent(Math.Max(1, Math.Min(5, rooms)), "DNC trigger", out err); }
                // RoomView.OnTrigger runs whether or not the event started. It has its own try, so
                // its failure cannot turn a started event into a false result.
                try { RoomView.OnTrigger(); } catch (Exception e) { Safe.Report("Api.Trigger note", e); }
                return ok;
            }
            catch (Exception e) { Safe.Report("Api.Trigger", e); return false; }
        }
        public static bool TriggerFor(int rooms, ulong playerClientId)
        {
            try
            {
                string err; bool ok;
                // Same as Trigger, but the event is aimed at the player with this client id;
                // StartEvent refuses when that player isn't alive inside.
                if (!Director.CanStart(out err)) { Director.NoteResult("Trigger refused: " + err); ok = false; } else { ok = Director.StartEvent(Math.Max(1, Math.Min(5, rooms)), "DNC trigger", playerClientId, out err); }
                try { RoomView.OnTrigger(); } catch (Exception e) { Safe.Report("Api.TriggerFor note", e); }
                return ok;
            }
            catch (Exception e) { Safe.Report("Api.TriggerFor", e); return false; }
        }
        public static bool RestoreWhenUnseen() { try { return Director.RestoreWhenUnseen(); } catch (Exception e) { Safe.Report("Api.RestoreWhenUnseen", e); return false; } }
        public static bool RestoreImmediately() { try { return Director.RestoreImmediately(); } catch (Exception e) { Safe.Report("Api.RestoreImmediately", e); return false; } }
        /// <summary>
        /// On a peer that isn't the host this returns a single line instead of Director's status
        /// list.
        /// </summary>
        public static string[] Status() { try { return Net.IsHost ? Director.Status() : new[] { "LeMatrix: host only" }; } catch (Exception e) { Safe.Report("Api.Status", e); return new[] { "LeMatrix status failed: " + e.Message }; } }
        public static string[] Survey() { try { return Net.IsHost ? Director.RunSurvey(true) : new[] { "LeMatrix: host only" }; } catch (Exception e) { Safe.Report("Api.Survey", e); return new[] { "LeMatrix survey failed: " + e.Message }; } }
        /// <summary>
        /// A missing config entry reads as false, and setting it is then ignored.
        /// </summary>
        public static bool ShowRooms { get { try { return Plugin.ShowRooms != null && Plugin.ShowRooms.Value; } catch { return false; } } set { try { if (Plugin.ShowRooms != null) { Plugin.ShowRooms.Value = value; } } catch (Exception e) { Safe.Report("Api.ShowRooms", e); } } }
        internal static void UpdateState()
        {
            // When the display is off this returns at once, so MatrixState keeps whatever values
            // it last held.
            if (Plugin.ShowInPerfWatcher == null || !Plugin.ShowInPerfWatcher.Value) { return; }
            var d = Director.Today;
            MatrixState.Rolled = d != null && d.RollHit;
            MatrixState.PlannedAt = d != null ? d.PlannedAt : -1f;
            int active = 0, pend = 0;
            // Active counts committed records (Active or RestoreQuerying). Pending counts records
            // that are neither committed nor over: Preparing, Prepared or Querying.
            foreach (var r in Director.Recs) { if (r.IsCommitted) active++; else if (!r.IsOver) pend++; }
            MatrixState.Active = active;
            MatrixState.Pending = pend;
            MatrixState.LastResult = d != null ? d.LastResult : "";
        }
    }
    /// <summary>
    /// A snapshot written only by Api.UpdateState; PlannedAt stays -1 when no event is planned.
    /// </summary>
    public static class MatrixState
    {
        public static bool Rolled;
        public static int Active;
        public static int Pending;
        public static float PlannedAt = -1f;
        public static string LastResult = "";
    }
}
