using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using HarmonyLib;
using LeMatrix.Core;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LeMatrix;

/// <summary>
/// The one local act of a round: hide one tile, put its replacement where it was,
/// move that tile's neighbourhood onto the replacement, close its cut-off doors with
/// the prefab's own blocker. Build first, commit only when all of that is done.
/// </summary>
internal sealed partial class LocalSwap
{
    public readonly PrepareMsg Msg;
    public readonly DungeonView View;
    public Tile Orig;
    public GameObject Repl;

    /// <summary>The replacement is built and the dungeon has not been touched yet.</summary>
    public bool Ready;
    public bool Committed;
    public bool Cancelled;
    public bool Failed;
    public string FailReason;
    public Box Bounds;

    /// <summary>
    /// These are undo records that Undo replays and then clears.
    /// </summary>
    private readonly List<FrameMove> _moved = new List<FrameMove>();
    private readonly List<GameObject> _hidden = new List<GameObject>();
    private readonly List<GameObject> _blockers = new List<GameObject>();
    private readonly List<Animator> _anims = new List<Animator>();
    private readonly List<Light> _lights = new List<Light>();
    private List<Animator> _origAnims;
    private List<Light> _origLights;
    private bool _origOff;
    /// <summary>
    /// Stays one until Prepare reads the prefab's scale.
    /// </summary>
    private Vector3 _prefabScale = Vector3.one;

    public LocalSwap(PrepareMsg msg, DungeonView view) { Msg = msg; View = view; }

    private Vector3 Pos => new Vector3(Msg.Px, Msg.Py, Msg.Pz);
    private Quaternion Rot => Quaternion.Euler(0f, Msg.Yaw, 0f);
    private Transform Root => View.Dungeon.transform;

    /// <summary>
    /// Call only after parenting to Root, because all three values are local.
    /// </summary>
    private void Place(Transform t) { t.localPosition = Pos; t.localRotation = Rot; t.localScale = _prefabScale; }

    /// <summary>
    /// Everything that may fail before the dungeon is touched. On success the
    /// replacement exists, is named and is valid, and the original is unchanged.
    /// Otherwise whatever was made has been destroyed and <see cref="Failed"/> is set.
    /// </summary>
    public IEnumerator Prepare(Action<bool, string> done)
    {
        GameObject prefab = null;
        string why;
        try { why = Validate(out prefab); }
        catch (Exception e) { why = "validate: " + e.Message; }
        if (why != null) { Fail(why); done(false, why); yield break; }

        // SealOnly makes nothing, so prefab stays null and Bounds come from the existing tile.
        if (Msg.Mode == SwapMode.SealOnly)
        {
            Bounds = View.Bounds[Msg.Tile];
            Ready = true;
            done(true, null);
            yield break;
        }

        GameObject inst = null, holder = null;
        // Place applies this scale, so the replacement keeps the prefab's own scale.
        _prefabScale = prefab.transform.localScale;
        try { holder = Holder.Get(View); }
        catch (Exception e) { why = "holder: " + e.Message; }
        // Keeps the exception message if there was one.
        if (holder == null) { why = why ?? "no holder"; Fail(why); done(false, why); yield break; }

        // Make the object where it cannot be seen or heard: under a GameObject that is
        // off. Then run every component before any of it is live.
        if (Plugin.AsyncInstantiate.Value)
        {
            AsyncInstantiateOperation<GameObject> op = null;
            try { op = Object.InstantiateAsync(prefab, holder.transform); }
            catch (Exception e) { L.Debug("InstantiateAsync failed, using Instantiate: " + e.Message); op = null; }
            if (op != null)
            {
                // Waits at most 20 seconds of real time, one frame per check.
                var until = Time.realtimeSinceStartup + 20f;
                while (!op.isDone && Time.realtimeSinceStartup < until) yield return null;
                try
                {
                    if (!op.isDone) { why = "async instantiate took too long"; op.Cancel(); }
                    else if (op.Result != null && op.Result.Length > 0) inst = op.Result[0];
                }
                catch (Exception e) { why = "async result: " + e.Message; }
            }
        }
        // Falls back to a blocking Instantiate only when the async path was off, threw or gave no
        // result. A timeout keeps its error and skips the fallback.
        if (inst == null && why == null)
        {
            try { inst = Object.Instantiate(prefab, holder.transform); }
            catch (Exception e) { why = "instantiate: " + e.Message; }
        }
        if (inst == null) { why = why ?? "instantiate returned nothing"; Fail(why); done(false, why); yield break; }
        Repl = inst;
        bool gone;
        // The coroutine has waited frames since Validate, so the swap may have been cancelled or
        // the original tile destroyed meanwhile. Unity's null check also catches destroyed
        // objects, and any throw here counts as gone.
        try { gone = Cancelled || Orig == null || holder == null; } catch { gone = true; }
        if (gone) { try { Destroy(); } catch { } done(false, "cancelled"); yield break; }

        try { why = Setup(inst, prefab); }
        catch (Exception e) { why = "setup: " + e; }
        if (why != null) { try { Destroy(); } catch { } Fail(why); done(false, why); yield break; }

        Ready = true;
        done(true, null);
        yield break;
    }

    /// <summary>
    /// Check what the host sent against the world, using the host's numbers.
    /// </summary>
    private string Validate(out GameObject prefab)
    {
        prefab = null;
        if (View == null || View.Dungeon == null) return "no dungeon";
        if (Msg.Tile < 0 || Msg.Tile >= View.Tiles.Count) return "tile index out of range";
        Orig = View.Tiles[Msg.Tile];
        if (Orig == null || Orig.Prefab == null) return "tile missing";
        if (Orig.Prefab.name != Msg.OrigPrefab)
            return "tile " + Msg.Tile + " is " + Orig.Prefab.name + ", host has " + Msg.OrigPrefab;
        // An inactive original has already been hidden by an earlier swap.
        if (!Orig.gameObject.activeInHierarchy) return "tile already changed";

        foreach (var s in Msg.Seals)
        {
            var d = DoorAt(s.Tile, s.Door);
            if (d == null) return "seal doorway missing";
            var have = View.ResolveSeal(d, s.Kind, s.Index);
            if (have == null || have.name != s.Blocker)
                return "seal blocker mismatch (" + (have != null ? have.name : "none") + " vs " + s.Blocker + ")";
        }

        // Seals are checked in every mode, while the replacement is checked only in full swaps.
        if (Msg.Mode == SwapMode.SealOnly) return null;

        prefab = View.GetCatalogue().Resolve(Msg.SetIndex, Msg.WeightIndex, Orig.Prefab);
        if (prefab == null) return "replacement prefab not found";
        if (prefab.name != Msg.Prefab) return "replacement is " + prefab.name + ", host has " + Msg.Prefab;
        var comp = Components.Check(prefab, Plugin.AllowModdedComponents.Value);
        if (comp != null) return comp;
        return null;
    }

    /// <summary>The host's numbering of a tile's doorways is its array order.</summary>
    private Doorway DoorAt(int tile, int door)
    {
        // Out-of-range or missing entries give null rather than throw, and callers turn that into
        // a failure.
        if (tile < 0 || tile >= View.Tiles.Count || View.Tiles[tile] == null) return null;
        var all = View.Tiles[tile].AllDoorways;
        return door >= 0 && door < all.Count ? all[door] : null;
    }

    /// <summary>
    /// RandomProps, shallowest first. Materialising one prop can create more, so the
    /// props it created are queued right after it.
    /// </summary>
    private static void ProcessProps(GameObject inst, Tile tile, RandomStream rng)
    {
        // Only props whose whole parent chain is active are taken, shallowest first.
        var props = inst.GetComponentsInChildren<RandomProp>(true)
            .Where(p => p != null && Doors.ActiveChain(p.transform, inst.transform))
            .Select(p => new KeyValuePair<RandomProp, int>(p, Depth(p.transform)))
            .OrderBy(kv => kv.Value).ToList();
        var fresh = new List<GameObject>();
        for (int i = 0; i < props.Count; i++)
        {
            var p = props[i].Key;
            if (p == null) continue;
            // One list is reused, so it is cleared before each prop fills it.
            fresh.Clear();
            p.Process(rng, tile, ref fresh);
            foreach (var c in fresh.Where(g => g != null)
                         .SelectMany(g => g.GetComponentsInChildren<RandomProp>(true).Where(rp => Doors.ActiveChain(rp.transform, g.transform)))
                         .Distinct().ToList())
                props.Insert(i + 1, new KeyValuePair<RandomProp, int>(c, props[i].Value));
        }
    }

    /// <summary>
    /// Counts ancestors, so a child of a root object is at depth 1.
    /// </summary>
    private static int Depth(Transform t) { int d = 0; for (var p = t.parent; p != null; p = p.parent) d++; return d; }

    /// <summary>
    /// Remove what would otherwise re-run against the copy: per-player spawn
    /// objects, the scrap-value rolls a moment after spawning, and GlobalProp scenery
    /// generation.
    /// </summary>
    private static void Strip(GameObject root)
    {
        // DestroyImmediate, so the components are gone before the copy is parented anywhere live.
        foreach (var c in root.GetComponentsInChildren<SpawnSyncedObject>(true)) if (c != null) Object.DestroyImmediate(c);
        foreach (var c in root.GetComponentsInChildren<RandomScrapSpawn>(true)) if (c != null) Object.DestroyImmediate(c);
        foreach (var c in root.GetComponentsInChildren<RandomMapObject>(true)) if (c != null) Object.DestroyImmediate(c);
        foreach (var c in root.GetComponentsInChildren<GlobalProp>(true)) if (c != null) Object.DestroyImmediate(c);
    }

    private void Fail(string why) { Failed = true; FailReason = why; }

    /// <summary>
    /// Replace the tile, relocate its doorway neighbourhood and close its cut-off doors.
    /// Every change registers its undo the moment it is made, and on failure everything
    /// registered is undone, down to the last light - a failed change never leaves a
    /// tile half emptied.
    /// </summary>
    public void Commit()
    {
        // Destroy clears Ready during Undo, so a failed or restored swap cannot be committed again
        // without a new Prepare.
        if (!Ready || Committed) throw new InvalidOperationException("commit before prepare (ready " + Ready + ", committed " + Committed + ")");
        Committed = true;
        try
        {
            // Drop entries are indices into Orig.AllDoorways, the same numbering DoorAt uses.
            var drop = new HashSet<int>(Msg.Drop);
            foreach (var d in Orig.UsedDoorways)
            {
                if (d == null) continue;
                var door = d.UsedDoorPrefabInstance;
                if (door == null) continue;
                if (drop.Contains(Orig.AllDoorways.IndexOf(d)))
                {
                    // Closed on both sides: the shared door goes here, the far side
                    // shows its own wall instead of the shared one beyond it.
                    if (door.activeSelf && !_hidden.Contains(door)) { door.SetActive(false); _hidden.Add(door); }
                    continue;
                }
                if (Msg.Mode == SwapMode.SealOnly) continue;
                if (!door.transform.IsChildOf(Orig.transform)) continue;          // decoration hung on the door instead
                if (_moved.Any(m => m.T == door.transform)) continue;              // a door linking two neighbourhood tiles
                var t = door.transform;
                // The parent and local transform are taken before reparenting, so Undo can restore
                // them exactly.
                _moved.Add(new FrameMove { T = t, Parent = t.parent, Pos = t.localPosition, Rot = t.localRotation, Scale = t.localScale });
                t.SetParent(Root, true);                                          // world position, however it was placed
            }
            // Seal skips doors already in _hidden, so a dropped doorway's door is recorded only
            // once.
            foreach (var s in Msg.Seals) Seal(s);

            if (Msg.Mode != SwapMode.SealOnly)
            {
                // Keep the registration the original had (ship lights are on that list), then
                // queue the original's own power change before it goes dark.
                List<Animator> listed = RoundManager.Instance != null ? RoundManager.Instance.allPoweredLightsAnimators : null;
                // Only animators already on the round manager's list are kept. Undo ensures
                // exactly those are registered again.
                _origAnims = Lights.PoweredAnimators(Orig.gameObject, true)
                    .Where(a => listed != null && listed.Contains(a)).ToList();
                _origLights = Lights.PoweredLights(Orig.gameObject);
                Orig.gameObject.SetActive(false);
                _origOff = true;
                // Parented without keeping world position, so Place's host-sent values are local
                // to the dungeon root.
                Repl.transform.SetParent(Root, false);
                Place(Repl.transform);
                // The replacement goes live only here, once it has left the switched-off holder.
                if (!Repl.activeSelf) Repl.SetActive(true);
                Lights.Register(Repl, _anims, _lights);
            }

            NavUpdater.Request(Conv.U(Bounds), null);
        }
        catch
        {
            try { Undo(); } catch (Exception e) { L.Warn("Undo after a failed change also failed: " + e.Message); }
            // The original exception reaches the caller after the dungeon has been put back.
            throw;
        }
    }

    private void Seal(SealSpec s)
    {
        var d = DoorAt(s.Tile, s.Door);
        var src = View.ResolveSeal(d, s.Kind, s.Index);
        // Checked again because the world can change between Prepare and Commit.
        if (d == null || src == null) throw new InvalidOperationException("seal target vanished");

        // The copy is made under the switched-off holder, so its components do not run before
        // Strip removes them.
        var dup = Object.Instantiate(src, Holder.Get(View).transform);
        // Recorded before anything below can throw, so Undo destroys a rejected copy too.
        _blockers.Add(dup);
        Strip(dup);
        // The check comes after Strip, and a throw here still leaves the copy in _blockers for
        // Undo.
        if (dup.GetComponentsInChildren<NetworkObject>(true).Length > 0)
            throw new InvalidOperationException("blocker has a network object");

        dup.transform.SetParent(d.transform, false);
        dup.transform.localPosition = d.BlockerPrefabPositionOffset;
        dup.transform.localScale = Vector3.one;
        // With this flag the offset is a world rotation, ignoring the doorway's own rotation.
        if (d.AvoidRotatingBlockerPrefab) dup.transform.rotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);
        else dup.transform.localRotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);

        if (d.ConnectorSceneObjects != null)
            foreach (var c in d.ConnectorSceneObjects)
                if (c != null && c.activeSelf) { c.SetActive(false); _hidden.Add(c); }
        var old = d.UsedDoorPrefabInstance;
        if (old != null && old.activeSelf && !_hidden.Contains(old)) { old.SetActive(false); _hidden.Add(old); }
    }

    /// <summary>Put the dungeon back. The replacement is gone by the time this returns.</summary>
    public string Restore()
    {
        var err = Undo();
        NavUpdater.Request(Conv.U(Bounds), this);
        return err;
    }

    /// <summary>
    /// Undo, each step on its own. A restore that stops at the first failed step leaves
    /// a half-swapped dungeon, so the first failure is reported and everything after it
    /// is still attempted.
    /// </summary>
    private string Undo()
    {
        string err = null;
        // Only the first error is kept, and later steps still run.
        Action<string, Action> step = (name, f) => { try { f(); } catch (Exception e) { if (err == null) err = name + ": " + e.Message; } };

        // The order matters. Lights come off before the replacement is destroyed, blockers go
        // before hidden doors return, and the original's registration is ensured last.
        step("lights", () => Lights.Unregister(_anims, _lights));
        step("replacement", Destroy);
        step("original", () =>
        {
            // Reactivates the original only if Commit switched it off, so an undo after an early
            // failure leaves it alone.
            if (_origOff && Orig != null) Orig.gameObject.SetActive(true);
            _origOff = false;
        });
        step("blockers", () =>
        {
            // Object.Destroy only takes effect at the end of the frame, so the blocker is switched
            // off first to vanish at once.
            foreach (var b in _blockers) if (b != null) { b.SetActive(false); Object.Destroy(b); }
            _blockers.Clear();
        });
        // Only what this swap switched off is turned back on.
        step("hidden", () => { foreach (var h in _hidden) if (h != null) h.SetActive(true); _hidden.Clear(); });
        step("frames", () =>
        {
            // Reparented without keeping world position, then the saved local values are written
            // back.
            foreach (var m in _moved)
                if (m.T != null) { m.T.SetParent(m.Parent, false); m.T.localPosition = m.Pos; m.T.localRotation = m.Rot; m.T.localScale = m.Scale; }
            _moved.Clear();
        });
        step("original lights", () => Lights.EnsureRegistered(_origAnims, _origLights));
        Committed = false;
        return err;
    }

    public void Destroy()
    {
        // Switched off first because Object.Destroy is deferred to the end of the frame.
        if (Repl != null) { Repl.SetActive(false); Object.Destroy(Repl); }
        Repl = null;
        Ready = false;
    }

    public void AfterRestoreNavmesh()
    {
        Settle.Items(Bounds, Orig);
        Settle.Enemies(Bounds);
    }

    // Private fields on the game's own types, resolved once, so a renamed field
    // breaks at type setup, not mid-swap.
    private static readonly AccessTools.FieldRef<Tile, TilePlacementData> TilePlacement = AccessTools.FieldRefAccess<Tile, TilePlacementData>("placement");
    private static readonly AccessTools.FieldRef<Tile, Dungeon> TileDungeon = AccessTools.FieldRefAccess<Tile, Dungeon>("<Dungeon>k__BackingField");
    private static readonly AccessTools.FieldRef<Tile, GameObject> TilePrefab = AccessTools.FieldRefAccess<Tile, GameObject>("<Prefab>k__BackingField");
    private static readonly AccessTools.FieldRef<Tile, BoxCollider> TileTrigger = AccessTools.FieldRefAccess<Tile, BoxCollider>("triggerVolume");
    private static readonly AccessTools.FieldRef<TilePlacementData, Bounds> PlacementLocalBounds = AccessTools.FieldRefAccess<TilePlacementData, Bounds>("localBounds");
    private static readonly AccessTools.FieldRef<Doorway, Tile> DoorTile = AccessTools.FieldRefAccess<Doorway, Tile>("tile");
    private static readonly AccessTools.FieldRef<Doorway, bool> DoorPlaced = AccessTools.FieldRefAccess<Doorway, bool>("placedByGenerator");

    private sealed class FrameMove
    {
        public Transform T;
        public Transform Parent;
        public Vector3 Pos;
        public Vector3 Scale;
        public Quaternion Rot;
    }
}

internal static class Holder
{
    private static GameObject _go;
    private static Dungeon _for;
    internal static GameObject Get(DungeonView v)
    {
        // One holder is reused per dungeon, and a different dungeon gets a new one.
        if (_go != null && _for == v.Dungeon) return _go;
        _go = new GameObject("LeMatrixHolder");
        // Switched off before parenting, so nothing made under it is ever active there.
        _go.SetActive(false);
        _go.transform.SetParent(v.Dungeon.transform, false);
        _for = v.Dungeon;
        return _go;
    }
    internal static void Clear()
    {
        if (_go != null) Object.Destroy(_go);
        _go = null;
        _for = null;
    }
}
