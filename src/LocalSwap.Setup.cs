using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using LeMatrix.Core;
using Object = UnityEngine.Object;

namespace LeMatrix;

internal sealed partial class LocalSwap
{
    /// <summary>
    /// Make the fresh copy a tile like the generator's: its Tile and Doorways carry what a placed
    /// tile carries, its props are rolled from the host's seed, what would re-run is stripped, the
    /// kept doorways are open and the extra ones closed. Returns null or why it failed.
    /// </summary>
    private string? Setup(GameObject inst, GameObject prefab)
    {
        inst.name = prefab.name + " (LeMatrix #" + Msg.SwapId + ")";
        Tile? tile = inst.GetComponent<Tile>();
        Tile? prefabTile = prefab.GetComponent<Tile>();
        if (tile == null || prefabTile == null || prefabTile.Placement == null) return "replacement has no tile bounds";

        Bounds local = prefabTile.Placement.LocalBounds;
        var placement = new TilePlacementData();
        PlacementLocalBounds(placement) = local;
        TilePlacement(tile) = placement;
        TilePrefab(tile) = prefab;
        TileDungeon(tile) = View.Dungeon;
        if (TileTrigger(tile) == null)
        {
            var trigger = inst.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.center = local.center;
            trigger.size = local.size;
            TileTrigger(tile) = trigger;
        }

        // The host numbers the replacement's doorways as the catalogue does: active ones in order.
        List<Doorway> doors = Doors.Active(inst);
        foreach (Doorway d in tile.AllDoorways) if (d != null) { DoorTile(d) = tile; DoorPlaced(d) = true; }
        tile.UsedDoorways.Clear();
        var rng = new RandomStream(Msg.Seed);
        foreach (int[] k in Msg.Keep)
        {
            if (k[0] < 0 || k[0] >= Orig.AllDoorways.Count || k[1] < 0 || k[1] >= doors.Count) return "kept doorway out of range";
            Doorway d = doors[k[1]], was = Orig.AllDoorways[k[0]];
            Open(d, true);
            d.ConnectedDoorway = was.ConnectedDoorway;
            d.UsedDoorPrefabInstance = was.UsedDoorPrefabInstance;
            tile.UsedDoorways.Add(d);
        }
        foreach (int e in Msg.Extra)
        {
            if (e < 0 || e >= doors.Count) return "extra doorway out of range";
            if (!Close(doors[e], rng)) return "extra doorway " + e + " has no blocker";
        }

        ProcessProps(inst, tile, rng);
        Strip(inst);
        if (inst.GetComponentsInChildren<NetworkObject>(true).Length > 0) return "replacement has a network object";

        Box placed = View.ToWorld(Yaw.PlaceBox(Conv.B(local), Conv.V(_prefabScale), Msg.Yaw, Conv.V(Pos)));
        Bounds = Box.Union(View.Bounds[Msg.Tile], placed);
        return null;
    }

    private static void Open(Doorway d, bool open)
    {
        foreach (var b in d.BlockerSceneObjects) if (b != null) b.SetActive(!open);
        foreach (var c in d.ConnectorSceneObjects) if (c != null) c.SetActive(open);
    }

    // Closed with the doorway's own blocker: its scene blocker, else one of its blocker prefabs.
    private static bool Close(Doorway d, RandomStream rng)
    {
        Open(d, false);
        if (d.BlockerSceneObjects.Exists(b => b != null)) return true;
        var weights = d.BlockerPrefabWeights.FindAll(Doors.Viable);
        if (weights.Count == 0) return false;
        var list = new List<double>();
        foreach (var w in weights) list.Add(w.Weight);
        GameObject blocker = Object.Instantiate(weights[Picker.Draw(list, new System.Random(rng.Next()))].GameObject, d.transform);
        blocker.transform.localPosition = d.BlockerPrefabPositionOffset;
        if (d.AvoidRotatingBlockerPrefab) blocker.transform.rotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);
        else blocker.transform.localRotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);
        return true;
    }
}
