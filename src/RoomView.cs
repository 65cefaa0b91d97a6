/*
 * Draws a host-side overlay of room changes. Tick polls the config switches every quarter second
 * of real time and, while the view is on, calls Refresh ten times a second. Refresh resets its
 * state when the director's view or day object changes. It computes candidate tiles once a few
 * seconds after landing, posts day and result notes, and mirrors the director's recs into Entries
 * through PollRecs. It rebuilds the world box mesh and the radar mesh only when the dirty flag was
 * raised. Entries, Cands, StatusText and NoteText are internal fields. The mesh buffers are static
 * lists reused on every build.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using LeMatrix.Core;
using UnityEngine;
using UnityEngine.Rendering;
namespace LeMatrix
{
/// <summary>
/// Host-only view of the rooms being changed and the candidate rooms:
/// wire boxes in the world, marks on the radar, and labels, list and
/// notes. Read-only, nothing happens until it's on, and nobody but the
/// host can turn it on.
/// </summary>
internal static class RoomView
    {
        internal static bool On; // the host's switch: this client draws the view
        internal static bool CandsVisible; // wanted and there are candidates
        internal static string StatusText; // last lines of the matching stats entry, or null
        internal static string NoteText; // short transient warning, drawn for a few seconds
        /// <summary>
        /// Real-time deadline after which NoteText has expired. Note sets it six seconds ahead.
        /// </summary>
        internal static float NoteUntil;
        private static GameObject _root;
        private static GameObject _worldGo;
        private static GameObject _radarGo;
        private static Mesh _worldMesh;
        private static Mesh _radarMesh;
        private static Material _mat;
        /// <summary>
        /// These flags make the material and radar lookups run once each. After a failed material
        /// lookup no mesh is built at all.
        /// </summary>
        private static bool _matTried;
        private static bool _radarTried;
        private static bool _radarOk;
        private static RoomOverlay _overlay;
        /// <summary>
        /// Deadlines on the real-time clock. SetOn zeroes the refresh and status deadlines, so the
        /// first refresh after switching on acts at once.
        /// </summary>
        private static float _nextPoll;
        private static float _nextRefresh;
        private static float _nextStatus;
        /// <summary>
        /// Raised by any change that affects the meshes. Refresh rebuilds once and clears it, so
        /// several changes in one refresh cost one build.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// The director view and day that Entries and Cands were built for, compared by reference.
        /// </summary>
        private static DungeonView _forView;
        private static Day _forDay;
        /// <summary>
        /// The day whose note was already posted. SetOn does not reset it, so switching the view
        /// off and on during the same day does not repeat the note.
        /// </summary>
        private static Day _notedDay;
        private static bool _candsDone;
        /// <summary>
        /// The LastResult string last announced, compared by reference, so each new result string
        /// gives one note.
        /// </summary>
        private static string _seenResult;
        /// <summary>
        /// MaxBoxes caps the boxes in one build across Entries and Cands. MaxEntries caps the
        /// stored candidates, while _candCount keeps the full count.
        /// </summary>
        private const int MaxBoxes = 400;
        private const int MaxEntries = 200;
        private const float RefreshInterval = 0.1f;
        private const float StatusInterval = 0.5f;
        /// <summary>
        /// Game-time seconds after landing before the candidates are computed and the day note is
        /// posted.
        /// </summary>
        private const float CandidatesWaitSeconds = 3f;
        private const double RestoredMarkSeconds = RoomMarks.FadeSeconds;
        internal static readonly List<Entry> Entries = new List<Entry>(16);
        internal static readonly List<Entry> Cands = new List<Entry>(64);
        /// <summary>
        /// Entries keyed by rec id, so PollRecs finds an existing entry without scanning. It is
        /// kept in step with Entries on every add and removal. Candidates never go in.
        /// </summary>
        private static readonly Dictionary<int, Entry> ById = new Dictionary<int, Entry>();
        private static int _candCount = -1; // -1: not computed yet
        /// <summary>
        /// Scratch points sized for the larger of the two RoomMarks outputs, shared by the wire and
        /// radar passes in AddBox.
        /// </summary>
        private static readonly V3[] Buf = new V3[Math.Max(RoomMarks.WireVerts, RoomMarks.RadarVerts)];
        /// <summary>
        /// World lists (W prefix) and radar lists (R prefix) hold the vertices, colours and
        /// triangle indices. They are cleared and refilled on each build, and the capacities only
        /// set the starting size.
        /// </summary>
        private static readonly List<Vector3> WV = new List<Vector3>(512 * 4);
        private static readonly List<Vector3> RV = new List<Vector3>(32 * 4 * 4);
        private static readonly List<Color> WC = new List<Color>(512 * 4);
        private static readonly List<Color> RC = new List<Color>(32 * 4 * 4);
        private static readonly List<int> WI = new List<int>(512 * 6);
        private static readonly List<int> RI = new List<int>(32 * 4 * 6);
        internal static readonly Color Red = new Color(1f, 0.15f, 0.1f, 1f);
        internal static readonly Color Yellow = new Color(1f, 0.85f, 0.1f, 1f);
        internal static readonly Color Green = new Color(0.2f, 1f, 0.3f, 1f);

        /// <summary>
        /// Half transparent, used for candidates and any kind not matched in ColourOf.
        /// </summary>
        internal static readonly Color Grey = new Color(0.65f, 0.65f, 0.65f, 0.55f);

        /// <summary>
        /// Restored is green with an alpha that RoomMarks.RestoredAlpha derives from the game-time
        /// seconds since RestoredAt and RestoredMarkSeconds. AddBox skips any mark whose alpha ends
        /// up at 0.01 or below.
        /// </summary>
        internal static Color ColourOf(Entry e)
        {
            switch (e.Kind)
            {
                case MarkKind.Active: return Red;
                case MarkKind.Waiting: return Yellow;
                case MarkKind.Restored:
                    var c = Green;
                    c.a = (float)RoomMarks.RestoredAlpha(UnityEngine.Time.time - e.RestoredAt, RestoredMarkSeconds);
                    return c;
                default: return Grey;
            }
        }

        /// <summary>Host and standalone tick. Polls the switch a few times a second so the config entries stay live, refreshes state and positions at 10 a second while on, rebuilds the meshes when something changed.</summary>
        internal static void Tick()
        {
            if (Plugin.ShowRooms == null) return; // Awake hasn't run
            if (!Net.IsHost)
            {
                // A client that was shown as host (promotion) must not keep
                // drawing on its own data.
                if (On) SetOn(false);
                return;
            }
            // Real time, so the polling does not depend on game time scale.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now >= _nextPoll)
            {
                _nextPoll = now + 0.25f;
                // Linked last: the || short-circuits, so with ShowRooms on
                // PerfWatcher is never looked at.
                bool want = Plugin.ShowRooms.Value
                            || (Plugin.ShowRoomsWithDayInfo.Value && DayInfoOpen());
                // SetOn runs only on a change, so its resets and log lines happen once per switch.
                if (want != On) SetOn(want);
            }
            if (!On) return;
            if (now >= _nextRefresh)
            {
                _nextRefresh = now + RefreshInterval;
                Refresh(now);
            }
        }

        /// <summary>
        /// Turning on builds the root objects once and forces an immediate refresh and rebuild.
        /// Turning off drops all entries, candidates and texts, so the next turn-on starts again
        /// from the director's current recs.
        /// </summary>
        private static void SetOn(bool on)
        {
            On = on;
            if (on)
            {
                EnsureObjects();
                // From now: nothing the entries changed while it was off.
                _nextRefresh = 0f;
                _nextStatus = 0f;
                _dirty = true;
                L.Info("ShowRooms view on (host only)" + (_mat == null ? "; no line shader was found, so only the labels, list and notes are drawn" : "") + ".");
            }
            else
            {
                Entries.Clear();
                ById.Clear();
                _forView = null;
                _forDay = null;
                _candsDone = false;
                _candCount = -1;
                Cands.Clear();
                StatusText = null;
                NoteText = null;
                L.Info("ShowRooms view off.");
            }
            // The root is still null if it was never created. Disabling it also hides its child
            // mesh objects and the overlay component on it.
            if (_root != null) _root.SetActive(on);
        }

        private static void Refresh(float real)
        {
            var view = Director.View;
            var day = Director.Today;
            // New interior or new day: drop what belongs to the old one.
            if (!ReferenceEquals(view, _forView) || !ReferenceEquals(day, _forDay))
            {
                _forView = view;
                _forDay = day;
                Entries.Clear();
                ById.Clear();
                Cands.Clear();
                _candsDone = false;
                _candCount = -1;
                _dirty = true;
            }
            // Runs once per view and day, only when LastDay has a landing time (LandedAt of zero
            // or more) and CandidatesWaitSeconds of game time have passed since then. For example,
            // landing at 100 s means the first refresh after 103 s runs it.
            if (view != null && day != null && !_candsDone
                && day.LandedAt >= 0f && UnityEngine.Time.time - day.LandedAt > CandidatesWaitSeconds)
            {
                // Set before the work, so the pass is not tried again for this view and day even
                // if it throws.
                _candsDone = true;
                Safe.Run("RoomView.Candidates", () =>
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var tiles = Director.CandidateTiles();
                    // The full count is kept even when the list stops at MaxEntries, because the
                    // day note reports it.
                    _candCount = tiles.Count;
                    foreach (int t in tiles)
                    {
                        if (Cands.Count >= MaxEntries) break;
                        var box = view.Bounds[t];
                        string prefab = view.Tiles[t] != null && view.Tiles[t].Prefab != null
                            ? view.Tiles[t].Prefab.name : "?";
                        // Id -1 marks a candidate. Its label has no countdown and no detail.
                        var e = new Entry { Id = -1, Tile = t, Kind = MarkKind.Candidate, Box = box, Anchor = Conv.U(box.Center), Head = "tile " + t + " " + prefab };
                        e.Label = RoomMarks.Label(e.Head, MarkKind.Candidate, 0, null, false);
                        Cands.Add(e);
                    }
                    L.Info("ShowRooms: " + tiles.Count + " candidate rooms on " + view.Interior + " ("
                           + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms, read-only).");
                });
                _dirty = true;
            }
            // The note, once per day once the day is stable.
            if (day != null && !ReferenceEquals(_notedDay, day)
                && day.LandedAt >= 0f && UnityEngine.Time.time - day.LandedAt > CandidatesWaitSeconds)
            {
                _notedDay = day;
                _seenResult = day.LastResult;
                Note(RoomMarks.DayNote(DayInput(view, day)));
            }
            else if (day != null && ReferenceEquals(_notedDay, day)
                     && !ReferenceEquals(day.LastResult, _seenResult))
            {
                _seenResult = day.LastResult;
                Note(RoomMarks.ResultNote(day.LastResult, Plugin.Mode.Value.ToString()));
            }
            PollRecs();
            // Candidates only where planning actually happens.
            var mode = Plugin.Mode.Value;
            // Candidates show only in Survey and DryRun, when the config allows them and at least
            // one exists.
            bool wantCands = Plugin.ShowCandidates.Value
                             && (mode == RunMode.Survey || mode == RunMode.DryRun)
                             && Cands.Count > 0;
            if (wantCands != CandsVisible) { CandsVisible = wantCands; _dirty = true; }
            // Status is fetched every half second of real time. A throw clears the text instead of
            // keeping stale lines.
            if (real >= _nextStatus)
            {
                _nextStatus = real + StatusInterval;
                try { StatusText = string.Join("\n", Api.Status()); }
                catch { StatusText = null; }
            }
            if (_dirty)
            {
                _dirty = false;
                try { BuildMeshes(); }
                catch (Exception e) { Safe.Report("RoomView.Mesh", e); }
            }
        }

        /// <summary>
        /// Marks every entry unseen, then walks the director's recs. Each live rec with a plan and
        /// a message finds or creates its entry by id, updates the kind, box and label, and marks
        /// the entry seen. Entries still unseen afterwards are finished below.
        /// </summary>
        private static void PollRecs()
        {
            for (int i = 0; i < Entries.Count; i++) Entries[i].Seen = false;
            var recs = Director.Recs;
            float now = UnityEngine.Time.time;
            for (int i = 0; i < recs.Count; i++)
            {
                Rec rec = recs[i];
                // Finished recs, and recs without a plan or message, get no entry. An existing
                // entry for such a rec stays unseen and is handled below.
                if (rec == null || rec.IsOver || rec.Plan == null || rec.Msg == null) continue;
                if (!ById.TryGetValue(rec.Id, out Entry e))
                {
                    // The head text is fixed when the entry is created. Tile stays -1 when the rec
                    // has no pick.
                    e = new Entry { Id = rec.Id, Tile = rec.Pick != null ? rec.Pick.Tile : -1, Head = RoomMarks.WithCluster(RoomMarks.Head(rec.Id, rec.Plan.Mode, rec.Msg.Prefab), rec.Cluster) };
                    ById[rec.Id] = e;
                    Entries.Add(e);
                    _dirty = true;
                }
                e.Seen = true;
                e.DryRun = (rec.Mode == RunMode.DryRun);
                // Committed recs are red and the others yellow.
                var kind = rec.IsCommitted ? MarkKind.Active : MarkKind.Waiting;
                if (kind != e.Kind) { e.Kind = kind; _dirty = true; }
                // Box and anchor change only when a coordinate differs, so a still room does not
                // trigger a rebuild.
                if (!SameBox(e.Box, rec.Bounds)) { e.Box = rec.Bounds; e.Anchor = Conv.U(rec.Bounds.Center); _dirty = true; }
                // Only Active recs count down. Every other state uses 0.
                int sec = rec.State == RecState.Active
                    ? RoomMarks.Countdown(rec.RestoreAt, now) : 0;
                // The label is rebuilt only when one of these inputs changed, so a steady rec gets
                // no new string each refresh.
                if (e.LastState != rec.State || e.LastKind != kind
                    || e.LastSec != sec || e.LastWaiting != rec.Waiting)
                {
                    e.LastState = rec.State; e.LastKind = kind;
                    e.LastSec = sec; e.LastWaiting = rec.Waiting;
                    e.Label = RoomMarks.Label(e.Head, kind, sec, Detail(rec), e.DryRun);
                }
            }
            // Gone: active ones turn green and fade, the rest drop out.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var e = Entries[i];
                if (e.Seen) continue;
                if (e.Kind == MarkKind.Active)
                {
                    e.Kind = MarkKind.Restored; e.RestoredAt = now; // corpse stays, mark flips
                    e.LastKind = MarkKind.Restored;
                    e.Label = RoomMarks.Label(e.Head, MarkKind.Restored, 0, null, e.DryRun);
                    _dirty = true;
                }
                else if (e.Kind == MarkKind.Restored)
                {
                    // Dirty on every refresh while the mark is green, so the mesh picks up the
                    // changing alpha.
                    _dirty = true;
                    // Dropped at the first refresh at least RestoredMarkSeconds of game time after
                    // the mark turned green.
                    if (now - e.RestoredAt >= RestoredMarkSeconds) { Entries.RemoveAt(i); ById.Remove(e.Id); }
                }
                else { Entries.RemoveAt(i); ById.Remove(e.Id); _dirty = true; }
            }
        }

        /// <summary>Same position, to the unit. Enough to tell whether anything actually moved on the map.</summary>
        private static bool SameBox(Box a, Box b)
        {
            return a.Min.X == b.Min.X && a.Min.Y == b.Min.Y && a.Min.Z == b.Min.Z
                && a.Max.X == b.Max.X && a.Max.Y == b.Max.Y && a.Max.Z == b.Max.Z;
        }

        /// <summary>
        /// Builds the label's detail line from the rec's state and Waiting value, and returns null
        /// when there is no detail. A Waiting value of "holding" reads as unseen and about to
        /// change or restore. An Active rec that waits only on its timer shows no detail beside its
        /// countdown.
        /// </summary>
        private static string Detail(Rec r)
        {
            switch (r.State)
            {
                case RecState.Preparing:      return r.Mode == RunMode.PrepareTest ? "building hidden (PrepareTest)" : "preparing";
                case RecState.Prepared:       return string.IsNullOrEmpty(r.Waiting)
                                                   ? "waiting to be unseen"
                                                   : r.Waiting == "holding" ? "unseen, about to change" : "waiting: " + r.Waiting;
                case RecState.Querying:       return "asking clients";
                case RecState.Active:
                    if (string.IsNullOrEmpty(r.Waiting) || r.Waiting == "timer") return null;
                    return r.Waiting == "holding" ? "unseen, about to restore" : r.Waiting;
                case RecState.RestoreQuerying: return "restoring";
                default: return null;
            }
        }

        /// <summary>
        /// Candidates is -1 until the candidate pass has run. The day note is posted in the same
        /// refresh that runs that pass, unless the view is null.
        /// </summary>
        private static DayNoteInput DayInput(DungeonView view, Day day)
        {
            return new DayNoteInput
            {
                Enabled = Plugin.Enabled.Value, Mode = Plugin.Mode.Value.ToString(),
                Allowed = day.Allowed, NotAllowedWhy = day.NotAllowedWhy,
                Interior = view != null ? view.Interior : "?",
                Disabled = day.Disabled, DisabledWhy = day.DisabledWhy,
                Rolled = day.Rolled, RollHit = day.RollHit,
                RollValue = day.RollValue, ChancePercent = Plugin.DayChancePercent.Value,
                PlannedAt = day.PlannedAt,
                Candidates = _candsDone ? _candCount : -1,
            };
        }

        /// <summary>
        /// Null or empty text is ignored and any earlier note stays. Otherwise the text replaces
        /// the current note for six seconds of real time.
        /// </summary>
        internal static void Note(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            NoteText = text;
            NoteUntil = UnityEngine.Time.realtimeSinceStartup + 6f;
            L.Debug("ShowRooms note: " + text);
        }

        /// <summary>The trigger tap: notes what the day's last result was.</summary>
        internal static void OnTrigger()
        {
            if (!On) return;
            var day = Director.Today;
            string r = day != null ? day.LastResult : "no interior loaded";
            // Recording the result here stops Refresh from announcing the same result again.
            if (day != null) _seenResult = day.LastResult; // its own line, once
            Note(RoomMarks.ResultNote(r, Plugin.Mode.Value.ToString()));
        }

        /// <summary>
        /// Creates the root once. It is hidden, not saved and kept across scene loads, and carries
        /// the overlay component. The world mesh object is made only when a material exists. The
        /// radar object waits for EnsureRadar.
        /// </summary>
        private static void EnsureObjects()
        {
            if (_root != null) return;
            var root = new GameObject("LeMatrixRoomView");
            root.hideFlags = HideFlags.HideAndDontSave;
            _root = root;
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _overlay = _root.AddComponent<RoomOverlay>();
            _mat = MakeMaterial();
            if (_mat == null) return; // labels, list and notes only
            _worldMesh = NewMesh("LeMatrixRoomBoxes");
            _worldGo = MeshObject("LeMatrixRoomBoxes", _worldMesh, 0);
        }

        private static Mesh NewMesh(string name)
        {
            var mesh = new Mesh();
            mesh.name = name;
            mesh.hideFlags = HideFlags.HideAndDontSave;
            // Marked dynamic because every build rewrites it.
            mesh.MarkDynamic();
            return mesh;
        }

        private static GameObject MeshObject(string name, Mesh mesh, int layer)
        {
            var go = new GameObject(name);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.layer = layer;
            // Parented to the root, so SetOn's SetActive on the root shows or hides it.
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            // Shadows, probes and dynamic occlusion are turned off for these flat coloured lines.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.allowOcclusionWhenDynamic = false;
            return go;
        }

        /// <summary>
        /// Tries the three built-in shaders in order and uses the first one that exists and is
        /// supported. Where the shader has the properties, the depth test is set to always, depth
        /// writes off, culling off and alpha blending on. Without a depth-test property, the UI
        /// depth-test value is set instead. Runs once, and later calls return the cached result,
        /// null included.
        /// </summary>
        private static Material MakeMaterial()
        {
            if (_matTried) return _mat;
            _matTried = true;
            foreach (string name in new[] { "Hidden/Internal-Colored", "Sprites/Default", "UI/Default" })
            {
                Shader shader = null;
                try { shader = Shader.Find(name); }
                catch { }
                if (shader == null || !shader.isSupported) continue;
                var mat = new Material(shader) { name = "LeMatrixRoomLines", hideFlags = HideFlags.HideAndDontSave };
                bool throughWalls = false;
                if (mat.HasProperty("_ZTest")) { mat.SetInt("_ZTest", (int)CompareFunction.Always); throughWalls = true; }
                if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
                if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)CullMode.Off);
                if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                if (!throughWalls) mat.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
                // Transparent queue, so the blended lines draw after opaque geometry.
                mat.renderQueue = (int)RenderQueue.Transparent;
                L.Info("ShowRooms lines use shader " + name + (throughWalls ? " (drawn through walls)." : " (fallback; may be hidden behind walls)."));
                return mat;
            }
            L.Warn("ShowRooms: none of Hidden/Internal-Colored, Sprites/Default, UI/Default exists at runtime; boxes are off, labels and the list still work.");
            return null;
        }

        /// <summary>Radar marks on the MapRadar layer, only if the map camera draws that layer and the player camera doesn't. Decided once both cameras exist.</summary>
        private static void EnsureRadar()
        {
            // Returns without setting the tried flag while either camera is missing, so each build
            // retries until both cameras exist. After that the decision is final.
            if (_radarTried || _mat == null) return;
            var round = StartOfRound.Instance;
            Camera mapCam = round != null && round.mapScreen != null ? round.mapScreen.mapCamera : null;
            PlayerControllerB player = round != null ? round.localPlayerController : null;
            Camera playerCam = player != null ? player.gameplayCamera : null;
            if (mapCam == null || playerCam == null) return; // try again on the next build
            _radarTried = true;
            int layer = LayerMask.NameToLayer("MapRadar");
            string why = null;
            // A set bit 1 << layer in cullingMask means the camera renders that layer. Marks go on
            // only when the map camera renders MapRadar and the gameplay camera does not.
            if (layer < 0) why = "no MapRadar layer";
            else if ((mapCam.cullingMask & 1 << layer) == 0) why = "the map camera doesn't render MapRadar";
            else if ((playerCam.cullingMask & 1 << layer) != 0) why = "the player camera also renders MapRadar";
            if (why != null)
            {
                L.Info("ShowRooms: radar marks off (" + why + ").");
                return;
            }
            _radarMesh = NewMesh("LeMatrixRadarMarks");
            _radarGo = MeshObject("LeMatrixRadarMarks", _radarMesh, layer);
            _radarOk = true;
            L.Info("ShowRooms: radar marks on (layer " + layer + ").");
        }

        private static void BuildMeshes()
        {
            // Refills every list from scratch. Entries come first, then visible candidates whose
            // tile no entry holds, all under one MaxBoxes cap. Entries that AddBox skips as faded
            // still count towards the cap.
            if (_mat == null || _worldMesh == null) return;
            EnsureRadar();
            WV.Clear(); WC.Clear(); WI.Clear();
            RV.Clear(); RC.Clear(); RI.Clear();
            int boxes = 0;
            for (int i = 0; i < Entries.Count && boxes < MaxBoxes; i++, boxes++)
                AddBox(Entries[i], 0.12);
            if (CandsVisible)
            {
                for (int i = 0; i < Cands.Count && boxes < MaxBoxes; i++)
                {
                    if (Busy(Cands[i].Tile)) continue; // its rec's mark already covers it
                    AddBox(Cands[i], 0.06);
                    boxes++;
                }
            }
            Upload(_worldMesh, WV, WC, WI);
            if (_radarOk && _radarMesh != null) Upload(_radarMesh, RV, RC, RI);
        }

        /// <summary>
        /// Linear scan over Entries for each candidate, so one build makes entries times candidates
        /// comparisons.
        /// </summary>
        private static bool Busy(int tile)
        {
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Tile == tile) return true;
            return false;
        }

        /// <summary>
        /// Appends the world wireframe at the given line width. If radar marks are on, it also
        /// appends the radar outline and a faint fill at 0.3 above the box floor, with width 0.3
        /// for candidates and 0.6 for the rest.
        /// </summary>
        private static void AddBox(Entry e, double width)
        {
            var colour = ColourOf(e);
            if (colour.a <= 0.01f) return;
            // Buf is shared. The radar call below overwrites these points, which Quads has already
            // copied into the world lists.
            int n = RoomMarks.WireQuads(e.Box, width, Buf, 0);
            Quads(Buf, n, colour, WV, WC, WI);
            if (!_radarOk) return;
            n = RoomMarks.RadarQuads(e.Box, e.Box.Min.Y + 0.3, e.Kind == MarkKind.Candidate ? 0.3 : 0.6, Buf, 0);
            // All but the last four points are the outline; those four are the fill, fainter.
            Quads(Buf, n - 4, colour, RV, RC, RI);
            var fill = colour;
            fill.a *= 0.3f;
            // The fill quad uses the same winding as Quads, in the faded colour.
            int start = RV.Count;
            for (int k = n - 4; k < n; k++)
            {
                RV.Add(Conv.U(Buf[k]));
                RC.Add(fill);
            }
            RI.Add(start); RI.Add(start + 1); RI.Add(start + 2);
            RI.Add(start); RI.Add(start + 2); RI.Add(start + 3);
        }

        /// <summary>
        /// Turns each group of four points into one quad of two triangles, 0-1-2 and 0-2-3. A
        /// trailing group of fewer than four points is ignored. For example, n = 10 gives two quads
        /// and drops the last two points.
        /// </summary>
        private static void Quads(V3[] buf, int n, Color c, List<Vector3> v, List<Color> col, List<int> idx)
        {
            for (int q = 0; q + 3 < n; q += 4)
            {
                int start = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    v.Add(Conv.U(buf[q + k]));
                    col.Add(c);
                }
                idx.Add(start); idx.Add(start + 1); idx.Add(start + 2);
                idx.Add(start); idx.Add(start + 2); idx.Add(start + 3);
            }
        }

        private static void Upload(Mesh m, List<Vector3> v, List<Color> c, List<int> i)
        {
            // Cleared first, so an empty build leaves an empty mesh instead of the previous boxes.
            m.Clear();
            if (v.Count == 0) return;
            m.SetVertices(v);
            m.SetColors(c);
            // Passing true recalculates the bounds from the new vertices.
            m.SetTriangles(i, 0, true);
        }

        // PerfWatcher Day Info open test, read-only, cached types. False when
        // PerfWatcher or the linked type isn't there. Only evaluated behind
        // the ShowRooms short-circuit, so with ShowRooms on PerfWatcher is
        // never touched.
        private static FieldInfo _pwRunner;
        private static FieldInfo _pwDay;
        private static AccessTools.FieldRef<object, bool> _pwOpen;
        private static bool _dayTried;

        /// <summary>
        /// Resolves the link once. It needs a static field on the runner type, an instance field on
        /// it that holds the panel, and a bool Open field on the panel, which is read through a
        /// cached field ref. If any part is missing or of the wrong kind, _pwRunner is nulled,
        /// which alone means not linked. Each call then reads runner, panel and flag, and returns
        /// false on a null or a throw.
        /// </summary>
        private static bool DayInfoOpen()
        {
            if (!_dayTried)
            {
                _dayTried = true;
                try
                {
                    var runner = QuietTypes.Find("PerfWatcher.Runner");
                    var panel = QuietTypes.Find("PerfWatcher.DayInfo.DayPanel");
                    if (runner != null && panel != null)
                    {
                        _pwRunner = AccessTools.Field(runner, "I");
                        _pwDay = AccessTools.Field(runner, "Day");
                        // The type is checked first because FieldRefAccess<bool> needs a bool
                        // field.
                        if (AccessTools.Field(panel, "Open") != null
                            && AccessTools.Field(panel, "Open").FieldType == typeof(bool))
                            _pwOpen = AccessTools.FieldRefAccess<bool>(panel, "Open");
                    }
                    if (_pwRunner == null || !_pwRunner.IsStatic || _pwDay == null
                        || _pwDay.IsStatic || _pwOpen == null)
                    {
                        _pwRunner = null;
                        L.Info("ShowRoomsWithDayInfo: PerfWatcher's Day Info panel isn't reachable (PerfWatcher missing or changed); only ShowRooms turns the view on.");
                    }
                    else L.Debug("ShowRoomsWithDayInfo: linked to PerfWatcher's Day Info panel.");
                }
                catch (Exception e)
                {
                    _pwRunner = null;
                    L.Info("ShowRoomsWithDayInfo: couldn't link to PerfWatcher (" + e.Message + ").");
                }
            }
            if (_pwRunner == null) return false;
            try
            {
                object runnerObj = _pwRunner.GetValue(null);
                if (runnerObj == null) return false;
                object panelObj = _pwDay.GetValue(runnerObj);
                return panelObj != null && _pwOpen(panelObj);
            }
            catch { return false; }
        }

        /// <summary>
        /// One mark. Id is the rec id, or -1 for a candidate. The Last fields hold the label inputs
        /// used last, so PollRecs rebuilds Label only when one of them changes.
        /// </summary>
        internal sealed class Entry
        {
            public int Id;
            public int Tile;
            public MarkKind Kind;
            public Box Box;
            public Vector3 Anchor;
            public bool DryRun;
            public bool Seen;
            public string Head;
            public string Label;
            public float RestoredAt; // when it changed to green
            public MarkKind LastKind;
            public string LastWaiting;
            public UnityEngine.Vector2 Size; // cached text size of Label
            public string SizeFor;           // which label Size is for
            public RecState LastState = (RecState)(-1); public int LastSec = -2;
        }
    }
}
