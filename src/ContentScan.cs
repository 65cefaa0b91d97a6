using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using LeMatrix.Core;

namespace LeMatrix;

/// <summary>
/// A snapshot of what in the level pins a room where it is: loose items, living enemies,
/// entrances and other spawned network objects, each with where it stands and a short
/// description for the logs.
/// </summary>
internal sealed class ContentScan
{
    private sealed class Thing
    {
        public V3 Pos;
        public string What = "";
        public bool Loose;          // an item or an enemy, which can move away again
    }

    private readonly List<Thing> _things = new();

    internal static ContentScan Take()
    {
        var s = new ContentScan();
        var judged = new HashSet<GameObject>();
        foreach (var item in Object.FindObjectsOfType<GrabbableObject>())
        {
            judged.Add(item.gameObject);
            // Carried things move with whoever carries them; the occupant check covers players.
            if (item.isHeld || item.isPocketed || item.isHeldByEnemy || item.playerHeldBy != null) continue;
            s.Add(item.transform.position, "item " + (item.itemProperties != null && item.itemProperties.itemName != "" ? item.itemProperties.itemName : item.name), true);
        }
        foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
        {
            judged.Add(enemy.gameObject);
            if (!enemy.isEnemyDead) s.Add(enemy.transform.position, "enemy " + enemy.name, true);
        }
        foreach (var e in Object.FindObjectsOfType<EntranceTeleport>())
        {
            judged.Add(e.gameObject);
            s.Add(e.transform.position, e.entranceId == 0 ? "the main entrance" : "fire exit " + e.entranceId, false);
        }
        foreach (var p in Object.FindObjectsOfType<PlayerControllerB>()) judged.Add(p.gameObject);
        foreach (var n in Object.FindObjectsOfType<NetworkObject>())
            if (!judged.Contains(n.gameObject)) s.Add(n.transform.position, "network object " + n.name, false);
        return s;
    }

    private void Add(Vector3 p, string what, bool loose) => _things.Add(new Thing { Pos = Conv.V(p), What = what, Loose = loose });

    /// <summary>
    /// The first thing inside the box, or null. Items and enemies count only with loose; a thing
    /// within half a metre of a skipped position (a kept doorway's own door) doesn't count.
    /// </summary>
    internal string? Inside(Box worldBox, bool loose, IList<Vector3>? skip)
    {
        foreach (var t in _things)
        {
            if ((t.Loose && !loose) || !worldBox.Contains(t.Pos)) continue;
            bool skipped = false;
            if (skip != null) foreach (var p in skip) if (V3.Distance(Conv.V(p), t.Pos) < 0.5) { skipped = true; break; }
            if (!skipped) return t.What;
        }
        return null;
    }
}
