using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Core = LeMatrix.Core;
namespace LeMatrix
{
    static class Viewers
    {
        // The map screen's on state, read from its private field. Reads as on when the field
        // cannot be found or read.
        static AccessTools.FieldRef<ManualCameraRenderer, bool> _screenOn;
        static bool _screenLooked;
        /// <summary>
        /// The field is looked up once, even when the lookup fails.
        /// </summary>
        static bool ScreenOn(ManualCameraRenderer m)
        {
            if (!_screenLooked) {
                _screenLooked = true;
                try { _screenOn = AccessTools.FieldRefAccess<ManualCameraRenderer, bool>("isScreenOn"); }
                catch { _screenOn = null; }
            }
            // An unknown state counts as on, so the radar then counts as seeing its area.
            if (_screenOn == null) return true;
            try { return _screenOn(m); } catch { return true; }
        }

        internal static bool Alive(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead;
        }

        // The union of all tile bounds of the level.
        internal static Core.Box Overall(DungeonView v)
        {
            // With no tiles, the result is a zero-size box at the origin.
            if (v.Bounds.Length == 0) return new Core.Box(Core.V3.Zero, Core.V3.Zero);
            var o = v.Bounds[0];
            for (int i = 1; i < v.Bounds.Length; i++) o = Core.Box.Union(o, v.Bounds[i]);
            return o;
        }

        // The ground area the ship's radar map shows, when its screen is on and, if required, a living player is in the ship.
        internal static bool RadarRect(bool requireLivingInShip, out double minX, out double maxX, out double minZ, out double maxZ)
        {
            minX = maxX = minZ = maxZ = 0;
            var start = StartOfRound.Instance;
            if (start == null || start.mapScreen == null || start.mapScreen.mapCamera == null) return false;
            if (!ScreenOn(start.mapScreen)) return false;
            if (requireLivingInShip) {
                bool any = false;
                foreach (var p in start.allPlayerScripts) {
                    if (Alive(p) && p.isInHangarShipRoom) { any = true; break; }
                }
                if (!any) return false;
            }
            var cam = start.mapScreen.mapCamera;
            // The view is orthographic, so orthographicSize is the half height of the picture.
            double half = cam.orthographicSize * Math.Max(1, cam.aspect) * 1.5 + 2;
            var centre = cam.transform.position;
            minX = centre.x - half; maxX = centre.x + half;
            minZ = centre.z - half; maxZ = centre.z + half;
            return true;
        }

        // Every eye the host's side could see the level through: living players inside or near the level, and texture-rendering cameras near it.
        internal static List<Vector3> HostEyes(DungeonView v)
        {
            var eyes = new List<Vector3>();
            var start = StartOfRound.Instance;
            // The 5-unit margin also counts players and cameras just outside the level.
            var overall = Overall(v).Expanded(5);
            if (start != null) foreach (var p in start.allPlayerScripts) {
                if (!Alive(p)) continue;
                Vector3 e = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
                // Without a gameplay camera, the eye is taken as 1.6 above the player's position.
                if (p.isInsideFactory || overall.Contains(Conv.V(e))) eyes.Add(e);
            }
            AddCameras(eyes, overall);
            return eyes;
        }

        // Every camera inside the given box that renders to a texture, except the radar camera.
        static void AddCameras(List<Vector3> eyes, Core.Box overall)
        {
            var start = StartOfRound.Instance;
            var radar = start != null && start.mapScreen != null ? start.mapScreen.mapCamera : null;
            foreach (var c in UnityEngine.Camera.allCameras)
            {
                // Only texture-rendering cameras count. The radar is handled by its rectangle in
                // Seen instead.
                if (c == null || c.targetTexture == null || c == radar) continue;
                var p = c.transform.position;
                if (overall.Contains(Conv.V(p))) eyes.Add(p);
            }
        }

        internal static bool[] Seen(DungeonView v, List<Vector3> eyes, bool adjacent, float margin, bool radar, bool requireLivingInShip)
        {
            // The indices match v.Tiles and v.Bounds.
            var seen = new bool[v.Tiles.Count];
            var sight = v.SightFor(margin);
            foreach (var e in eyes)
                Core.Sight.Seen(sight, Conv.V(e), adjacent, 10, seen);
            double rx0, rx1, rz0, rz1;
            if (radar && RadarRect(requireLivingInShip, out rx0, out rx1, out rz0, out rz1)) {
                // Any tile overlapping the radar area counts as seen.
                for (int i = 0; i < v.Bounds.Length; i++) {
                    if (v.Bounds[i].OverlapsXZ(rx0, rx1, rz0, rz1)) seen[i] = true;
                }
            }
            return seen;
        }

        // The tile itself and every tile whose bounds overlap the room.
        internal static List<int> RoomTiles(DungeonView v, int tile, Core.Box room)
        {
            // The tile itself is always included, whether or not it overlaps the room.
            var list = new List<int> { tile };
            for (int i = 0; i < v.Bounds.Length; i++) {
                // Overlaps are tested with a 0.3 tolerance.
                if (i != tile && Core.Box.Overlapping(v.Bounds[i], room, 0.3)) list.Add(i);
            }
            return list;
        }

        // Whether a living player or a visible body is inside the slightly expanded room; null when it is empty.
        internal static string Occupied(Core.Box room)
        {
            var start = StartOfRound.Instance;
            if (start == null) return null;
            // The 0.25 expansion catches someone standing right at the room's edge.
            var test = room.Expanded(0.25);
            foreach (var p in start.allPlayerScripts) {
                if (p == null) continue;
                if (Alive(p) && test.Contains(Conv.V(p.transform.position))) return "player inside";
                // Inactive bodies do not block a change.
                if (p.deadBody != null && p.deadBody.gameObject.activeInHierarchy
                    && test.Contains(Conv.V(p.deadBody.transform.position)))
                    return "body inside";
            }
            return null;
        }

        // The local client's version of the check: true when the room is neither occupied by the
        // local player nor visible through its eye, its cameras or the radar.
        internal static bool LocalClear(DungeonView v, Core.QueryMsg q, int tile)
        {
            var start = StartOfRound.Instance;
            if (start == null || v == null) return false;
            var me = start.localPlayerController;
            var room = new Core.Box(
                new Core.V3(q.MinX, q.MinY, q.MinZ), new Core.V3(q.MaxX, q.MaxY, q.MaxZ));
            var eyes = new List<Vector3>();
            if (me != null) {
                // A dead local player sees through the spectate camera instead.
                if (!me.isPlayerDead && me.gameplayCamera != null)
                    eyes.Add(me.gameplayCamera.transform.position);
                else if (start.spectateCamera != null)
                    eyes.Add(start.spectateCamera.transform.position);
                // Only a living local player blocks by being inside; a dead one blocks only by
                // sight.
                if (Alive(me) && room.Expanded(0.25).Contains(Conv.V(me.transform.position)))
                    return false;
            }
            AddCameras(eyes, Overall(v).Expanded(5));
            // The radar counts only while the local player is alive in the ship. That already
            // covers the living-in-ship rule, so Seen is not asked to check it again.
            bool shipRoom = me != null && Alive(me) && me.isInHangarShipRoom;
            bool[] seen = Seen(v, eyes, q.Adjacent, q.Margin, q.Radar && shipRoom, false);
            foreach (int i in RoomTiles(v, tile, room)) {
                // Indices outside the seen array are skipped.
                if (i >= 0 && i < seen.Length && seen[i]) return false;
            }
            return true;
        }
    }
}
