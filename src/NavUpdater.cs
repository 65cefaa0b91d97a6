using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
// Local mode updates only the changed area and, with PathfindingLib present, holds its navmesh lock
// while the update runs.
namespace LeMatrix
{
    static class NavUpdater
    {
        // The round's navmesh surfaces.
        static readonly AccessTools.FieldRef<RoundManager, List<NavMeshSurface>> Surfaces =
            AccessTools.FieldRefAccess<RoundManager, List<NavMeshSurface>>("fullBakeSurfaces");

        /// <summary>
        /// Requests collect here between ticks, and one update then covers all of them.
        /// </summary>
        static bool _pending;
        static bool _locked;
        static Bounds _bounds;
        static readonly List<AsyncOperation> Running = new List<AsyncOperation>();
        static readonly List<LocalSwap> AfterThis = new List<LocalSwap>();
        static readonly List<LocalSwap> AfterNext = new List<LocalSwap>();

        // Main-thread cost of the last Tick that started an update.
        internal static double LastMainThreadMs;

        internal static void Request(Bounds b, LocalSwap after)
        {
            // The first request replaces the old bounds and later ones widen them. Boxes spanning
            // x 0–10 and x 20–30 become x 0–30.
            if (!_pending) { _bounds = b; _pending = true; } else _bounds.Encapsulate(b);
            // These follow-ups wait for the next update, not the running one, which may not cover
            // their area.
            if (after != null) AfterNext.Add(after);
        }

        // Called when the generation ends, so nothing waiting for an update that will not come still holds entities.
        internal static void Clear()
        {
            Running.Clear();
            AfterThis.Clear();
            AfterNext.Clear();
            _pending = false;
            Unlock();
        }

        // Call it once a frame. Starts the queued update as soon as the last one has finished.
        internal static void Tick()
        {
            if (Running.Count > 0) {
                // A null operation counts as finished.
                if (Running.Any(o => o != null && !o.isDone)) return;
                Running.Clear();
                // The lock is released before the follow-ups run, so they see a free navmesh.
                Unlock();
                foreach (var af in AfterThis) Safe.Run("restore follow-up", af.AfterRestoreNavmesh);
                AfterThis.Clear();
            }
            if (!_pending) return;
            _pending = false;
            // Follow-ups queued so far belong to the update that starts now.
            AfterThis.AddRange(AfterNext);
            AfterNext.Clear();

            var mode = Plugin.Navmesh.Value;
            var round = RoundManager.Instance;
            // When no update will run, the follow-ups run at once instead of waiting for good.
            if (mode == NavmeshMode.Off || round == null) {
                foreach (var af in AfterThis) Safe.Run("restore follow-up", af.AfterRestoreNavmesh);
                AfterThis.Clear();
                return;
            }
            var sw = Stopwatch.StartNew();
            var surfaces = Surfaces(round);
            if (surfaces == null) {
                foreach (var af in AfterThis) Safe.Run("restore follow-up", af.AfterRestoreNavmesh);
                AfterThis.Clear();
                return;
            }
            // The lock is taken before any async update starts. Tick releases it once all have
            // finished, or right below when none started.
            if (mode == NavmeshMode.Local) Lock();
            foreach (var s in surfaces) {
                if (s == null || s.navMeshData == null) continue;
                try {
                    if (mode == NavmeshMode.Surface) Running.Add(s.UpdateNavMesh(s.navMeshData)); // ignores the bounds
                    else Running.Add(LocalUpdate(s, _bounds));
                }
                catch (Exception e) { L.Warn("Navmesh update failed on one surface: " + e.Message); }
            }
            // This times only the main-thread part: source collection and scheduling, not the
            // async build.
            LastMainThreadMs = sw.Elapsed.TotalMilliseconds;
            L.Debug("Navmesh update started (" + mode + ", " + Running.Count + " surfaces, " + LastMainThreadMs.ToString("0.0") + " ms on the main thread)");
            if (Running.Count == 0) Unlock();
        }

        // Updates the requested area plus a margin, with the bounds handed over in the surface's local space.
        static AsyncOperation LocalUpdate(NavMeshSurface s, Bounds world)
        {
            Bounds b = world;
            // The margin is 16 units on every side.
            b.Expand(16f); // a couple of tiles of margin
            var sources = new List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(b, s.layerMask, s.useGeometry, s.defaultArea, new List<NavMeshBuildMarkup>(), sources);
            var t = s.transform;
            // Taking all eight corners into local space keeps the box covering the world box when
            // the surface is rotated. Under a 90° yaw, the x and z sizes swap.
            var local = new Bounds(t.InverseTransformPoint(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++) {
                var p = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                                    (i & 2) == 0 ? b.min.y : b.max.y,
                                    (i & 4) == 0 ? b.min.z : b.max.z);
                local.Encapsulate(t.InverseTransformPoint(p));
            }
            return NavMeshBuilder.UpdateNavMeshDataAsync(s.navMeshData, NavMesh.GetSettingsByID(s.agentTypeID), sources, local);
        }

        // Holds enemies off PathfindingLib's navmesh while the queued updates run. The lock class is
        // looked up by name once, so the mod references none of PathfindingLib.
        static MethodInfo _begin, _end;
        static bool _looked;

        static void Lock()
        {
            // The lookup runs once even if it fails, so without PathfindingLib only one search is
            // made.
            if (!_looked) {
                _looked = true;
                var lk = QuietTypes.Find("PathfindingLib.API.NavMeshLock");
                if (lk != null) { _begin = AccessTools.Method(lk, "BeginWrite"); _end = AccessTools.Method(lk, "EndWrite"); }
            }
            // _locked keeps BeginWrite from running twice without an EndWrite.
            if (_begin == null || _locked) return;
            _begin.Invoke(null, null);
            _locked = true;
        }

        static void Unlock()
        {
            if (!_locked || _end == null) return;
            // The flag is cleared before the call, so a failing EndWrite is not retried.
            _locked = false;
            try { _end.Invoke(null, null); }
            catch (Exception e) { L.Warn("PathfindingLib unlock failed: " + e.Message); }
        }
    }
}
