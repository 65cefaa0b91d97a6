using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace LeMatrix
{
    // A table of socket identities: a socket is the component instance itself, never its name,
    // so near-identical prefab siblings cannot collapse into one key.
    sealed class SocketTable
    {
        readonly Dictionary<DoorwaySocket, int> _ids = new Dictionary<DoorwaySocket, int>();
        readonly List<DoorwaySocket> _list = new List<DoorwaySocket>();
        readonly Dictionary<long, bool> _cache = new Dictionary<long, bool>();

        internal int Id(DoorwaySocket s)
        {
            // Null maps to -1, which Connect rejects.
            if (s == null) return -1;
            if (_ids.TryGetValue(s, out int id)) return id;
            // Ids are dense, start at 0 in first-seen order, and index _list.
            id = _list.Count;
            _list.Add(s);
            _ids[s] = id;
            return id;
        }

        // DunGen's own verdict, cached per pair.
        internal bool Connect(int a, int b)
        {
            if (a < 0 || b < 0 || a >= _list.Count || b >= _list.Count) return false;
            // a fills the high 32 bits and b the low ones, so (1, 2) and (2, 1) are separate
            // entries.
            long key = ((long)a << 32) | (uint)b;
            if (_cache.TryGetValue(key, out bool r)) return r;
            // A failing check is cached as false and not retried.
            try { r = DoorwaySocket.CanSocketsConnect(_list[a], _list[b]); }
            catch { r = false; }
            _cache[key] = r;
            return r;
        }

        internal string Name(int id)
        {
            return id >= 0 && id < _list.Count && _list[id] != null ? _list[id].name : "?";
        }
    }
}
