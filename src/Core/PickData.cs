using System;
using System.Collections.Generic;

namespace LeMatrix.Core {
  /// <summary>The snapshot Picker.Pick works on.</summary>
  public sealed class PickWorld {
    public TileGraph Graph;
    public IList<int> PlayerTiles;
    /// <summary>Index into PlayerTiles of a forced target, or -1.</summary>
    public int Target = -1;
    public Func<int, bool> Seen;
    public ICollection<int> ActiveRemovedEdges;
    public ICollection<int> BusyTiles = new HashSet<int>();
    public Func<int, bool> Eligible = t => true;
    public Func<int, List<SwapPlan>> PlansFor;
  }

  public sealed class PickSettings {
    public double[] ExitWeights;
    public double RouteBonus = 1, CutClosestBonus = 1, DifferentPrefabBonus = 1, ExitNeighbourBonus = 1;
    /// <summary>Indexed by SwapMode.</summary>
    public double[] ModeWeights;
    public int MinRooms = 1, MaxRooms = 5, CandidateLimit = 20, ClusterRadius = 6;
    /// <summary>How many clusters are grown and scored before the best is kept.</summary>
    public int Attempts = 8;
  }

  public sealed class PickResult {
    public string FailReason;
    public int TargetIndex = -1, TargetTile = -1, TargetExit = -1, TargetExitHops = -1;
    public int Candidates, CandidatesWithPlans, Target;
    public bool DeadEnd, Unreachable, HasExitNeighbour;
    public int Detour;
    public double Score;
    public readonly List<string> Notes = new List<string>();
    public readonly List<Pick> Picks = new List<Pick>();
  }

  public sealed class Pick {
    public int Tile, Hops, TargetHops;
    public SwapPlan Plan;
    public bool OnRoute, CutsClosest;
    public double Weight;
  }

  /// <summary>A player's way out: the exits (indices into Graph.Exits) it can reach and the
  /// shortest route to the closest.</summary>
  public sealed class PlayerRoute {
    public int Tile;
    public readonly List<int> Reachable = new List<int>();
    public int ClosestExit = -1, ClosestDist = -1;
    public List<int> RouteTiles = new List<int>();
    public List<int> RouteEdges = new List<int>();
    public bool SingleExit { get { return Reachable.Count == 1; } }
  }
}
