/*
 * Decides whether a prefab may be used, returning a refusal reason or null. Check memoizes each
 * root's answer in a static dictionary that ClearCache empties. CheckUncached scans every
 * component, including those on inactive children. A network component, or a spawner whose prefab
 * holds an entrance or elevator, is refused at once. Otherwise, unless allowModded is set, each
 * component must be named in AllowedComponentNames or come from an allowed assembly.
 */
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Unity.Netcode;

namespace LeMatrix;

// ---------------------------------------------------------------------------
// A prefab is refused if it carries a network component, spawns an entrance
// or elevator, or carries a script from outside the allowed assemblies.
// Cached per prefab.

internal static class Components
{
    private static readonly Dictionary<GameObject, string> Cache = new();

    internal static void ClearCache() => Cache.Clear();

    internal static string? Check(GameObject? root, bool allowModded)
    {
        if (root == null) return "missing";
        if (Cache.TryGetValue(root, out var hit)) return hit;
        string? answer = CheckUncached(root, allowModded);
        // Null answers are cached too, so a passing prefab is not scanned again; the ! only quiets
        // the nullability warning.
        Cache[root] = answer!;
        return answer;
    }

    internal static string? CheckUncached(GameObject root, bool allowModded)
    {
        foreach (var c in root.GetComponentsInChildren<Component>(true))
        {
            // Null entries, such as missing scripts, are skipped.
            if (c == null) continue;
            if (c is NetworkObject || c is NetworkBehaviour) return "network component " + c.GetType().Name;

            if (c is SpawnSyncedObject s && s.spawnPrefab != null
                && (s.spawnPrefab.GetComponentInChildren<EntranceTeleport>(true) != null
                    || s.spawnPrefab.GetComponentInChildren<MineshaftElevatorController>(true) != null))
                return "spawns an entrance or elevator";

            // This skip comes after the network and spawner tests, so those refusals still apply
            // to modded prefabs.
            if (allowModded) continue;
            string type = c.GetType().FullName!;
            string asm = c.GetType().Assembly.GetName().Name!;
            if (Plugin.AllowedComponentNames.Contains(type))
            {
                continue;
            }

            if (!AllowedAssembly(asm)) return "component " + type + " (" + asm + ")";
        }
        return null;
    }

    /// <summary>
    /// For example, "Unity.Netcode.Runtime" passes on the "Unity." prefix, while "DunGenX" fails
    /// because it neither equals "DunGen" nor starts with "DunGen.".
    /// </summary>
    internal static bool AllowedAssembly(string a) =>
        a == "Assembly-CSharp" || a == "Assembly-CSharp-firstpass"
        || a == "DunGen" || a.StartsWith("DunGen.", System.StringComparison.Ordinal)
        || a == "UnityEngine" || a.StartsWith("UnityEngine.", System.StringComparison.Ordinal)
        || a.StartsWith("Unity.", System.StringComparison.Ordinal);
}
