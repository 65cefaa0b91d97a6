using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using HarmonyLib;
using UnityEngine;
using LeMatrix.Core;

namespace LeMatrix;

/// <summary>
/// Index only means something for the door it was chosen for; ResolveSeal reads it back against
/// that door.
/// </summary>
internal sealed class SealSource
{
    // Kind 0: index into the door's blocker weights. Kind 1: index into the socket's fallback list.
    public byte Kind;
    public int Index;
    public GameObject? Prefab;
}

// ---------------------------------------------------------------------------
// The generated shell, translated into plain values. Everything downstream is
// arithmetic on this.

internal sealed class DungeonView
{
    public DunGen.Dungeon Dungeon = null!;
    public List<Tile> Tiles = new();
    public List<DoorwayConnection> Conns = new();
    public readonly Dictionary<Tile, int> TileIndex = new();
    public readonly Dictionary<Doorway, int> EdgeOf = new();

    public TileGraph Graph = null!;
    public SightWorld? Sight;
    public float SightMargin = -1f;
    public Box[] Bounds = null!;       // world axis-aligned hull of each tile
    public Box[] LocalBounds = null!;  // same hulls, in dungeon-root space (what the core uses)
    public V3[] TilePos = null!;       // tile origin, dungeon-root space
    public double[] TileYaw = null!;   // yaw relative to the root, where the tile is flat relative to it
    public V3[] TileScale = null!;     // local scale of each tile, or its world scale when not a direct child of the root
    public bool[] TileTilted = null!;  // tile off the shell plane: skipped, not guessed at
    public string? RootIssue;          // the dungeon root carries something the transplant assumes away

    // The dungeon root's frame in world space.
    public Frame Root = Frame.Identity;

    public double RootYaw;
    public readonly List<string> ExitNames = new();
    public Catalogue Cat = null!;
    public SocketTable Sockets = new();
    public string Interior = "?";
    public string FlowName = "?";

    // ---- find and translate

    internal static DunGen.Dungeon? CurrentDungeon()
    {
        var rm = RoundManager.Instance;
        if (rm == null || rm.dungeonGenerator == null || rm.dungeonGenerator.Generator == null) return null;
        return rm.dungeonGenerator.Generator.CurrentDungeon;
    }

    internal static DungeonView Build(DunGen.Dungeon d)
    {
        var v = new DungeonView { Dungeon = d };
        v.Tiles = d.AllTiles.ToList();
        // Null tiles keep their slot in Tiles, so indices match list positions. A tile listed
        // twice keeps its first index.
        for (int i = 0; i < v.Tiles.Count; i++) if (v.Tiles[i] != null && !v.TileIndex.ContainsKey(v.Tiles[i])) v.TileIndex[v.Tiles[i]] = i;
        v.Conns = d.Connections.ToList();
        v.Graph = new TileGraph(v.Tiles.Count);

        for (int i = 0; i < v.Conns.Count; i++)
        {
            DoorwayConnection c = v.Conns[i];
            // Every connection reaches AddEdge, broken ones as (-1, -1). This keeps the i-th edge
            // in line with Conns[i] and with the EdgeOf values.
            int a = -1, b = -1;
            if (c != null && c.A != null && c.B != null)
            {
                a = v.IndexOf(c.A.Tile);
                b = v.IndexOf(c.B.Tile);
                v.EdgeOf[c.A] = i;
                v.EdgeOf[c.B] = i;
            }
            v.Graph.AddEdge(a, b);
        }

        // Must come before FindExits, which locates exits through Bounds.
        v.BuildTileFrames(d);
        v.RootYaw = 0;
        v.FindExits();
        v.FlowName = d.DungeonFlow != null ? d.DungeonFlow.name : "?";
        v.Interior = InteriorName(v.FlowName);
        return v;
    }

    private void BuildTileFrames(DunGen.Dungeon d)
    {
        Transform rt = d.transform;
        Root = Conv.F(rt);
        V3 rscale = Conv.V(rt.lossyScale);
        // A scaled root is recorded as an issue, not refused.
        if (!V3.IsOne(rscale, 0.001)) RootIssue = "dungeon root scaled (" + rscale + ")";

        int n = Tiles.Count;
        Bounds = new Box[n]; LocalBounds = new Box[n]; TilePos = new V3[n];
        TileYaw = new double[n]; TileScale = new V3[n]; TileTilted = new bool[n];
        // A zero-size box a million units out, so a null tile's slot never holds a point near the
        // dungeon.
        var dead = new Box(new V3(1e6, 1e6, 1e6), new V3(1e6, 1e6, 1e6));
        Quaternion rootWorldRotation = rt.rotation;
        for (int i = 0; i < n; i++)
        {
            Tile? t = Tiles[i];
            TileScale[i] = V3.One;
            if (t == null) { Bounds[i] = dead; LocalBounds[i] = dead; continue; }

            Transform tt = t.transform;
            Quaternion shellRotation = tt.rotation;
            Tilt.Relative(
                rootWorldRotation.x, rootWorldRotation.y, rootWorldRotation.z, rootWorldRotation.w,
                shellRotation.x, shellRotation.y, shellRotation.z, shellRotation.w,
                out double rx, out double ry, out double rz, out double rw);
            // A tilted tile still stores its yaw, but only flat tiles use it for their hull.
            TileTilted[i] = !Tilt.YawOnly(rx, ry, rz, rw, 0.5, out double yaw);
            TileYaw[i] = yaw;
            TilePos[i] = Root.ToLocal(Conv.V(tt.position));       // local to the ROOT, which is what the hulls are in
            // A direct child's local scale is already relative to the root. Deeper tiles fall back
            // to world scale.
            TileScale[i] = tt.parent == rt ? Conv.V(tt.localScale) : Conv.V(tt.lossyScale);

            bool derived = false;
            // Where the tile is flat to the root, its hull comes from its own
            // placement bounds, placed by scale, yaw and position.
            try
            {
                // Any exception here falls back to the tile's world bounds.
                if (!TileTilted[i] && t.Placement != null)
                {
                    LocalBounds[i] = Yaw.PlaceBox(Conv.B(t.Placement.LocalBounds), TileScale[i], yaw, TilePos[i]);
                    Bounds[i] = Root.ToWorldAabb(LocalBounds[i]);
                    derived = true;
                }
            }
            catch { derived = false; }
            if (!derived)
            {
                // Otherwise the tile's own world bounds, carried into root space.
                Bounds[i] = Conv.B(t.Bounds);
                // When the root is rotated, this hull is looser than the derived one.
                LocalBounds[i] = ToLocalAabb(Bounds[i]);
            }
        }
    }

    // A world hull as a root-space hull.
    // The corners are exact; the hull stays axis-aligned, which is conservative.
    internal Box ToLocalAabb(Box world)
    {
        // Bits 0, 1 and 2 of i pick min or max for X, Y and Z, so i = 5 gives (Max.X, Min.Y,
        // Max.Z). Under a 45-degree root yaw, a 2 by 2 world square becomes a hull about 2.83
        // wide.
        V3 min = new V3(double.MaxValue, double.MaxValue, double.MaxValue);
        V3 max = new V3(double.MinValue, double.MinValue, double.MinValue);
        for (int i = 0; i < 8; i++)
        {
            V3 c = new V3(((i & 1) == 0) ? world.Min.X : world.Max.X,
                (i & 2) == 0 ? world.Min.Y : world.Max.Y,
                (i & 4) == 0 ? world.Min.Z : world.Max.Z);
            V3 p = Root.ToLocal(c);
            min = new V3(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new V3(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        return new Box(min, max);
    }

    internal Box ToWorld(Box local) => Root.ToWorldAabb(local);

    internal string RootDescription() => "dungeon root rotation (" +
        (Dungeon != null ? Dungeon.transform.rotation.eulerAngles : Vector3.zero).x.ToString("0.0") + ", " +
        (Dungeon != null ? Dungeon.transform.rotation.eulerAngles : Vector3.zero).y.ToString("0.0") + ", " +
        (Dungeon != null ? Dungeon.transform.rotation.eulerAngles : Vector3.zero).z.ToString("0.0") + "), tilt " + Root.TiltDegrees().ToString("0.0") + " degrees";

    internal int IndexOf(Tile t) => t != null && TileIndex.TryGetValue(t, out int i) ? i : -1;

    // ---- exits

    // Fire exits are found by what they do (EntranceTeleport.isEntranceToBuilding),
    // never by their transform name, so a flow that renames theirs is unaffected.
    internal void RefreshExits()
    {
        // FindExits skips tiles already listed, so both lists are emptied first.
        Graph.Exits.Clear();
        ExitNames.Clear();
        FindExits();
    }

    private void FindExits()
    {
        // FindObjectsOfType ignores inactive objects, and the truthiness test drops destroyed
        // ones. Ordering by entranceId keeps the result stable. A second exit in an already listed
        // tile is dropped from both lists, which are only ever added to together.
        foreach (EntranceTeleport e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                     .Where(e => e && !e.isEntranceToBuilding).OrderBy(e => e.entranceId).ToList())
        {
            int ti = TileAt(e.transform.position);
            if (ti >= 0 && !Graph.Exits.Contains(ti))
            {
                Graph.Exits.Add(ti);
                ExitNames.Add(e.entranceId == 0 ? "main entrance" : "fire exit " + e.entranceId);
            }
        }
    }

    /// <summary>
    /// First pass: among hulls containing the point within 0.25, the nearest centre wins. Otherwise
    /// the nearest centre within 10 units wins, else -1.
    /// </summary>
    internal int TileAt(Vector3 p)
    {
        V3 q = Conv.V(p);
        int best = -1; double bd = double.MaxValue;
        for (int i = 0; i < Bounds.Length; i++)
            if (Bounds[i].Contains(q, 0.25) && V3.Distance(Bounds[i].Center, q) < bd)
            { bd = V3.Distance(Bounds[i].Center, q); best = i; }
        if (best >= 0) return best;
        for (int i = 0; i < Bounds.Length; i++)
        {
            double d = V3.Distance(Bounds[i].Center, q);
            if (d <= 10 && d < bd) { bd = d; best = i; }
        }
        return best;
    }

    // ---- sight

    internal SightWorld SightFor(float margin)
    {
        // Rebuilt only when the margin moves by 0.001 or more. Tiles shares the world-space Bounds
        // array.
        if (Sight != null && Math.Abs(SightMargin - margin) < 0.001) return Sight;
        var w = new SightWorld { Tiles = Bounds };
        foreach (DoorwayConnection c in Conns)
        {
            if (c == null || c.A == null || c.B == null) continue;
            int ta = IndexOf(c.A.Tile), tb = IndexOf(c.B.Tile);
            if (ta < 0 || tb < 0) continue;
            Transform t = c.A.transform;
            // Portals are taken from side A. A missing socket gives a zero-size portal. Size
            // scales by the absolute lossy scale, so a 2 by 3 socket at scale (1.5, 1, 1) spans 3
            // by 3.
            Vector2 sz = c.A.Socket != null ? c.A.Socket.Size : Vector2.zero;
            Vector3 sc = t.lossyScale;
            w.Portals.Add(SightWorld.MakePortal(ta, tb, Conv.V(t.position), Conv.V(t.right), Conv.V(t.up),
                sz.x * Mathf.Abs(sc.x), sz.y * Mathf.Abs(sc.y), margin));
        }
        w.Index();
        Sight = w;
        SightMargin = margin;
        return w;
    }

    internal Catalogue GetCatalogue()
    {
        // Built once, on first use, with this view's socket table, so socket ids agree with
        // SealFor and ResolveSeal.
        if (Cat == null) Cat = Catalogue.Build(Dungeon.DungeonFlow, Sockets);
        return Cat;
    }

    // ---- doorway sealing

    // The same blocker the game would hang there: the door's own blocker
    // prefab weights, else the socket's fallback blockers.
    internal SealSource? SealFor(Doorway d, System.Random? rng)
    {
        if (d == null) return null;
        if (d.BlockerPrefabWeights != null)
        {
            var cand = new List<int>();
            for (int i = 0; i < d.BlockerPrefabWeights.Count; i++)
                if (Doors.Viable(d.BlockerPrefabWeights[i]) && Components.Check(d.BlockerPrefabWeights[i].GameObject, false) == null) cand.Add(i);
            if (cand.Count > 0)
            {
                int pick = cand[0];
                if (rng != null && cand.Count > 1)
                    pick = cand[Picker.Draw(cand.Select(i => (double)d.BlockerPrefabWeights[i].Weight).ToList(), rng)];
                return new SealSource { Kind = 0, Index = pick, Prefab = d.BlockerPrefabWeights[pick].GameObject };
            }
        }
        // The fallback is the first passing entry in frequency order. Index is its position in the
        // unfiltered fallback list, which ResolveSeal expects.
        var list = GetCatalogue().FallbackBlockers(Sockets.Id(d.Socket));
        for (int i = 0; i < list.Count; i++)
            if (Components.Check(list[i], false) == null)
                return new SealSource { Kind = 1, Index = i, Prefab = list[i] };
        return null;
    }

    // The prefab a seal source means for THIS door: an index into the door's
    // own blocker weights, or into its socket's fallback list.
    internal GameObject? ResolveSeal(Doorway d, byte kind, int index)
    {
        if (d == null) return null;
        // Any kind other than 0 is read as a fallback index.
        if (kind == 0)
        {
            if (d.BlockerPrefabWeights == null || index < 0 || index >= d.BlockerPrefabWeights.Count
                || d.BlockerPrefabWeights[index] == null) return null;
            return d.BlockerPrefabWeights[index].GameObject;
        }
        var list = GetCatalogue().FallbackBlockers(Sockets.Id(d.Socket));
        return index >= 0 && index < list.Count ? list[index] : null;
    }

    // ---- fingerprint of the tile layout

    internal uint Fingerprint(out int count)
    {
        // Null tiles add an empty name and a zero position so the two lists stay the same length.
        // Positions are world positions, so moving the root changes the result.
        var names = new List<string>(); var pos = new List<V3>();
        foreach (Tile t in Tiles)
        {
            names.Add(t != null && t.Prefab != null ? t.Prefab.name : "");
            pos.Add(t != null ? Conv.V(t.transform.position) : V3.Zero);
        }
        count = Tiles.Count;
        return LeMatrix.Core.Fingerprint.Of(names, pos);
    }

    /// <summary>
    /// LethalLevelLoader is read by reflection, so the lookup works without it. Its absence, any
    /// exception, or an empty name all fall back to the flow name.
    /// </summary>
    internal static string InteriorName(string flowName)
    {
        try
        {
            Type? managerType = QuietTypes.Find("LethalLevelLoader.DungeonManager");
            var currentProperty = managerType != null ? AccessTools.Property(managerType, "CurrentExtendedDungeonFlow") : null;
            object? cur = currentProperty != null ? currentProperty.GetValue(null, null) : null;
            if (cur != null)
            {
                var nameProperty = AccessTools.Property(cur.GetType(), "DungeonName");
                string? n = nameProperty != null ? nameProperty.GetValue(cur, null) as string : null;
                if (!string.IsNullOrEmpty(n)) return n;
            }
        }
        catch { }
        return flowName;
    }

    // The interior allow/deny lists, with the reason given so a refusal is
    // plain rather than a silent miss.
    internal bool InteriorAllowed(out string why)
    {
        // Deny is checked first and wins over Allow. A match on either the interior name or the
        // flow name is enough. "*" in Allow admits anything not denied.
        var allow = ListParse.Names(Plugin.InteriorAllow.Value);
        var deny = ListParse.Names(Plugin.InteriorDeny.Value);
        if (deny.Contains(Interior) || deny.Contains(FlowName)) { why = "interior '" + Interior + "' is in Deny"; return false; }
        if (allow.Contains("*") || allow.Contains(Interior) || allow.Contains(FlowName)) { why = null!; return true; }
        why = "interior '" + Interior + "' (flow " + FlowName + ") isn't in Allow";
        return false;
    }
}
