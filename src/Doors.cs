using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
namespace LeMatrix
{
    // Doorway helpers: which doorways are active and which carry their own blocker.
    static class Doors
    {
        internal static List<Doorway> Active(GameObject root)
        {
            var list = new List<Doorway>();
            if (root == null) return list;
            // Inactive doorways are collected too, then filtered by their own chain up to root.
            // Whether root's parents are active does not matter.
            foreach (var d in root.GetComponentsInChildren<Doorway>(true)) {
                if (d != null && ActiveChain(d.transform, root.transform)) list.Add(d);
            }
            return list;
        }

        internal static bool ActiveChain(Transform t, Transform root)
        {
            for (var cur = t; cur != null; cur = cur.parent) {
                // The root's own flag is checked, but nothing above it.
                if (!cur.gameObject.activeSelf) return false;
                if (cur == root) break;
            }
            return true;
        }

        // A blocker prefab entry that can actually be picked.
        internal static bool Viable(GameObjectWeight w)
        {
            // An entry with zero weight can never be picked.
            return w != null && w.GameObject != null && w.Weight > 0;
        }

        // Whether the doorway carries its own blocker: a scene object or a viable prefab.
        internal static bool SelfSeal(Doorway d)
        {
            // A null list, or one holding only null entries, means no scene blocker.
            if (d.BlockerSceneObjects?.Any(o => o != null) == true) return true;
            return d.BlockerPrefabWeights != null && d.BlockerPrefabWeights.Any(Viable);
        }
    }
}
