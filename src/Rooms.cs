using System.Collections.Generic;
using DunGen;
using UnityEngine;
using LeMatrix.Core;

namespace LeMatrix;

// ---------------------------------------------------------------------------
// A tile of the view as the core sees it: whether it may change, and its
// RoomDef in dungeon-root space, with the seal chosen for every side that
// can be closed.

internal static class Rooms
{
    internal static SearchSettings Settings(DungeonView v) => new()
    {
        AllowRotatedSelf = Plugin.AllowRotatedSelf.Value,
        RequireWithinOriginal = Plugin.RequireWithinOriginalBounds.Value,
        RootYaw = v.RootYaw,
        TileBounds = v.LocalBounds,
        SocketsConnect = v.Sockets.Connect,
    };

    /// <summary>Null when the tile may change, else the short reason the survey counts.</summary>
    internal static string? Ineligible(DungeonView v, int t, ContentScan scan)
    {
        Tile tile = v.Tiles[t];
        if (tile == null || tile.Prefab == null) return "missing tile";
        if (v.Graph.IsExit(t)) return "exit tile";
        if (!tile.gameObject.activeInHierarchy) return "already changed";
        if (v.TileTilted[t]) return "tilted";
        CatEntry? e = v.GetCatalogue().For(tile.Prefab);
        if (e == null || !e.Def!.Usable) return "prefab rejected (" + (e?.Reject ?? "missing") + ")";
        var doors = new List<Vector3>();
        foreach (var d in tile.UsedDoorways) if (d != null) doors.Add(d.transform.position);
        string? pinned = scan.Inside(v.Bounds[t], false, doors);
        return pinned != null ? "has " + pinned : null;
    }

    internal static RoomDef Describe(DungeonView v, int t, ContentScan scan, Dictionary<Doorway, SealSource> seals, System.Random? rng)
    {
        Tile tile = v.Tiles[t];
        var room = new RoomDef
        {
            Tile = t, PrefabKey = v.GetCatalogue().For(tile.Prefab)!.Key, Pos = v.TilePos[t], Yaw = v.TileYaw[t],
            Scale = v.TileScale[t], Bounds = v.LocalBounds[t],
        };
        foreach (Doorway d in tile.UsedDoorways)
        {
            Doorway? other = d != null ? d.ConnectedDoorway : null;
            if (other == null) continue;
            V3 pos = v.Root.ToLocal(Conv.V(d.transform.position));
            room.Used.Add(new UsedDoor
            {
                DoorIndex = tile.AllDoorways.IndexOf(d),
                Pos = pos,
                Fwd = v.Root.ToLocal(Conv.V(d.transform.position + d.transform.forward)) - pos,
                NeighbourSocket = v.Sockets.Id(other.Socket),
                NeighbourTile = v.IndexOf(other.Tile),
                Edge = v.EdgeOf.TryGetValue(d, out int edge) ? edge : -1,
                CanDrop = Sealable(v, other, seals, rng),
                CanSealSelf = Sealable(v, d, seals, rng),
            });
        }
        return room;
    }

    // Whether the doorway can be sealed. Its seal is chosen once and kept for AddSeal.
    private static bool Sealable(DungeonView v, Doorway d, Dictionary<Doorway, SealSource> seals, System.Random? rng)
    {
        if (seals.TryGetValue(d, out var kept) && kept != null) return true;
        SealSource? s = v.SealFor(d, rng);
        if (s == null) return false;
        seals[d] = s;
        return true;
    }
}
