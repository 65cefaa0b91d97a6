/*
 * Runs the room-change cycle on every peer. After each level is generated it builds a DungeonView,
 * and on the host it makes a Day and rolls for an event. Update throttles HostTick, which
 * schedules events; StartEvent picks rooms and makes one Rec per room. Step then moves each record
 * through prepare, acknowledgement, unseen hold, client query, commit and later restore. Commits
 * and restores go through the Applies queue and run one per frame. Clients mirror each change as a
 * LocalSwap keyed by swap id, driven by the messages in ClientReceive. All state is static and
 * shared: View, Today, Recs and Local are only meaningful together, and ClearAll resets them as a
 * set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using LeMatrix.Core;
using Unity.Netcode;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace LeMatrix
{
    /// <summary>
    /// Host-side planner and clock. Ticks a few times per second, never per frame.
    /// </summary>
    internal static class Director
    {
        /// <summary>
        /// The dungeon the planner works on; null between levels, and reset to null by ClearAll.
        /// </summary>
        internal static DungeonView View;

        /// <summary>
        /// Holds the round's randomMapSeed (0 if StartOfRound is missing) and is int.MinValue
        /// before any level. Client reports and Prepare messages must carry the same value to be
        /// accepted.
        /// </summary>
        internal static int DayKey = int.MinValue;
        internal static Day Today;

        /// <summary>
        /// The built copies of swaps on this peer, keyed by swap id; used on both host and clients.
        /// An entry stays until it is restored, destroyed or cleared.
        /// </summary>
        internal static readonly Dictionary<int, LocalSwap> Local = new Dictionary<int, LocalSwap>();
        /// <summary>
        /// The host's records for the current event. A non-empty list blocks Schedule and CanStart
        /// from starting another event.
        /// </summary>
        internal static readonly List<Rec> Recs = new List<Rec>();

        /// <summary>
        /// The latest DayReport from each client, kept across levels and cleared only when leaving
        /// the game.
        /// </summary>
        internal static readonly Dictionary<ulong, ClientReport> Reports = new Dictionary<ulong, ClientReport>();
        /// <summary>
        /// When a ReportRequest was last sent to each client, so ClientsOk re-asks a client at most
        /// once every 5 s.
        /// </summary>
        private static readonly Dictionary<ulong, float> _requested = new Dictionary<ulong, float>();
        private static bool _reportDue;
        private static bool _announced;
        private static float _reportAt;

        /// <summary>
        /// Pending commit and restore actions. Update runs at most one per frame, so several
        /// records ready in the same tick are applied on successive frames.
        /// </summary>
        private static readonly Queue<Action> Applies = new Queue<Action>();
        /// <summary>
        /// Seeded from a fresh Guid, so rolls and picks differ between sessions and are independent
        /// of the map seed.
        /// </summary>
        private static readonly Random Rng = new Random(Guid.NewGuid().GetHashCode());
        private static int _nextId = 1;
        private static int _nextQuery = 1;
        private static int _nextEvent = 1;

        private static float _nextTick;
        /// <summary>
        /// CanChange refuses every change until Time.time passes this value.
        /// </summary>
        private static float _pauseUntil;
        /// <summary>
        /// Per-tile visibility, computed at most once per tick: HostTick resets it, CanChange fills
        /// it on demand, and ApplyCommit and ApplyRestore reset it so that they see the current
        /// frame.
        /// </summary>
        private static bool[] _seen;
        /// <summary>
        /// A cached ContentScan that Scan retakes once it is more than 1 s old.
        /// </summary>
        private static ContentScan _scan;
        private static float _scanAt = -10f;
        /// <summary>
        /// Coroutines for local prepares and landing info are started on this object; HostTick
        /// skips the landing info while it is null.
        /// </summary>
        internal static MonoBehaviour Runner;

        // ---------------------------------------------------------------- day

        internal static void OnLevelGenerated()
        {
            // Clearing first undoes any swaps from the previous level and drops their records
            // before a new view exists.
            ClearAll("new level");
            Dungeon d = DungeonView.CurrentDungeon();
            // Without a dungeon, View stays null and the host loop has nothing to do.
            if (d == null) return;
            View = DungeonView.Build(d);
            DayKey = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
            // A client sends its report 1 s after generation; Update only sends it on a
            // client-only peer.
            _reportDue = true;
            _reportAt = Time.time + 1f;
            // Only the host plans; clients keep just the view and DayKey so they can prepare what
            // the host sends.
            if (Net.IsHost) NewDay();
        }

        /// <summary>
        /// Each early return leaves RollHit false, so Schedule never fires that day. The checks run
        /// in order: disabled, Survey mode, interior not allowed, then the roll.
        /// </summary>
        private static void NewDay()
        {
            Day t = new Day { DayKey = DayKey };
            Today = t;
            // Hash and Count are what ClientsOk compares against each client's own fingerprint.
            t.Hash = View.Fingerprint(out t.Count);
            string notAllowed;
            t.Allowed = View.InteriorAllowed(out notAllowed);
            t.NotAllowedWhy = notAllowed;

            RunMode m = Plugin.Mode.Value;
            string where = "Day " + DayKey + " on " + View.Interior + " (flow " + View.FlowName + ", "
                           + View.Tiles.Count + " tiles, " + View.Conns.Count + " links), mode " + m + ": ";
            L.Debug("Day " + DayKey + ": " + View.RootDescription()
                    + (View.RootIssue != null ? " (" + View.RootIssue + ")" : "") + ".");

            // When disabled, InfoDue and SurveyDue also stay false, so nothing runs after landing
            // either.
            if (!Plugin.Enabled.Value) { t.LastResult = "disabled in config"; L.Info(where + "LeMatrix is disabled in config."); return; }

            t.InfoDue = true;
            if (m == RunMode.Survey || Plugin.SurveyOnLoad.Value) t.SurveyDue = true;
            if (m == RunMode.Survey) { t.LastResult = "survey mode (no events)"; L.Info(where + "survey mode, no event today."); return; }
            if (!t.Allowed) { t.LastResult = "no event: " + notAllowed; L.Info(where + "no event, " + notAllowed + "."); return; }

            t.Rolled = true;
            // The roll lies in [0,100) and hits when it is below the chance. At 30%, a roll of
            // 27.4 hits and 30.0 misses; a chance of 0 never hits and 100 always does.
            t.RollValue = Rng.NextDouble() * 100.0;
            t.RollHit = t.RollValue < Plugin.DayChancePercent.Value;
            // PlannedAt is a fraction of the day drawn from the configured window.
            if (t.RollHit) t.PlannedAt = RandomTime(Plugin.WindowStart.Value);

            t.LastResult = t.RollHit ? "event planned at " + t.PlannedAt.ToString("0.00") : "no event today";
            L.Info(where + "roll " + t.RollValue.ToString("0.0") + " vs " + Plugin.DayChancePercent.Value + "% -> "
                   + (t.RollHit ? "event planned at " + t.PlannedAt.ToString("0.00") + " of the day." : "no event."));
            // On a hit the catalogue is built right away and its size and build time are logged.
            if (t.RollHit)
                Safe.Run("catalogue", () => { Catalogue c = View.GetCatalogue(); L.Debug("Catalogue: " + c.Entries.Count + " prefabs in " + c.BuildMs.ToString("0.0") + " ms"); });
        }

        /// <summary>
        /// Returns a fraction of the day. Both ends are clamped to [0,1], the start is the later of
        /// from and WindowStart, and an end before the start collapses onto it. For example, from
        /// 0.7 with a window of 0.3–0.6 gives a=0.7, b=0.7 and returns 0.7; Schedule then drops the
        /// event because 0.7 is past WindowEnd.
        /// </summary>
        private static float RandomTime(float from)
        {
            float a = Mathf.Clamp01(Mathf.Max(from, Plugin.WindowStart.Value));
            float b = Mathf.Clamp01(Plugin.WindowEnd.Value);
            if (b < a) b = a;
            return a + (float)Rng.NextDouble() * (b - a);
        }

        /// <summary>
        /// Reports, _requested and DayKey are left alone, so client reports survive a level change.
        /// Clearing _reportDue cancels a report that hasn't been sent yet.
        /// </summary>
        internal static void ClearAll(string why)
        {
            if (Local.Count > 0 || Recs.Count > 0) L.Debug("Clearing (" + why + ")");
            // Local copies are undone before Recs is emptied, so committed rooms are put back
            // rather than forgotten.
            LocalRestoreAll();
            Recs.Clear();
            Applies.Clear();
            NavUpdater.Clear();
            Holder.Clear();
            Components.ClearCache();
            View = null;
            Today = null;
            _seen = null;
            _scan = null;
            _reportDue = false;
        }

        internal static void LocalRestoreAll()
        {
            foreach (KeyValuePair<int, LocalSwap> kv in Local.ToList())
            {
                LocalSwap l = kv.Value;
                try
                {
                    // Every entry is marked cancelled. A committed one is restored and an
                    // uncommitted one is destroyed; a throw on one entry is reported and the loop
                    // goes on, and Local is emptied at the end either way.
                    l.Cancelled = true;
                    if (l.Committed)
                    {
                        string err = l.Restore();
                        // Restore returns error text when it could not fully undo the change, and
                        // null otherwise.
                        if (err != null) L.Warn("Restore of change #" + kv.Key + " was incomplete: " + err);
                    }
                    else l.Destroy();
                }
                catch (Exception e) { Safe.Report("LocalRestoreAll", e); }
            }
            Local.Clear();
        }

        /// <summary>
        /// Ended stops both Schedule and CanStart for the rest of this day, after everything has
        /// been put back.
        /// </summary>
        internal static void EndOfLevel(string why)
        {
            SafetyRestoreAll(why);
            if (Today != null) Today.Ended = true;
        }

        /// <summary>
        /// The pause can only grow. If a pause runs until 12 and a 1 s teleport arrives at time 10,
        /// the new end of 11 is ignored.
        /// </summary>
        internal static void NoteTeleport(float seconds)
        {
            float until = Time.time + seconds;
            if (until > _pauseUntil) _pauseUntil = until;
        }

        // ---------------------------------------------------------------- host loop

        internal static void Update()
        {
            // Runs every frame on every peer, host and client alike.
            L.Flush();
            Net.EnsureRegistered();

            NetworkManager nm = NetworkManager.Singleton;
            // Outside a running session everything is dropped. Resetting _announced makes the host
            // line print again in the next session.
            if (nm == null || !nm.IsListening || StartOfRound.Instance == null)
            {
                if (View != null || Local.Count > 0 || Recs.Count > 0) ClearAll("left the game");
                Reports.Clear();
                _announced = false;
                return;
            }

            // Once the dungeon object is gone, the view and every record tied to it are cleared.
            if (View != null && View.Dungeon == null) ClearAll("dungeon unloaded");

            // Only client-only peers report to the host, once per due flag, and only while they
            // have a view.
            if (_reportDue && Time.time >= _reportAt && View != null && Net.IsClientOnly)
            { _reportDue = false; SendReport(); }

            // Everything below is host work.
            if (!nm.IsServer) return;

            if (!_announced)
            {
                _announced = true;
                L.Info("LeMatrix " + Plugin.Version + " active on the host: mode " + Plugin.Mode.Value + (Plugin.Enabled.Value ? "" : " (disabled)")
                       + ", day chance " + Plugin.DayChancePercent.Value + "%"
                       + ", rooms " + Plugin.MinRooms.Value + "-" + Plugin.MaxRooms.Value
                       + ", navmesh " + Plugin.Navmesh.Value + ".");
            }

            // _nextTick is set before the tick runs, so ticks come about every 0.25 s even when
            // one fails.
            if (Time.time >= _nextTick) { _nextTick = Time.time + 0.25f; Safe.Run("HostTick", HostTick); }

            // One queued commit or restore per frame.
            if (Applies.Count > 0) Safe.Run("apply", Applies.Dequeue());
        }

        /// <summary>
        /// Runs NavUpdater.Tick once per LateUpdate.
        /// </summary>
        internal static void LateUpdate() { NavUpdater.Tick(); }

        private static void SendReport()
        {
            int n;
            uint h = View.Fingerprint(out n);
            ByteWriter w = Net.Msg(Op.DayReport);
            // The field order here must match the reads in HostReceive's DayReport case.
            w.Str(Plugin.Version); w.I32(Plugin.Protocol); w.I32(DayKey); w.I32(n); w.U32(h); w.Bool(Plugin.Enabled.Value);
            Net.ToHost(w);
        }

        private static void HostTick()
        {
            Day t = Today;
            StartOfRound sor = StartOfRound.Instance;
            if (t == null || View == null || sor == null) return;
            // Dropping the cached visibility makes the first CanChange in this tick recompute it.
            _seen = null;

            // LandedAt is the first tick on which the ship is landed, and stays -1 until then.
            if (sor.shipHasLanded && t.LandedAt < 0f) t.LandedAt = Time.time;

            // The survey runs once, more than 3 s after landing.
            if (t.SurveyDue && t.LandedAt >= 0f && Time.time - t.LandedAt > 3f)
            { t.SurveyDue = false; Safe.Run("Survey", () => RunSurvey(true)); }

            // If Runner is null, InfoDue stays set and the landing info is retried on a later
            // tick.
            if (t.InfoDue && t.LandedAt >= 0f && Time.time - t.LandedAt > 3f && Runner != null)
            { t.InfoDue = false; Runner.StartCoroutine(LandingInfo(View, t)); }

            PruneDisconnected();
            Schedule(t, sor);

            // Each record steps over a snapshot of the list. Records that reach Done or Cancelled
            // are removed right after.
            foreach (Rec r in Recs.ToList()) Safe.Run("Step", () => Step(r));
            Recs.RemoveAll(r => r.IsOver);

            // The event ends on the tick its last record leaves the list.
            if (t.EventRunning && Recs.Count == 0) EventFinished(t);

            Api.UpdateState();
        }

        /// <summary>Drops clients that left the game from everyone's "still pending" lists, or nothing ever happens.</summary>
        private static void PruneDisconnected()
        {
            NetworkManager nm = NetworkManager.Singleton;
            HashSet<ulong> ids = new HashSet<ulong>(nm.ConnectedClientsIds);
            foreach (Rec r in Recs)
            {
                r.AcksPending.RemoveWhere(id => !ids.Contains(id));
                // ulong.MaxValue is kept because it marks a queued apply, not a client.
                r.AnswersPending.RemoveWhere(id => id != ulong.MaxValue && !ids.Contains(id));
            }
        }

        /// <summary>
        /// Starts the day's planned event once its time comes. Anything that stops the event for
        /// good sets RollHit to false; anything worth retrying simply returns and is checked again
        /// next tick.
        /// </summary>
        private static void Schedule(Day t, StartOfRound sor)
        {
            if (t.Ended || t.Disabled || !t.RollHit || t.EventRunning || Recs.Count > 0) return;
            if (!Plugin.Enabled.Value || Plugin.Mode.Value == RunMode.Survey) return;
            if (!sor.shipHasLanded || sor.shipIsLeaving || sor.inShipPhase || TimeOfDay.Instance == null) return;
            if (t.EventsDone >= Plugin.MaxEventsPerDay.Value) return;
            float now = TimeOfDay.Instance.normalizedTimeOfDay;

            // PlannedAt and now are both fractions of the day from normalizedTimeOfDay.
            if (now < t.PlannedAt) return;
            // Past the window the event is given up, and RollHit false keeps it from being
            // retried.
            if (now > Plugin.WindowEnd.Value)
            {
                t.RollHit = false;
                t.LastResult = "dropped: nobody went inside before the window closed";
                L.Info("Event dropped: nobody was inside before " + Plugin.WindowEnd.Value.ToString("0.00") + " of the day.");
                return;
            }
            // A later event waits at least 90 s after the previous one ended.
            if (t.EventsDone > 0 && Time.time - t.LastEventEnd < 90f) return;

            if (InsidePlayerTiles().Count == 0)
            {
                // This message is logged once per day, not every tick.
                if (!t.LoggedWaitingInside)
                {
                    t.LoggedWaitingInside = true;
                    L.Info("Event time reached; waiting for someone to go inside.");
                }
                return;
            }

            string why;
            if (!CanStart(out why))
            {
                if (!t.LoggedClients)
                {
                    t.LoggedClients = true;
                    L.Info("Event can't start yet: " + why);
                }
                // Reasons from ClientsOk all begin with "client", so a client problem is retried
                // each tick. Any other refusal, such as "off for today (...)", drops the event.
                if (why.StartsWith("client")) return;
                t.RollHit = false;
                t.LastResult = "no event: " + why;
                return;
            }
            // Passes 0 as the room count, unlike Api's 1..5.
            if (!StartEvent(0, "daily roll", out why))
            {
                t.RollHit = false;
                t.LastResult = "no event: " + why;
            }
        }

        /// <summary>
        /// Counts the event and, if more are allowed, rolls again. With MaxEventsPerDay 2, the
        /// first finish gives EventsDone 1 and a new roll; the second gives 2, and RollHit is set
        /// to false.
        /// </summary>
        private static void EventFinished(Day t)
        {
            t.EventRunning = false;
            t.EventsDone++;
            t.LastEventEnd = Time.time;
            L.Info("Event over: every changed room is back.");
            // Only days whose opening roll actually ran get extra rolls. A day created while
            // disabled, with events started by Api later, never rerolls.
            if (t.EventsDone < Plugin.MaxEventsPerDay.Value && t.Rolled)
            {
                double roll = Rng.NextDouble() * 100.0;
                t.RollHit = roll < Plugin.DayChancePercent.Value;
                float now = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
                // The new time is drawn from now onward within the window; the 90 s gap is
                // enforced separately by Schedule.
                if (t.RollHit) t.PlannedAt = RandomTime(now);
                L.Info("Extra event roll " + roll.ToString("0.0") + " vs " + Plugin.DayChancePercent.Value + "% -> "
                       + (t.RollHit ? "planned at " + t.PlannedAt.ToString("0.00") + " (at least 90 s from now)." : "no more events today."));
                return;
            }
            t.RollHit = false;
        }

        // ---------------------------------------------------------------- planning

        internal static bool CanStart(out string why)
        {
            why = null;
            StartOfRound sor = StartOfRound.Instance;
            if (!Net.IsHost) { why = "host only"; return false; }
            if (!Plugin.Enabled.Value) { why = "disabled in config"; return false; }
            if (Plugin.Mode.Value == RunMode.Survey) { why = "Mode is Survey"; return false; }
            if (View == null || Today == null || sor == null) { why = "no interior loaded"; return false; }
            if (!sor.shipHasLanded || sor.shipIsLeaving || sor.inShipPhase || Today.Ended)
            { why = "not in a landed round"; return false; }
            if (!Today.Allowed) { why = Today.NotAllowedWhy; return false; }
            if (Today.Disabled) { why = "off for today (" + Today.DisabledWhy + ")"; return false; }
            if (Recs.Count > 0 || Today.EventRunning) { why = "an event is already running"; return false; }
            if (InsidePlayerTiles().Count == 0) { why = "nobody alive is inside"; return false; }
            if (Plugin.Mode.Value == RunMode.Live && !ClientsOk(out why)) return false;
            return true;
        }

        /// <summary>
        /// Unlike CanStart, this does not look at inShipPhase, Today.Disabled, a running event or
        /// who is inside.
        /// </summary>
        internal static bool CanStartIgnoringInside(out string why)
        {
            why = null;
            StartOfRound sor = StartOfRound.Instance;
            if (!Net.IsHost) { why = "host only"; return false; }
            if (!Plugin.Enabled.Value || Plugin.Mode.Value == RunMode.Survey) { why = "disabled or Survey mode"; return false; }
            if (View == null || Today == null || sor == null || !sor.shipHasLanded || sor.shipIsLeaving || Today.Ended)
            { why = "not in a landed round"; return false; }
            if (!Today.Allowed) { why = Today.NotAllowedWhy; return false; }
            if (Plugin.Mode.Value == RunMode.Live && !ClientsOk(out why)) return false;
            return true;
        }

        internal static void NoteResult(string message)
        {
            if (Today != null) Today.LastResult = message;
            L.Info(message);
        }

        /// <summary>
        /// Looks at remote clients in turn and stops at the first problem. Today must be non-null,
        /// which CanStart and Status check before calling this.
        /// </summary>
        internal static bool ClientsOk(out string why)
        {
            why = null;
            foreach (ulong id in Net.RemoteClients())
            {
                ClientReport c;
                if (!Reports.TryGetValue(id, out c) || c.DayKey != Today.DayKey)
                {
                    why = "client " + id + " hasn't reported LeMatrix for today (missing the mod, or still loading)";
                    float at;
                    // A missing or stale report asks that client again at most every 5 s. If asked
                    // at 100.0, ticks up to 105.0 stay silent, and the tick at 105.25 asks again.
                    if (!_requested.TryGetValue(id, out at) || Time.time - at > 5f)
                    {
                        _requested[id] = Time.time;
                        Net.ToClient(id, Net.Msg(Op.ReportRequest));
                    }
                    return false;
                }
                // Version and protocol must match the host's exactly.
                if (c.Version != Plugin.Version || c.Protocol != Plugin.Protocol)
                { why = "client " + id + " has LeMatrix " + c.Version + " (host " + Plugin.Version + ")"; return false; }
                if (!c.Enabled) { why = "LeMatrix is disabled on client " + id; return false; }
                // The client's tile count and fingerprint must equal the host's for today.
                if (c.Count != Today.Count || c.Hash != Today.Hash)
                { why = "client " + id + "'s interior doesn't match the host's (tile fingerprint)"; return false; }
            }
            return true;
        }

        /// <summary>
        /// One entry per alive player inside, so two players in one tile give that tile twice.
        /// </summary>
        internal static List<int> InsidePlayerTiles()
        {
            List<int> r = new List<int>();
            if (View == null) return r;
            foreach (PlayerControllerB p in InsidePlayers())
                r.Add(View.TileAt(p.transform.position));
            return r;
        }

        /// <summary>
        /// Empty when there is no round or no view; only living players with isInsideFactory set
        /// are returned.
        /// </summary>
        internal static List<PlayerControllerB> InsidePlayers()
        {
            List<PlayerControllerB> r = new List<PlayerControllerB>();
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || View == null) return r;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
                if (Viewers.Alive(p) && p.isInsideFactory) r.Add(p);
            return r;
        }

        /// <summary>
        /// The union of edges removed by committed records, leaving out the given one; null leaves
        /// none out.
        /// </summary>
        private static HashSet<int> CommittedEdges(Rec except)
        {
            HashSet<int> s = new HashSet<int>();
            foreach (Rec r in Recs)
                if (r != except && r.IsCommitted) foreach (int e in r.Plan.RemovedEdges) s.Add(e);
            return s;
        }

        /// <summary>
        /// Calls within 1 s of each other share one scan.
        /// </summary>
        private static ContentScan Scan()
        {
            if (_scan == null || Time.time - _scanAt > 1f) { _scan = ContentScan.Take(); _scanAt = Time.time; }
            return _scan;
        }

        /// <summary>
        /// RouteBonus and CutClosestExitBonus are floored at 0, and the prefab and exit-neighbour
        /// bonuses at 1, so a configured 0.5 becomes 1. ModeWeights are ordered SameLinks,
        /// FewerLinks, SealOnly.
        /// </summary>
        private static PickSettings PickSettingsFromConfig()
        {
            return new PickSettings
            {
                ExitWeights = ListParse.Doubles(Plugin.ExitWeights.Value, new double[] { 0, 20, 8, 3, 1, 0, 0 }),
                RouteBonus = Math.Max(0f, Plugin.RouteBonus.Value),
                CutClosestBonus = Math.Max(0f, Plugin.CutClosestExitBonus.Value),
                ModeWeights = new double[] { Plugin.ModeSameLinks.Value, Plugin.ModeFewerLinks.Value, Plugin.ModeSealOnly.Value },
                MinRooms = Plugin.MinRooms.Value,
                MaxRooms = Plugin.MaxRooms.Value,
                CandidateLimit = Plugin.CandidateTiles.Value,
                ClusterRadius = Plugin.ClusterRadius.Value,
                DifferentPrefabBonus = Math.Max(1f, Plugin.DifferentPrefabBonus.Value),
                ExitNeighbourBonus = Math.Max(1f, Plugin.ExitNeighbourBonus.Value)
            };
        }

        // ---------------------------------------------------------------- starting an event

        internal static bool StartEvent(int forcedCount, string source, out string why)
        {
            // ulong.MaxValue stands for no target player.
            return StartEvent(forcedCount, source, ulong.MaxValue, out why);
        }

        /// <summary>
        /// Picks rooms around players inside and creates a record for each pick. It fails without
        /// touching Recs when the target player isn't inside or the picker finds nothing.
        /// </summary>
        internal static bool StartEvent(int forcedCount, string source, ulong targetClient, out string why)
        {
            why = null;
            Stopwatch sw = Stopwatch.StartNew();
            // Exits are refreshed before the graph is used for this pick.
            View.RefreshExits();
            ContentScan scan = Scan();
            List<PlayerControllerB> inside = InsidePlayers();

            int target = -1;
            if (targetClient != ulong.MaxValue)
            {
                // The target is an index into the inside list; -1 lets the picker choose.
                target = inside.FindIndex(p => p.playerClientId == targetClient);
                if (target < 0)
                {
                    why = "the picked player isn't alive inside";
                    Today.LastResult = "no event (" + source + "): " + why;
                    L.Info("Event (" + source + ") not started: " + why + ".");
                    return false;
                }
            }

            bool[] seenNow = null;
            // If the visibility pass throws, seenNow stays null and the Seen predicate reports
            // every tile as unseen.
            try { seenNow = Viewers.Seen(View, Viewers.HostEyes(View), Plugin.AdjacentCountsAsSeen.Value, Plugin.PortalMargin.Value, false, true); }
            catch (Exception e) { Safe.Report("StartEvent seen", e); }

            Catalogue cat = View.GetCatalogue();
            SearchSettings settings = Rooms.Settings(View);
            // seals and rooms are filled during picking and passed on to CreateRec, so each pick
            // reuses its tile's RoomDef and the seal sources already chosen.
            Dictionary<Doorway, SealSource> seals = new Dictionary<Doorway, SealSource>();
            Dictionary<int, RoomDef> rooms = new Dictionary<int, RoomDef>();
            SearchStats stats = new SearchStats();

            PickResult pick = Picker.Pick(new PickWorld
            {
                Graph = View.Graph,
                PlayerTiles = inside.Select(p => View.TileAt(p.transform.position)).ToList(),
                Target = target,
                Seen = t => seenNow != null && t >= 0 && t < seenNow.Length && seenNow[t],
                ActiveRemovedEdges = CommittedEdges(null),
                BusyTiles = new HashSet<int>(Recs.Select(r => r.Pick.Tile)),
                Eligible = t => Rooms.Ineligible(View, t, scan) == null
                                && scan.Inside(View.Bounds[t].Expanded(0.25), true, UsedDoorPositions(t)) == null
                                && Viewers.Occupied(View.Bounds[t]) == null,
                PlansFor = t =>
                {
                    RoomDef room = Rooms.Describe(View, t, scan, seals, Rng);
                    // Each described room is stored by tile so that CreateRec can find the room
                    // that a pick refers to.
                    rooms[t] = room;
                    return PlanSearch.Search(room, cat.Entries.Select(e => e.Def).ToList(), settings, stats);
                }
            }, PickSettingsFromConfig(), Rng, forcedCount);

            double ms = sw.Elapsed.TotalMilliseconds;
            string tag = Plugin.Mode.Value == RunMode.Live ? "" : "[" + Plugin.Mode.Value + "] ";
            // On failure EventRunning stays false and the reason goes to LastResult and the log.
            if (pick.FailReason != null)
            {
                why = pick.FailReason;
                Today.LastResult = "no event (" + source + "): " + why;
                L.Info(tag + "Event (" + source + ") not started: " + why + TargetText(pick, inside)
                       + ". Checked " + pick.Candidates + " rooms near the target, " + pick.CandidatesWithPlans
                       + " had plans; " + ms.ToString("0.0") + " ms.");
                return false;
            }

            // EventRunning is set before any record exists, so Schedule and CanStart are already
            // blocked while records are created.
            Today.EventRunning = true;
            int id = _nextEvent++;
            // "?" when the picker's target index doesn't fall in the inside list.
            string who = pick.TargetIndex >= 0 && pick.TargetIndex < inside.Count ? inside[pick.TargetIndex].playerUsername : "?";
            string deadEnd = pick.DeadEnd
                ? (pick.Unreachable ? "dead end (closest exit cut off)" : "dead end (+" + pick.Detour + " hop detour)")
                : "no dead end";
            string cluster = "event " + id + " around " + who + ", " + deadEnd;
            L.Info(tag + "Event (" + source + "): cluster of " + pick.Picks.Count + " of " + pick.Target + " rooms"
                   + TargetText(pick, inside) + "; " + deadEnd
                   + (pick.HasExitNeighbour ? ", includes the room in front of that exit" : "")
                   + "; from " + pick.CandidatesWithPlans + "/" + pick.Candidates + " candidates, planned in "
                   + ms.ToString("0.0") + " ms"
                   + (pick.Notes.Count > 0 ? " (" + string.Join("; ", pick.Notes) + ")" : "") + ".");

            // Each pick gets its own record; CreateRec may skip a pick or throw, and then that
            // room is simply left out.
            foreach (Pick p in pick.Picks) Safe.Run("CreateRec", () => CreateRec(p, rooms[p.Tile], seals, cluster));

            Today.LastResult = "event running (" + source + ", " + Recs.Count + " rooms)";
            // If no record could be created, the event flag is reset and the start counts as
            // failed.
            if (Recs.Count == 0) { Today.EventRunning = false; why = "no room could be prepared"; return false; }
            return true;
        }

        /// <summary>
        /// Returns an empty string when there is no valid target, and "no exit" when the exit index
        /// is out of range.
        /// </summary>
        private static string TargetText(PickResult pick, List<PlayerControllerB> inside)
        {
            if (pick == null || pick.TargetIndex < 0 || pick.TargetIndex >= inside.Count) return "";
            string exit = pick.TargetExit >= 0 && pick.TargetExit < View.ExitNames.Count ? View.ExitNames[pick.TargetExit] : "no exit";
            return " around " + inside[pick.TargetIndex].playerUsername + " (tile " + pick.TargetTile + ", " + exit + " "
                   + pick.TargetExitHops + " hops away)";
        }

        private static List<Vector3> UsedDoorPositions(int t)
        {
            Tile tile = View.Tiles[t];
            // A destroyed tile yields no door positions.
            if (tile == null) return new List<Vector3>();
            return tile.UsedDoorways.Where(d => d != null).Select(d => d.transform.position).ToList();
        }

        /// <summary>
        /// Builds the PrepareMsg and record for one picked room, then starts preparation on the
        /// clients and the host, depending on the mode.
        /// </summary>
        private static void CreateRec(Pick p, RoomDef room, Dictionary<Doorway, SealSource> seals, string cluster)
        {
            Tile tile = View.Tiles[p.Tile];
            SwapPlan plan = p.Plan;
            Catalogue cat = View.GetCatalogue();
            PrepareMsg msg = new PrepareMsg
            {
                SwapId = _nextId++, DayKey = DayKey, Tile = p.Tile, OrigPrefab = tile.Prefab.name, Mode = plan.Mode, Seed = Rng.Next()
            };
            msg.Drop.AddRange(plan.Drop);

            // A swap needs its replacement prefab to be referable. That works through a set and
            // weight index, or, when the entry has no set, only if it is the tile's own prefab;
            // any other case skips this pick.
            if (plan.Mode != SwapMode.SealOnly)
            {
                CatEntry entry = cat.Entries[plan.PrefabKey];
                if (entry.Set >= 0) { msg.SetIndex = entry.Set; msg.WeightIndex = entry.Weight; }
                else if (entry.Prefab != tile.Prefab)
                {
                    L.Warn("Skipped tile " + p.Tile + ": its replacement can't be referenced.");
                    return;
                }
                msg.Prefab = entry.Prefab.name;
                // Plan values are doubles and are narrowed to float for the message.
                msg.Px = (float)plan.Pos.X;
                msg.Py = (float)plan.Pos.Y;
                msg.Pz = (float)plan.Pos.Z;
                msg.Yaw = (float)plan.Yaw;
                foreach (int[] k in plan.Keep) msg.Keep.Add(new[] { k[0], k[1] });
                msg.Extra.AddRange(plan.Extra);
            }

            // Each dropped door seals the neighbour's connected doorway. In SealOnly mode the tile
            // itself stays, so its own side is sealed too.
            foreach (int door in plan.Drop)
            {
                Doorway own = tile.AllDoorways[door];
                Doorway other = own.ConnectedDoorway;
                AddSeal(msg, other, seals);
                if (plan.Mode == SwapMode.SealOnly) AddSeal(msg, own, seals);
            }

            Rec rec = new Rec
            {
                Id = msg.SwapId, Mode = Plugin.Mode.Value, Pick = p, Plan = plan, Msg = msg, State = RecState.Preparing, Since = Time.time
            };
            // The bounds cover both the old tile and the new prefab, so visibility and occupancy
            // checks guard both shapes.
            rec.Bounds = Box.Union(View.Bounds[p.Tile], View.ToWorld(plan.NewBounds));
            rec.Cluster = cluster ?? "";
            rec.RoomTiles = Viewers.RoomTiles(View, p.Tile, rec.Bounds);
            HashSet<int> dropped = new HashSet<int>(plan.Drop);
            // Doors that stay open are recorded so that the content scan in CanChange does not
            // count them as content.
            foreach (Doorway d in tile.UsedDoorways)
                if (d != null && !dropped.Contains(tile.AllDoorways.IndexOf(d))) rec.KeptDoorPositions.Add(d.transform.position);

            string what = plan.Mode == SwapMode.SealOnly
                ? "seal one link"
                : plan.Mode + " -> " + msg.Prefab + " (yaw " + msg.Yaw.ToString("0") + ", keeps " + plan.Keep.Count
                  + ", seals " + plan.Drop.Count + ", blocks " + plan.Extra.Count + " extra)";
            rec.Label = "#" + rec.Id + " tile " + p.Tile + " " + tile.Prefab.name + ": " + what;
            Recs.Add(rec);

            string tag = rec.Mode == RunMode.Live ? "" : "[" + rec.Mode + "] ";
            L.Info(tag + "Planned " + rec.Label + "; " + p.Hops + " hops from an exit, " + p.TargetHops + " from the target"
                   + (p.OnRoute ? ", on the target's route" : "")
                   + (plan.Mode != SwapMode.SealOnly ? (plan.OwnPrefab ? ", own prefab turned" : ", different prefab") : "") + ".");

            if (rec.Mode == RunMode.Live)
            {
                // In Live mode every current remote client must acknowledge before the record can
                // become Prepared.
                foreach (ulong c in Net.RemoteClients()) rec.AcksPending.Add(c);
                ByteWriter w = Net.Msg(Op.Prepare);
                msg.Write(w);
                Net.ToClients(w);
            }
            // DryRun builds nothing, so LocalReady stays false; Step's DryRun branch does not wait
            // for it.
            if (rec.Mode == RunMode.Live || rec.Mode == RunMode.PrepareTest) StartLocalPrepare(rec);
        }

        /// <summary>
        /// Seal sources are cached per doorway, so a doorway shared by two picks uses the same
        /// blocker. When none can be found it throws, before the record reaches Recs.
        /// </summary>
        private static void AddSeal(PrepareMsg msg, Doorway d, Dictionary<Doorway, SealSource> seals)
        {
            SealSource src;
            if (!seals.TryGetValue(d, out src) || src == null)
            {
                src = View.SealFor(d, Rng);
                seals[d] = src;
            }
            if (src == null) throw new InvalidOperationException("no blocker for a doorway that was marked sealable");
            msg.Seals.Add(new SealSpec
            {
                Tile = View.IndexOf(d.Tile), Door = d.Tile.AllDoorways.IndexOf(d), Kind = src.Kind, Index = src.Index, Blocker = src.Prefab.name
            });
        }

        /// <summary>
        /// The Local entry exists before the coroutine starts. The callback sets LocalReady, or
        /// stores a "host: " NackReason that Step then turns into a cancel.
        /// </summary>
        private static void StartLocalPrepare(Rec r)
        {
            LocalSwap l = new LocalSwap(r.Msg, View);
            Local[r.Id] = l;
            Stopwatch sw = Stopwatch.StartNew();
            Runner.StartCoroutine(l.Prepare((ok, why) =>
            {
                r.LocalReady = ok;
                if (!ok) r.NackReason = "host: " + why;
                L.Debug("Prepared #" + r.Id + " on the host in " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms (" + (ok ? "ok" : why) + ")");
            }));
        }

        // ---------------------------------------------------------------- changing rooms

        private static void Step(Rec r)
        {
            float now = Time.time;
            switch (r.State)
            {
                case RecState.Preparing:
                    // DryRun skips building and acknowledgements entirely.
                    if (r.Mode == RunMode.DryRun) { r.State = RecState.Prepared; r.Since = now; return; }
                    // A single failed prepare, on the host or on any client, cancels the record.
                    if (r.NackReason != null) { Cancel(r, "prepare failed: " + r.NackReason); return; }
                    if (r.LocalReady && r.AcksPending.Count == 0)
                    {
                        // PrepareTest ends after a clean build; the null reason keeps Cancel from
                        // logging a second line.
                        if (r.Mode == RunMode.PrepareTest)
                        {
                            L.Info("[PrepareTest] Built " + r.Label + " hidden on the host without errors; destroying it again.");
                            Cancel(r, null);
                            return;
                        }
                        r.State = RecState.Prepared;
                        r.Since = now;
                        return;
                    }
                    // Since marks entry into Preparing, so a prepare has 10 s to complete.
                    if (now - r.Since > 10f) Cancel(r, "no prepare reply within 10 s");
                    return;

                case RecState.Prepared:
                    // Since is only reset when leaving Preparing, so returning here from a failed
                    // query does not restart the timeout.
                    if (now - r.Since > Plugin.PendingTimeoutSeconds.Value)
                    {
                        Cancel(r, "couldn't change it unseen within " + Plugin.PendingTimeoutSeconds.Value.ToString("0") + " s (last: " + r.Waiting + ")");
                        return;
                    }
                    if (!Hold(r, false)) return;
                    if (r.Mode == RunMode.DryRun)
                    {
                        L.Info("[DryRun] Would change " + r.Label + " now (unseen for " + Plugin.UnseenHoldSeconds.Value.ToString("0.0") + " s).");
                        // DryRun goes to Active without changing anything.
                        Activated(r);
                        return;
                    }
                    Ask(r, false);
                    return;

                case RecState.Querying:
                case RecState.RestoreQuerying:
                {
                    bool restore = r.State == RecState.RestoreQuerying;
                    // ulong.MaxValue means the apply is already queued; wait for it to run.
                    if (r.AnswersPending.Contains(ulong.MaxValue)) return;
                    // A client that sees the room, or a missing answer once 0.5 s have passed,
                    // sends the record back and restarts the hold. With a query at 50.0, the tick
                    // at 50.75 gives up.
                    if (r.AnySeen || now - r.QuerySent > 0.5f)
                    {
                        r.Waiting = r.AnySeen ? "a client can see it" : "client didn't answer in time";
                        r.State = restore ? RecState.Active : RecState.Prepared;
                        r.UnseenSince = -1f;
                        return;
                    }
                    // Once every client has answered clear, the commit or restore is queued.
                    if (r.AnswersPending.Count == 0) Enqueue(r, restore);
                    return;
                }

                case RecState.Active:
                    // A change is not restored before its RestoreAt time.
                    if (now < r.RestoreAt) { r.Waiting = "timer"; return; }
                    if (!Hold(r, true)) return;
                    if (r.Mode == RunMode.DryRun)
                    {
                        L.Info("[DryRun] Would restore " + r.Label + " now, " + (now - r.CommittedAt).ToString("0") + " s after the change.");
                        r.State = RecState.Done;
                        return;
                    }
                    Ask(r, true);
                    return;

                default:
                    return;
            }
        }

        /// <summary>
        /// The room must pass CanChange on consecutive ticks for UnseenHoldSeconds. With a 2 s hold
        /// and the first clear tick at 30.0, the first tick at or after 32.0 returns true; any
        /// failed tick starts over.
        /// </summary>
        private static bool Hold(Rec r, bool restore)
        {
            string why;
            if (!CanChange(r, restore, out why))
            {
                r.UnseenSince = -1f;
                r.Waiting = why;
                return false;
            }
            if (r.UnseenSince < 0f) r.UnseenSince = Time.time;
            r.Waiting = "holding";
            return Time.time - r.UnseenSince >= Plugin.UnseenHoldSeconds.Value;
        }

        private static void Ask(Rec r, bool restore)
        {
            List<ulong> clients = Net.RemoteClients();
            // Without client veto, or with no clients, the record skips the query and queues the
            // apply directly; QueryId is left unchanged.
            if (!Plugin.ClientVeto.Value || clients.Count == 0)
            {
                r.QuerySent = Time.time;
                r.AnySeen = false;
                r.AnswersPending.Clear();
                r.State = restore ? RecState.RestoreQuerying : RecState.Querying;
                Enqueue(r, restore);
                return;
            }
            // A fresh query id means answers to an older query no longer match any record and are
            // ignored.
            r.QueryId = _nextQuery++;
            r.AnswersPending.Clear();
            foreach (ulong c in clients) r.AnswersPending.Add(c);
            r.AnySeen = false;
            r.QuerySent = Time.time;
            r.State = restore ? RecState.RestoreQuerying : RecState.Querying;

            // Clients judge visibility themselves from these bounds and the host's viewer
            // settings.
            QueryMsg q = new QueryMsg
            {
                QueryId = r.QueryId,
                SwapId = r.Id,
                ForRestore = restore,
                Adjacent = Plugin.AdjacentCountsAsSeen.Value,
                Radar = Plugin.RadarCountsAsViewer.Value,
                Margin = Plugin.PortalMargin.Value,
                MinX = (float)r.Bounds.Min.X,
                MinY = (float)r.Bounds.Min.Y,
                MinZ = (float)r.Bounds.Min.Z,
                MaxX = (float)r.Bounds.Max.X,
                MaxY = (float)r.Bounds.Max.Y,
                MaxZ = (float)r.Bounds.Max.Z
            };
            ByteWriter w = Net.Msg(Op.Query);
            q.Write(w);
            Net.ToClients(w);
        }

        /// <summary>
        /// Does nothing while anything is pending, so a record is never queued twice. The
        /// ulong.MaxValue marker stays until the queued action runs.
        /// </summary>
        private static void Enqueue(Rec r, bool restore)
        {
            if (r.AnswersPending.Count > 0) return;
            r.AnswersPending.Add(ulong.MaxValue);
            Applies.Enqueue(() =>
            {
                r.AnswersPending.Remove(ulong.MaxValue);
                if (restore) ApplyRestore(r);
                else ApplyCommit(r);
            });
        }

        /// <summary>
        /// Cheap checks come first: teleport pause, ship state, then whether any of the record's
        /// tiles are seen, then occupancy. A restore stops there; a commit also needs no content in
        /// its bounds and a plan that still suits the current removed edges and player tiles.
        /// </summary>
        internal static bool CanChange(Rec r, bool restore, out string why)
        {
            why = null;
            StartOfRound sor = StartOfRound.Instance;
            if (Time.time < _pauseUntil) { why = "teleport pause"; return false; }
            if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) { why = "ship not landed"; return false; }
            // Computed once per tick and reused by every record checked in that tick.
            if (_seen == null)
                _seen = Viewers.Seen(View, Viewers.HostEyes(View), Plugin.AdjacentCountsAsSeen.Value, Plugin.PortalMargin.Value, Plugin.RadarCountsAsViewer.Value, true);
            foreach (int t in r.RoomTiles)
                if (t >= 0 && t < _seen.Length && _seen[t]) { why = "in view"; return false; }
            string occupied = Viewers.Occupied(r.Bounds);
            if (occupied != null) { why = occupied; return false; }
            if (restore) return true;
            string content = Scan().Inside(r.Bounds.Expanded(0.25), true, r.KeptDoorPositions);
            if (content != null) { why = "has " + content; return false; }
            if (!Picker.PlanAllowed(View.Graph, InsidePlayerTiles(), CommittedEdges(r), r.Plan, out why)) return false;
            return true;
        }

        /// <summary>
        /// The action may run after the record has moved on, for example after a cancel, so
        /// anything not in Querying is ignored.
        /// </summary>
        private static void ApplyCommit(Rec r)
        {
            if (r.State != RecState.Querying) return;
            // A frame or more may have passed since the query, so visibility is checked again
            // before committing.
            _seen = null;
            string why;
            if (!CanChange(r, false, out why))
            {
                r.State = RecState.Prepared;
                r.UnseenSince = -1f;
                r.Waiting = why;
                return;
            }
            LocalSwap l;
            if (!Local.TryGetValue(r.Id, out l) || !l.Ready) { Cancel(r, "host copy isn't ready"); return; }

            // Clients are told to commit before the host commits. If the host then fails, Fail
            // sends RestoreNow so they undo it.
            ByteWriter w = Net.Msg(Op.Commit);
            w.I32(r.Id);
            Net.ToClients(w);
            Stopwatch sw = Stopwatch.StartNew();
            try { l.Commit(); }
            catch (Exception e) { Fail(r, "commit on the host failed: " + e); return; }
            L.Info("Changed " + r.Label + " (" + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms on the host).");
            Activated(r);
        }

        /// <summary>
        /// RestoreAt = now + min + u·(max − min), with max never below min. For min 60, max 120 and
        /// u 0.25, the room may be restored 75 s later.
        /// </summary>
        private static void Activated(Rec r)
        {
            r.State = RecState.Active;
            r.CommittedAt = Time.time;
            float min = Plugin.RestoreMinSeconds.Value;
            float max = Math.Max(min, Plugin.RestoreMaxSeconds.Value);
            r.RestoreAt = Time.time + min + (float)Rng.NextDouble() * (max - min);
            r.UnseenSince = -1f;
        }

        /// <summary>
        /// Applies the queued restore. If the room is in view again the record returns to Active;
        /// otherwise clients are told and the host copy is undone.
        /// </summary>
        private static void ApplyRestore(Rec r)
        {
            if (r.State != RecState.RestoreQuerying) return;
            _seen = null;
            string why;
            if (!CanChange(r, true, out why))
            {
                r.State = RecState.Active;
                r.UnseenSince = -1f;
                r.Waiting = why;
                return;
            }
            ByteWriter w = Net.Msg(Op.Restore);
            w.I32(r.Id);
            Net.ToClients(w);
            LocalSwap l;
            string err = null;
            if (Local.TryGetValue(r.Id, out l))
            {
                err = l.Restore();
                // The record becomes Done even when no local copy exists. An incomplete host
                // restore switches the day off.
                Local.Remove(r.Id);
            }
            r.State = RecState.Done;
            L.Info("Restored " + r.Label + " after " + (Time.time - r.CommittedAt).ToString("0") + " s.");
            if (err != null) DisableDay("restore of #" + r.Id + " was incomplete on the host: " + err);
        }

        /// <summary>
        /// Only Live records were announced to clients, so only they send Cancel. A committed host
        /// copy is restored, and anything else is destroyed.
        /// </summary>
        private static void Cancel(Rec r, string why)
        {
            if (r.Mode == RunMode.Live)
            {
                ByteWriter w = Net.Msg(Op.Cancel);
                w.I32(r.Id);
                Net.ToClients(w);
            }
            LocalSwap l;
            if (Local.TryGetValue(r.Id, out l))
            {
                l.Cancelled = true;
                if (l.Committed) l.Restore(); else l.Destroy();
                Local.Remove(r.Id);
            }
            r.State = RecState.Cancelled;
            if (why != null)
                L.Info((r.Mode == RunMode.Live ? "" : "[" + r.Mode + "] ") + "Dropped " + r.Label + ": " + why + ".");
        }

        /// <summary>
        /// RestoreNow is sent for this id, the host copy is undone, and the rest of the day is
        /// switched off.
        /// </summary>
        private static void Fail(Rec r, string why)
        {
            ByteWriter w = Net.Msg(Op.RestoreNow);
            w.I32(r.Id);
            Net.ToClients(w);
            LocalSwap l;
            if (Local.TryGetValue(r.Id, out l))
            {
                l.Cancelled = true;
                if (l.Committed) l.Restore(); else l.Destroy();
                Local.Remove(r.Id);
            }
            r.State = RecState.Cancelled;
            DisableDay(why);
        }

        /// <summary>
        /// Disabled stops CanStart and Schedule for this day, and every changed room is put back at
        /// once.
        /// </summary>
        internal static void DisableDay(string why)
        {
            if (Today != null)
            {
                Today.Disabled = true;
                Today.DisabledWhy = why;
                Today.LastResult = "off for today: " + why;
            }
            L.Warn("LeMatrix is off for the rest of the day: " + why);
            SafetyRestoreAll("LeMatrix switched off for the day");
        }

        /// <summary>
        /// Clients only undo their own copies. On the host the log says "Would restore" when no
        /// record is Live, and takes its tag from the first record's mode.
        /// </summary>
        internal static void SafetyRestoreAll(string why)
        {
            if (!Net.IsHost) { LocalRestoreAll(); return; }
            bool anyCommitted = Recs.Any(r => r.IsCommitted);
            bool anyLive = Recs.Any(r => r.Mode == RunMode.Live);
            if (Recs.Count > 0)
                L.Info((anyLive ? "" : "[" + Recs[0].Mode + "] ")
                       + (anyCommitted ? (anyLive ? "Restoring" : "Would restore") + " every changed room now (" + why + ")."
                                       : "Dropping pending room changes (" + why + ")."));
            if (anyLive || Local.Count > 0)
            {
                ByteWriter w = Net.Msg(Op.RestoreNow);
                // Id -1 tells clients to undo every copy they hold.
                w.I32(-1);
                Net.ToClients(w);
            }
            LocalRestoreAll();
            foreach (Rec r in Recs) r.State = r.IsCommitted ? RecState.Done : RecState.Cancelled;
            Recs.Clear();
            Applies.Clear();
            // Ending the event here counts it and may roll again; Schedule still won't run while
            // the day is disabled.
            if (Today != null && Today.EventRunning) EventFinished(Today);
        }

        // ---------------------------------------------------------------- messages

        internal static void OnMessage(ulong sender, byte[] bytes)
        {
            // The first byte is the op code; the rest is read by the handlers below.
            ByteReader r = new ByteReader(bytes);
            Op op = (Op)r.U8();
            if (Net.IsHost)
            {
                // The host ignores messages from its own client id, and clients accept messages
                // only from the server.
                if (sender != NetworkManager.ServerClientId) HostReceive(sender, op, r);
            }
            else if (sender == NetworkManager.ServerClientId) ClientReceive(op, r);
        }

        private static Rec Find(int id)
        {
            return Recs.FirstOrDefault(x => x.Id == id);
        }

        private static void HostReceive(ulong sender, Op op, ByteReader r)
        {
            switch (op)
            {
                case Op.DayReport:
                {
                    ClientReport c = new ClientReport
                    {
                        Version = r.Str(), Protocol = r.I32(), DayKey = r.I32(), Count = r.I32(), Hash = r.U32(), Enabled = r.Bool()
                    };
                    Reports[sender] = c;
                    L.Debug("Client " + sender + " reported LeMatrix " + c.Version + ", day " + c.DayKey + ", " + c.Count + " tiles, enabled " + c.Enabled);
                    // A mismatch is only logged here; ClientsOk refuses to start events until the
                    // report matches.
                    if (Today == null || c.DayKey != Today.DayKey || (c.Hash == Today.Hash && c.Count == Today.Count)) return;
                    L.Info("Client " + sender + "'s interior doesn't match the host's (" + c.Count + " vs " + Today.Count
                           + " tiles); LeMatrix stays off while they're connected today.");
                    return;
                }
                case Op.PrepareAck:
                {
                    int id = r.I32();
                    bool ok = r.Bool();
                    string why = r.Str();
                    Rec rec = Find(id);
                    if (rec == null)
                    {
                        // An acknowledgement for an unknown id is answered with Cancel when it
                        // succeeded, so that client drops its copy; a failed one needs nothing.
                        if (!ok) return;
                        ByteWriter w = Net.Msg(Op.Cancel);
                        w.I32(id);
                        Net.ToClient(sender, w);
                        return;
                    }
                    rec.AcksPending.Remove(sender);
                    // Only the first failure reason is kept.
                    if (!ok && rec.NackReason == null) rec.NackReason = "client " + sender + ": " + why;
                    return;
                }
                case Op.Answer:
                {
                    int qid = r.I32();
                    bool clear = r.Bool();
                    // Answers are matched by query id, so answers to older queries find no record.
                    Rec rec = Recs.FirstOrDefault(x => x.QueryId == qid);
                    if (rec == null) return;
                    rec.AnswersPending.Remove(sender);
                    if (!clear) rec.AnySeen = true;
                    return;
                }
                case Op.Error:
                {
                    int id = r.I32();
                    string text = r.Str();
                    L.Warn("Client " + sender + " reported a LeMatrix error on change #" + id + ": " + text);
                    Rec rec = Find(id);
                    // An error on a known record fails it; an unknown id switches the whole day
                    // off.
                    if (rec != null) { Fail(rec, "client " + sender + " error: " + text); return; }
                    DisableDay("client " + sender + " error: " + text);
                    return;
                }
                default:
                    return;
            }
        }

        private static void ClientReceive(Op op, ByteReader r)
        {
            switch (op)
            {
                case Op.ReportRequest:
                    // The report then goes out on the next Update, if this client has a view.
                    _reportDue = true;
                    _reportAt = Time.time;
                    return;

                case Op.Prepare:
                {
                    PrepareMsg msg = PrepareMsg.Read(r);
                    // Each refusal is acknowledged as failed, so the host cancels the record.
                    if (!Plugin.Enabled.Value) { Ack(msg.SwapId, false, "LeMatrix disabled on this client"); return; }
                    if (View == null) { Ack(msg.SwapId, false, "no interior loaded"); return; }
                    if (msg.DayKey != DayKey) { Ack(msg.SwapId, false, "different day"); return; }
                    // A repeated Prepare for an id already held is ignored without an
                    // acknowledgement.
                    if (Local.ContainsKey(msg.SwapId)) return;
                    LocalSwap l = new LocalSwap(msg, View);
                    Local[msg.SwapId] = l;
                    // The acknowledgement goes out when the prepare coroutine finishes, with a
                    // null reason sent as an empty string.
                    Runner.StartCoroutine(l.Prepare((ok, why) => Ack(msg.SwapId, ok, why ?? "")));
                    return;
                }

                case Op.Query:
                {
                    QueryMsg q = QueryMsg.Read(r);
                    bool clear = false;
                    LocalSwap l;
                    // An unknown swap or a missing view answers not clear, which makes the host
                    // back off.
                    if (Local.TryGetValue(q.SwapId, out l) && View != null)
                    {
                        try { clear = Viewers.LocalClear(View, q, l.Msg.Tile); }
                        catch (Exception e)
                        {
                            clear = false;
                            // The error also reaches the host, where it fails the record.
                            SendError(q.SwapId, "query: " + e.Message);
                        }
                    }
                    ByteWriter w = Net.Msg(Op.Answer);
                    w.I32(q.QueryId);
                    w.Bool(clear);
                    Net.ToHost(w);
                    return;
                }

                case Op.Commit:
                {
                    int id = r.I32();
                    LocalSwap l;
                    // Committing something not prepared here is reported as an error instead of
                    // being ignored.
                    if (!Local.TryGetValue(id, out l) || !l.Ready)
                    {
                        SendError(id, "commit for a change this client hasn't prepared");
                        return;
                    }
                    try { l.Commit(); }
                    catch (Exception e)
                    {
                        // A failed commit is put back here and dropped from Local, as RestoreNow
                        // would. The error goes to the host, whose Fail then switches the day off.
                        if (l.Committed) l.Restore(); else l.Destroy();
                        Local.Remove(id);
                        SendError(id, "commit failed: " + e.Message);
                    }
                    return;
                }

                case Op.Restore:
                {
                    int id = r.I32();
                    LocalSwap l;
                    if (!Local.TryGetValue(id, out l)) return;
                    // An uncommitted copy is destroyed instead. An incomplete restore is reported,
                    // and the host then fails it.
                    string err = l.Committed ? l.Restore() : null;
                    if (!l.Committed) l.Destroy();
                    Local.Remove(id);
                    if (err != null) SendError(id, "restore incomplete: " + err);
                    return;
                }

                case Op.RestoreNow:
                {
                    int id = r.I32();
                    // A negative id undoes every local copy.
                    if (id < 0) { LocalRestoreAll(); return; }
                    LocalSwap l;
                    if (!Local.TryGetValue(id, out l)) return;
                    l.Cancelled = true;
                    if (l.Committed) l.Restore(); else l.Destroy();
                    Local.Remove(id);
                    return;
                }

                case Op.Cancel:
                {
                    int id = r.I32();
                    LocalSwap l;
                    if (Local.TryGetValue(id, out l))
                    {
                        l.Cancelled = true;
                        if (l.Committed) l.Restore(); else l.Destroy();
                        Local.Remove(id);
                    }
                    return;
                }

                default:
                    return;
            }
        }

        private static void Ack(int id, bool ok, string why)
        {
            ByteWriter w = Net.Msg(Op.PrepareAck);
            w.I32(id);
            w.Bool(ok);
            w.Str(why);
            Net.ToHost(w);
        }

        private static void SendError(int id, string text)
        {
            ByteWriter w = Net.Msg(Op.Error);
            w.I32(id);
            // Error text is cut to 400 characters.
            w.Str(text.Length > 400 ? text.Substring(0, 400) : text);
            Net.ToHost(w);
        }

        // ---------------------------------------------------------------- survey

        internal static string[] RunSurvey(bool log)
        {
            List<string> l = new List<string>();
            if (View == null) { l.Add("No interior loaded."); return l.ToArray(); }

            Stopwatch sw = Stopwatch.StartNew();
            View.RefreshExits();
            ContentScan scan = ContentScan.Take();
            Catalogue cat = View.GetCatalogue();
            SearchSettings settings = Rooms.Settings(View);
            Dictionary<Doorway, SealSource> seals = new Dictionary<Doorway, SealSource>();
            int[] hops = View.Graph.HopsFromExits(null);
            PickSettings ps = PickSettingsFromConfig();
            string notAllowed;
            bool allowed = View.InteriorAllowed(out notAllowed);
            l.Add("Survey of " + View.Interior + " (flow " + View.FlowName + "): " + View.Tiles.Count + " tiles, "
                  + View.Conns.Count + " links, " + (allowed ? "allowed" : "not allowed (" + notAllowed + ")") + ".");

            int scaled = 0;
            HashSet<string> scales = new HashSet<string>();
            for (int i = 0; i < View.Tiles.Count; i++)
            {
                // A tile counts as scaled when its scale isn't one within 0.001.
                if (View.Tiles[i] != null && !V3.IsOne(View.TileScale[i], 0.001))
                {
                    scaled++;
                    scales.Add(View.TileScale[i].ToString());
                }
            }
            l.Add("Root: " + View.RootDescription() + (View.RootIssue != null ? " (" + View.RootIssue + ")" : "")
                  + "; scaled tiles: " + scaled + (scaled > 0 ? " (" + string.Join(", ", scales) + ")" : "") + ".");
            l.Add("Exits: " + (View.Graph.Exits.Count == 0
                      ? "none found"
                      : string.Join(", ", View.Graph.Exits.Select((tile, i) => View.ExitNames[i] + " in tile " + tile)))
                  + (View.Graph.Exits.Count == 1 ? " (single exit: its route is never touched)" : "") + ".");

            int usable = cat.Entries.Count(e => e.Def.Usable);
            IEnumerable<string> rejected = cat.Entries.Where(e => !e.Def.Usable).GroupBy(e => e.Reject).Select(g => g.Count() + " " + g.Key);
            l.Add("Candidate prefabs: " + usable + " usable of " + cat.Entries.Count
                  + (usable < cat.Entries.Count ? " (rejected: " + string.Join(", ", rejected) + ")" : "")
                  + "; catalogue built in " + cat.BuildMs.ToString("0.0") + " ms.");

            Dictionary<string, int> notEligible = new Dictionary<string, int>();
            List<string> nearBlocked = new List<string>();
            HashSet<int> prefabsUsed = new HashSet<int>();
            int ownOnly = 0;
            SearchStats total = new SearchStats();
            int eligible = 0, withSame = 0, withFewer = 0, sealOnly = 0, nothing = 0;
            List<string> rows = new List<string>();
            double searchMs = 0.0;

            for (int t = 0; t < View.Tiles.Count; t++)
            {
                // The first reason found, from Rooms.Ineligible and then the content scan, is the
                // one counted.
                string why = Rooms.Ineligible(View, t, scan) ?? scan.Inside(View.Bounds[t].Expanded(0.25), true, UsedDoorPositions(t));
                if (why != null)
                {
                    int n;
                    notEligible.TryGetValue(why, out n);
                    notEligible[why] = n + 1;
                    // Up to 16 blocked tiles lying 1 or 2 hops from an exit are listed by name.
                    if (t < hops.Length && hops[t] >= 1 && hops[t] <= 2 && nearBlocked.Count < 16)
                        nearBlocked.Add("tile " + t + " "
                                        + (View.Tiles[t] != null && View.Tiles[t].Prefab != null ? View.Tiles[t].Prefab.name : "?")
                                        + " (" + hops[t] + " hop" + (hops[t] == 1 ? "" : "s") + "): " + why);
                    continue;
                }

                eligible++;
                SearchStats stats = new SearchStats();
                double start = sw.Elapsed.TotalMilliseconds;
                List<SwapPlan> plans = PlanSearch.Search(Rooms.Describe(View, t, scan, seals, null), cat.Entries.Select(e => e.Def).ToList(), settings, stats);
                // Only time spent searching is added up, not the eligibility checks.
                searchMs += sw.Elapsed.TotalMilliseconds - start;
                total.Add(stats);

                int same = plans.Count(p => p.Mode == SwapMode.SameLinks);
                int fewer = plans.Count(p => p.Mode == SwapMode.FewerLinks);
                int seal = plans.Count(p => p.Mode == SwapMode.SealOnly);
                foreach (SwapPlan plan in plans)
                    if (plan.Mode != SwapMode.SealOnly) prefabsUsed.Add(plan.PrefabKey);
                // Counts tiles whose swap plans all use their own prefab turned.
                if (plans.Any(p => p.Mode != SwapMode.SealOnly)
                    && plans.Where(p => p.Mode != SwapMode.SealOnly).All(p => p.OwnPrefab)) ownOnly++;
                if (same > 0) withSame++;
                if (fewer > 0) withFewer++;
                // Tiles with seal plans but no swap plans.
                if (same == 0 && fewer == 0 && seal > 0) sealOnly++;
                if (plans.Count == 0)
                {
                    nothing++;
                    int n;
                    notEligible.TryGetValue("no plan", out n);
                    notEligible["no plan"] = n + 1;
                }

                // The best plan is the non-seal plan with the lowest SwapMode value, then the most
                // kept doors.
                SwapPlan best = plans.Where(p => p.Mode != SwapMode.SealOnly).OrderBy(p => p.Mode).ThenByDescending(p => p.Keep.Count).FirstOrDefault();
                // A negative hop count means no exit can be reached; a base weight of 0 marks the
                // tile as too far.
                string reach = hops[t] < 0
                    ? "unreachable"
                    : hops[t] + " hops" + (Picker.BaseWeight(hops[t], ps) > 0.0 ? "" : " (too far, weight 0)");
                rows.Add("  tile " + t + " " + View.Tiles[t].Prefab.name + ": " + reach + ", SameLinks " + same
                         + ", FewerLinks " + fewer + ", seals " + seal
                         + (best != null ? ", best " + cat.NameOf(best.PrefabKey) + " (" + best.Mode + ")" : ""));
            }

            l.Add("Eligible tiles: " + eligible + " of " + View.Tiles.Count + ". Not eligible: "
                  + (notEligible.Count == 0
                      ? "none"
                      : string.Join(", ", notEligible.OrderByDescending(kv => kv.Value).Select(kv => kv.Value + " " + kv.Key))) + ".");
            l.Add("Tiles with a SameLinks (corridor) option: " + withSame + "; with FewerLinks: " + withFewer
                  + "; seal only: " + sealOnly + "; nothing: " + nothing + ".");
            l.Add("Plan search: " + searchMs.ToString("0.0") + " ms for " + eligible + " tiles (" + total.Anchors
                  + " anchor pairs); rejected: rotation " + total.RejRotation + ", tags " + total.RejTags
                  + ", can't seal " + total.RejCannotDrop + ", open extra doorway " + total.RejExtraOpen
                  + ", outside the room " + total.RejOutside + ", overlap " + total.RejOverlap
                  + ", other scale " + total.RejScale + ".");
            l.Add("Replacement variety: " + prefabsUsed.Count + " distinct prefabs used by plans ("
                  + string.Join(", ", prefabsUsed.Select(k => cat.NameOf(k)).OrderBy(x => x)) + "); "
                  + ownOnly + " eligible rooms can only become their own prefab turned.");
            l.Add(nearBlocked.Count == 0
                ? "Rooms 1-2 hops from an exit: none blocked."
                : "Rooms 1-2 hops from an exit that can't change: " + string.Join("; ", nearBlocked) + ".");
            if (Plugin.RequireWithinOriginalBounds.Value && total.OutsideButOtherwiseValid > 0)
                l.Add("Turning RequireWithinOriginalBounds off would add up to " + total.OutsideButOtherwiseValid + " more options (untested in game).");
            l.AddRange(rows);
            l.Add("Survey took " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms.");

            if (log)
                foreach (string line in l) L.Info("[Survey] " + line);
            return l.ToArray();
        }

        /// <summary>
        /// Counts swappable rooms near exits after landing, without stalling a frame. Setup runs in
        /// one frame, the tile loop yields whenever more than about 4 ms have passed, and the loop
        /// stops if the level or day changes underneath it.
        /// </summary>
        private static IEnumerator LandingInfo(DungeonView v, Day day)
        {
            ContentScan scan = null;
            Catalogue cat = null;
            SearchSettings settings = null;
            int[] hops = null;
            PickSettings ps = null;
            List<PrefabDef> defs = null;
            bool ready = false;
            try
            {
                v.RefreshExits();
                scan = ContentScan.Take();
                cat = v.GetCatalogue();
                defs = cat.Entries.Select(e => e.Def).ToList();
                settings = Rooms.Settings(v);
                hops = v.Graph.HopsFromExits(null);
                ps = PickSettingsFromConfig();
                ready = true;
            }
            catch (Exception e) { Safe.Report("LandingInfo setup", e); }
            // A failed setup ends the coroutine without logging a summary.
            if (!ready) yield break;
            yield return null;

            Dictionary<Doorway, SealSource> seals = new Dictionary<Doorway, SealSource>();
            int swappable = 0;
            int corridor = 0;
            int eligible = 0;
            Stopwatch budget = Stopwatch.StartNew();
            for (int t = 0; t < v.Tiles.Count; t++)
            {
                // A new level or a cleared day makes this count stale, so it stops.
                if (View != v || Today != day) yield break;
                try
                {
                    // Only tiles with a positive exit weight that pass Rooms.Ineligible are
                    // searched; the content scan is not applied here.
                    if (t < hops.Length && Picker.BaseWeight(hops[t], ps) > 0.0 && Rooms.Ineligible(v, t, scan) == null)
                    {
                        eligible++;
                        List<SwapPlan> plans = PlanSearch.Search(Rooms.Describe(v, t, scan, seals, null), defs, settings, new SearchStats());
                        if (plans.Count > 0) swappable++;
                        if (plans.Any(pl => pl.Mode == SwapMode.SameLinks)) corridor++;
                    }
                }
                catch (Exception e) { Safe.Report("LandingInfo tile", e); }
                if (budget.Elapsed.TotalMilliseconds > 4.0)
                {
                    yield return null;
                    budget.Reset();
                    budget.Start();
                }
            }

            string extra = "";
            if (v.RootIssue != null) extra += "; " + v.RootIssue;
            else if (v.Root.TiltDegrees() > 0.5)
                extra += "; dungeon root tilted " + v.Root.TiltDegrees().ToString("0.0") + " degrees (handled)";
            int scaled = 0;
            for (int i = 0; i < v.TileScale.Length; i++)
                if (v.Tiles[i] != null && !V3.IsOne(v.TileScale[i], 0.001)) scaled++;
            if (scaled > 0) extra += "; " + scaled + " tiles scaled";
            if (!day.Allowed) extra += "; interior not in Allow, no events here";
            L.Info("LeMatrix: " + v.Interior + " has " + swappable + " swappable rooms near exits (" + corridor + " with corridor swaps)" + extra + ".");
        }

        // ---------------------------------------------------------------- target discovery

        internal static List<int> CandidateTiles()
        {
            List<int> r = new List<int>();
            if (View == null) return r;
            View.RefreshExits();
            ContentScan scan = ContentScan.Take();
            List<PrefabDef> defs = View.GetCatalogue().Entries.Select(e => e.Def).ToList();
            SearchSettings settings = Rooms.Settings(View);
            Dictionary<Doorway, SealSource> seals = new Dictionary<Doorway, SealSource>();
            int[] hops = View.Graph.HopsFromExits(null);
            PickSettings ps = PickSettingsFromConfig();
            for (int t = 0; t < View.Tiles.Count; t++)
            {
                if (t >= hops.Length || Picker.BaseWeight(hops[t], ps) <= 0.0) continue;
                if ((Rooms.Ineligible(View, t, scan) ?? scan.Inside(View.Bounds[t].Expanded(0.25), true, UsedDoorPositions(t))) == null
                    && PlanSearch.Search(Rooms.Describe(View, t, scan, seals, null), defs, settings, new SearchStats()).Count > 0)
                    r.Add(t);
            }
            return r;
        }

        // ---------------------------------------------------------------- status

        internal static string[] Status()
        {
            List<string> l = new List<string>();
            l.Add("LeMatrix " + Plugin.Version + ", mode " + Plugin.Mode.Value + (Plugin.Enabled.Value ? "" : " (disabled)")
                  + (Net.IsHost ? "" : ", not the host"));
            if (View == null) { l.Add("No interior loaded."); return l.ToArray(); }
            l.Add("Interior: " + View.Interior + " (flow " + View.FlowName + "), " + View.Tiles.Count + " tiles.");

            Day t = Today;
            // Without a Day, only the version and interior lines are returned.
            if (t == null) return l.ToArray();
            if (!t.Allowed) l.Add("Not allowed here: " + t.NotAllowedWhy);
            if (t.Rolled)
            {
                l.Add("Roll " + t.RollValue.ToString("0.0") + " vs " + Plugin.DayChancePercent.Value + "%"
                      + (t.RollHit ? ", event planned at " + t.PlannedAt.ToString("0.00") : ", no event")
                      + (TimeOfDay.Instance != null ? " (now " + TimeOfDay.Instance.normalizedTimeOfDay.ToString("0.00") + ")" : "")
                      + "; events so far " + t.EventsDone + ".");
            }
            if (t.Disabled) l.Add("Off for today: " + t.DisabledWhy);
            string why;
            l.Add(Plugin.Mode.Value == RunMode.Live
                ? (ClientsOk(out why) ? "Clients: ready." : "Clients: " + why)
                : "Clients: not needed in " + Plugin.Mode.Value + ".");
            if (Time.time < _pauseUntil) l.Add("Teleport pause: " + (_pauseUntil - Time.time).ToString("0.0") + " s.");
            foreach (Rec r in Recs)
            {
                // An Active record still waiting for RestoreAt shows its countdown; otherwise its
                // state name is shown.
                string s = r.State == RecState.Active && Time.time < r.RestoreAt
                    ? "changed, restore allowed in " + (r.RestoreAt - Time.time).ToString("0") + " s"
                    : r.State.ToString();
                l.Add(r.Label + (string.IsNullOrEmpty(r.Cluster) ? "" : " [" + r.Cluster + "]") + ": " + s
                      + (string.IsNullOrEmpty(r.Waiting) ? "" : " (waiting: " + r.Waiting + ")"));
            }
            l.Add("Last: " + t.LastResult);
            return l.ToArray();
        }

        /// <summary>
        /// Makes every committed room due now, but each still needs the unseen hold and the client
        /// query. Returns false when nothing is committed.
        /// </summary>
        internal static bool RestoreWhenUnseen()
        {
            if (!Net.IsHost) return false;
            int n = 0;
            foreach (Rec r in Recs)
            {
                if (r.IsCommitted)
                {
                    r.RestoreAt = Time.time;
                    n++;
                }
            }
            L.Info("Restore when unseen requested (" + n + " rooms).");
            return n > 0;
        }

        /// <summary>
        /// Puts everything back at once and returns whether any record existed.
        /// </summary>
        internal static bool RestoreImmediately()
        {
            if (!Net.IsHost) return false;
            bool any = Recs.Count > 0;
            SafetyRestoreAll("restore now requested (testing)");
            return any;
        }
    }
}
