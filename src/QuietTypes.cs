/*
 * Looks up a type by full name in every loaded assembly, swallows lookup errors, and caches the
 * result. A hit is kept for good. A miss is stored with a generation counter that each assembly
 * load increases, so the miss goes stale and the next call scans again, while repeated misses in
 * between cost one dictionary lookup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
namespace LeMatrix
{
    /// <summary>
    /// Finds a type by full name across the loaded assemblies without
    /// raising. Hits are kept; a miss is kept until another assembly loads.
    /// </summary>
    internal static class QuietTypes
    {
        private static readonly Dictionary<string, Type> _hits = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _misses = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        /// <summary>
        /// Counts assembly loads. A stored miss is trusted only while it equals this value.
        /// </summary>
        private static int _generation;

        static QuietTypes()
        {
            // If subscribing throws, the counter never moves and every miss stays cached from then
            // on.
            try
            {
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) =>
                {
                    lock (_lock) _generation++;
                };
            }
            catch { }
        }

        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            int generation;
            lock (_lock)
            {
                if (_hits.TryGetValue(fullName, out Type hit)) return hit;
                if (_misses.TryGetValue(fullName, out int missedAt) && missedAt == _generation) return null;
                // Read before the unlocked scan. If an assembly loads during the scan, the miss is
                // stored under the older generation, so the next call scans again.
                generation = _generation;
            }
            Type found = Scan(fullName);
            lock (_lock)
            {
                if (found != null)
                {
                    _hits[fullName] = found;
                    _misses.Remove(fullName);
                }
                else _misses[fullName] = generation;
            }
            return found;
        }

        private static Type Scan(string fullName)
        {
            Assembly[] assemblies;
            try { assemblies = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { return null; }
            foreach (var asm in assemblies)
            {
                Type t = null;
                // GetType with false returns null on a plain miss. Other throws from one assembly
                // are swallowed so the remaining assemblies are still tried, and the first match
                // in GetAssemblies order wins.
                try { t = asm.GetType(fullName, false); }
                catch { }
                if (t != null) return t;
            }
            return null;
        }
    }
}
