/*
 * Builds a catalogue of the tile prefabs that a dungeon flow can place, and a ranked list of door
 * blockers for each socket. Build walks every tile set the flow uses and adds each distinct prefab
 * once, keyed by where it first appears. Describe turns each prefab into a PrefabDef and marks it
 * unusable, with a reason, at the first check it fails. For adds prefabs met later with no
 * address, but the fallback blocker lists are built only once, inside Build. Resolve turns a set
 * and weight address back into a prefab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DunGen;
using DunGen.Graph;
using HarmonyLib;
using UnityEngine;
using LeMatrix.Core;

namespace LeMatrix;

internal sealed class CatEntry
{
    /// <summary>
    /// Always equal to the entry's position in Entries, which lets NameOf index by key.
    /// </summary>
    public int Key;
    public GameObject Prefab = null!;
    public Tile? PrefabTile;           // the Tile component on the prefab's root
    /// <summary>
    /// Set and Weight stay -1 when the entry came through For rather than a tile set.
    /// </summary>
    public int Set = -1;
    public int Weight = -1;
    public PrefabDef? Def;             // pure data, built once, handed to the core
    /// <summary>
    /// Written together with Def.Usable = false by Reject, and null when every check passed.
    /// </summary>
    public string? Reject;
}

internal sealed class Catalogue
{
    public readonly List<CatEntry> Entries = new();
    private readonly Dictionary<GameObject, CatEntry> _byPrefab = new();
    private readonly Dictionary<int, List<GameObject>> _fallback = new();

    public DungeonFlow? Flow;
    public TileSet[] Sets = new TileSet[0];
    public SocketTable Sockets = null!;
    public double BuildMs;

    // ---- build

    internal static Catalogue Build(DungeonFlow? flow, SocketTable sockets)
    {
        var sw = Stopwatch.StartNew();
        var c = new Catalogue { Flow = flow, Sockets = sockets };
        // A null flow, a null result or any exception from GetUsedTileSets all leave Sets empty.
        try { c.Sets = flow != null ? (flow.GetUsedTileSets() ?? new TileSet[0]) : new TileSet[0]; }
        catch { c.Sets = new TileSet[0]; }

        for (int s = 0; s < c.Sets.Length; s++)
        {
            TileSet ts = c.Sets[s];
            if (ts == null || ts.TileWeights == null || ts.TileWeights.Weights == null) continue;
            for (int w = 0; w < ts.TileWeights.Weights.Count; w++)
            {
                GameObject? go = ts.TileWeights.Weights[w] != null ? ts.TileWeights.Weights[w].Value : null;
                // The first occurrence wins, so a prefab that appears in two sets keeps the set
                // and weight indices where it was first met.
                if (go == null || c._byPrefab.ContainsKey(go)) continue;
                c.Add(go, s, w);
            }
        }
        c.BuildFallbackBlockers();
        c.BuildMs = sw.Elapsed.TotalMilliseconds;
        return c;
    }

    private CatEntry Add(GameObject go, int set, int weight)
    {
        // Entries.Count is read before the add, so Key matches the new index.
        var e = new CatEntry { Key = Entries.Count, Prefab = go, Set = set, Weight = weight };
        Entries.Add(e);
        _byPrefab[go] = e;
        Describe(e);
        return e;
    }

    internal CatEntry? For(GameObject? go)
    {
        if (go == null) return null;
        if (_byPrefab.TryGetValue(go, out var e)) return e;
        // An unknown prefab is registered with address -1, -1, so repeat calls return the same
        // entry.
        return Add(go, -1, -1);
    }

    private void Describe(CatEntry e)
    {
        GameObject go = e.Prefab;
        // Def is created before any check, because Reject writes Usable through it.
        var d = new PrefabDef { Key = e.Key, Name = go.name };
        e.Def = d;

        e.PrefabTile = go.GetComponent<Tile>();
        // The checks stop at the first failure, so doors are recorded only for prefabs with a
        // Tile, an active root, positive scale and bounds. A later component rejection still keeps
        // its doors.
        if (e.PrefabTile == null) { Reject(e, "no Tile component"); return; }
        if (!go.activeSelf) { Reject(e, "inactive root"); return; }
        d.Scale = Conv.V(go.transform.localScale);
        if (!V3.AllPositive(d.Scale, 0.001)) { Reject(e, "negative or zero root scale"); return; }
        if (e.PrefabTile.Placement == null || !e.PrefabTile.HasValidBounds) { Reject(e, "no tile bounds"); return; }
        d.LocalBounds = Conv.B(e.PrefabTile.Placement.LocalBounds);
        d.AllowRotation = e.PrefabTile.AllowRotation;

        Transform t = go.transform;
        var doors = Doors.Active(go);
        for (int i = 0; i < doors.Count; i++)
        {
            Doorway dw = doors[i];
            // Position and facing are stored in the prefab root's local space.
            d.Doors.Add(new DoorDef
            {
                Index = i,
                Pos = Conv.V(t.InverseTransformPoint(dw.transform.position)),
                Fwd = Conv.V(t.InverseTransformDirection(dw.transform.forward)),
                Socket = Sockets.Id(dw.Socket),
                SelfSeal = Doors.SelfSeal(dw),
            });
        }

        string? why = Components.Check(go, Plugin.AllowModdedComponents.Value);
        if (why != null) Reject(e, why);
    }

    private static void Reject(CatEntry e, string why) { e.Reject = why; e.Def!.Usable = false; }

    // For every socket, the ordinary small things that really do appear there.
    // These still have normal blocker weights; they are only reused when the
    // same socket has no valid door blocker of its own.
    private void BuildFallbackBlockers()
    {
        // freq counts how many viable door slots list each blocker per socket, and first keeps the
        // order in which blockers were first seen.
        var freq = new Dictionary<int, Dictionary<GameObject, int>>();
        var first = new Dictionary<int, List<GameObject>>();
        foreach (CatEntry e in Entries)
        {
            if (e.Prefab == null) continue;
            foreach (Doorway dw in Doors.Active(e.Prefab))
            {
                int sid = Sockets.Id(dw.Socket);
                if (sid < 0 || dw.BlockerPrefabWeights == null) continue;
                foreach (GameObjectWeight w in dw.BlockerPrefabWeights)
                {
                    if (!Doors.Viable(w)) continue;
                    if (!freq.ContainsKey(sid)) { freq[sid] = new Dictionary<GameObject, int>(); first[sid] = new List<GameObject>(); }
                    freq[sid].TryGetValue(w.GameObject, out int n);
                    if (n == 0) first[sid].Add(w.GameObject);
                    freq[sid][w.GameObject] = n + 1;
                }
            }
        }
        foreach (var kv in first)
        {
            var f = freq[kv.Key];
            // The blockers are sorted by count, highest first, with ties kept in first-seen order.
            // For example, if A is seen twice, B once and C twice, the list is A, C, B.
            _fallback[kv.Key] = kv.Value
                .Select((g, i) => new { g, i })
                .OrderByDescending(x => f[x.g]).ThenBy(x => x.i)
                .Select(x => x.g).ToList();
        }
    }

    /// <summary>
    /// A socket with no blockers gets a new empty list, never null.
    /// </summary>
    internal List<GameObject> FallbackBlockers(int socket) =>
        _fallback.TryGetValue(socket, out var l) ? l : new List<GameObject>();

    // One prefab from the flow, by the picker's own address.
    internal GameObject? Resolve(int set, int weight, GameObject? roomOwnPrefab)
    {
        // A negative set means the room has no set address, so the caller's own prefab is
        // returned.
        if (set < 0) return roomOwnPrefab;              // room in no set
        if (set >= Sets.Length || Sets[set] == null || Sets[set].TileWeights == null) return null;
        var list = Sets[set].TileWeights.Weights;
        // Any index outside the set or weight list gives null instead of throwing.
        if (list == null || weight < 0 || weight >= list.Count || list[weight] == null) return null;
        return list[weight].Value;
    }

    internal string NameOf(int key) =>
        key >= 0 && key < Entries.Count && Entries[key].Prefab != null ? Entries[key].Prefab.name : "?";
}
