/*
 * Plain data types for rooms placed on tiles and their doors, for the plans that change a room or
 * seal its doors, and for the settings and counters of the search that builds those plans. Picker
 * reads a SwapPlan's Tile, Mode, OwnPrefab and RemovedEdges. It adds RemovedEdges to the edges
 * already removed and then checks that every player can still reach an exit.
 */
using System;
using System.Collections.Generic;

namespace LeMatrix.Core {
  public sealed class RoomDef {
    public int Tile;
    public int PrefabKey;
    public V3 Pos;
    public double Yaw;             // degrees about +y
    public Box Bounds;             // world placed bounds of the chosen instance
    public V3 Scale = V3.One;
    public readonly List<UsedDoor> Used = new List<UsedDoor>();
  }

  public sealed class UsedDoor {
    public int DoorIndex; // prefab door index
    public V3 Pos;        // world position of the door
    public V3 Fwd;        // world direction, away from the room
    public int NeighbourSocket;
    public int Edge;
    public int NeighbourTile;
    public bool CanDrop;

    /// <summary>Whether this door can be closed from inside.</summary>
    public bool CanSealSelf;
  }

  public sealed class SwapPlan {
    public SwapMode Mode;
    public int Tile;
    public int PrefabKey = -1;
    public double Yaw;
    public V3 Pos;
    public bool OutsideOriginal;
    public Box NewBounds;
    public readonly List<int[]> Keep = new List<int[]>();
    public readonly List<int> Drop = new List<int>();
    public readonly List<int> Extra = new List<int>();
    /// <summary>
    /// Graph edge ids this plan closes. Picker rejects the plan if any of them is on a single-exit
    /// route or would leave some player with no exit.
    /// </summary>
    public readonly List<int> RemovedEdges = new List<int>();
    /// <summary>
    /// A plan whose Mode isn't SealOnly and whose OwnPrefab is false gets its Picker weight
    /// multiplied by DifferentPrefabBonus and adds 2 to the cluster score.
    /// </summary>
    public bool OwnPrefab;

    public string Describe(Func<int, string> prefabName) {
      // SealOnly expects at least one entry in Drop and names only the first.
      if (Mode == SwapMode.SealOnly) return "SealOnly door " + Drop[0].ToString();
      // With no name lookup the numeric prefab key is shown, and yaw is rounded to whole degrees.
      return Mode + " " + (prefabName != null ? prefabName(PrefabKey) : PrefabKey.ToString())
             + " yaw " + Yaw.ToString("0") + ", keeps " + Keep.Count + ", seals " + Drop.Count
             + ", extra " + Extra.Count;
    }
  }

  public sealed class SearchSettings {
    public double PosTol = 0.1;
    public double DotTol = 0.99;
    public double YawTol = 0.5;
    public double ContainTol = 0.25;
    public double OverlapThreshold = 0.01;
    public bool AllowRotatedSelf = true;
    public bool RequireWithinOriginal = true;
    public double RootYaw;
    public bool GeneratorAllowsRotation = true;
    public bool GeneratorOverridesRotation;
    public IList<Box> TileBounds;
    public IList<V3> Obstacles;
    /// <summary>
    /// By default two sockets connect only when their ids are equal, and any pair of tiles may
    /// connect.
    /// </summary>
    public Func<int, int, bool> SocketsConnect = (a, b) => a == b;
    public Func<int, int, bool> TilesConnect = (p, t) => true;
    public bool GenerateSeals = true;
  }

  public sealed class SearchStats {
    public int Prefabs, Anchors, Plans;
    public int RejRotation, RejTags, RejCannotDrop, RejExtraOpen, RejOutside, RejOverlap, RejIdentical, RejScale;
    public int OutsideButOtherwiseValid;
    /// <summary>
    /// Adds every counter of another run into this one, so the stats from several searches sum to
    /// one total.
    /// </summary>
    public void Add(SearchStats o) {
      Prefabs += o.Prefabs; Anchors += o.Anchors; Plans += o.Plans;
      RejRotation += o.RejRotation; RejTags += o.RejTags; RejCannotDrop += o.RejCannotDrop;
      RejExtraOpen += o.RejExtraOpen; RejOutside += o.RejOutside; RejOverlap += o.RejOverlap;
      RejIdentical += o.RejIdentical; RejScale += o.RejScale;
      OutsideButOtherwiseValid += o.OutsideButOtherwiseValid;
    }
  }
}
