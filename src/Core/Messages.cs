/*
 * Defines the byte opcodes and modes of a binary message format and two messages, PrepareMsg and
 * QueryMsg, that serialize through ByteWriter and ByteReader. Each Read consumes fields in exactly
 * the order its Write emits them, so a field change must be made in both methods. Lists are
 * written as a count followed by their items. Fingerprint reduces an ordered list of names and
 * positions to a 32-bit hash that two sides can compare.
 */
using System;
using System.Collections.Generic;

namespace LeMatrix.Core
{
    /// <summary>
    /// Explicit values keep each opcode's byte fixed even if members are reordered.
    /// </summary>
    public enum Op : byte
    {
        DayReport = 1, ReportRequest = 2, Prepare = 3, PrepareAck = 4,
        Query = 5, Answer = 6, Commit = 7, Restore = 8, RestoreNow = 9,
        Cancel = 10, Error = 11,
    }
    public enum SwapMode { SameLinks = 0, FewerLinks = 1, SealOnly = 2 }
    public enum MarkKind { None = 0, Active = 1, Waiting = 2, Restored = 3, Candidate = 4 }

    public sealed class PrepareMsg
    {
        public int SwapId, DayKey, Tile;
        public string OrigPrefab = "";
        public SwapMode Mode;
        public int SetIndex = -1, WeightIndex = -1;
        public string Prefab = "";
        public float Px, Py, Pz, Yaw;
        public int Seed;
        /// <summary>
        /// Write sends only elements 0 and 1 of each array, so every entry needs at least two
        /// elements.
        /// </summary>
        public readonly List<int[]> Keep = new List<int[]>();
        public readonly List<int> Drop = new List<int>();
        public readonly List<int> Extra = new List<int>();
        public readonly List<SealSpec> Seals = new List<SealSpec>();

        /// <summary>
        /// Mode goes out as a single byte, and each list is preceded by its count.
        /// </summary>
        public void Write(ByteWriter w)
        {
            w.I32(SwapId); w.I32(DayKey); w.I32(Tile); w.Str(OrigPrefab);
            w.U8((byte)Mode); w.I32(SetIndex); w.I32(WeightIndex); w.Str(Prefab);
            w.F32(Px); w.F32(Py); w.F32(Pz); w.F32(Yaw); w.I32(Seed);
            w.I32(Keep.Count);
            foreach (var k in Keep) { w.I32(k[0]); w.I32(k[1]); }
            w.I32(Drop.Count); foreach (int d in Drop) w.I32(d);
            w.I32(Extra.Count); foreach (int e in Extra) w.I32(e);
            w.I32(Seals.Count);
            foreach (var s in Seals)
            { w.I32(s.Tile); w.I32(s.Door); w.U8(s.Kind); w.I32(s.Index); w.Str(s.Blocker); }
        }
        public static PrepareMsg Read(ByteReader r)
        {
            var m = new PrepareMsg();
            m.SwapId = r.I32(); m.DayKey = r.I32(); m.Tile = r.I32(); m.OrigPrefab = r.Str();
            byte mode = r.U8();
            // SealOnly is the highest SwapMode value, so a mode added after it must become the bound.
            if (mode > (byte)SwapMode.SealOnly) throw new System.FormatException("LeMatrix bad mode " + mode);
            m.Mode = (SwapMode)mode;
            m.SetIndex = r.I32(); m.WeightIndex = r.I32(); m.Prefab = r.Str();
            m.Px = r.F32(); m.Py = r.F32(); m.Pz = r.F32(); m.Yaw = r.F32(); m.Seed = r.I32();
            // C# evaluates array elements left to right, so each pair is read in the order Write
            // emitted it.
            int n = r.Count(64);
            for (int i = 0; i < n; i++) m.Keep.Add(new[] { r.I32(), r.I32() });
            n = r.Count(64); for (int i = 0; i < n; i++) m.Drop.Add(r.I32());
            n = r.Count(64); for (int i = 0; i < n; i++) m.Extra.Add(r.I32());
            // Seals are read with a cap argument of 128, while the other three lists use 64.
            n = r.Count(128);
            for (int i = 0; i < n; i++)
                m.Seals.Add(new SealSpec { Tile = r.I32(), Door = r.I32(), Kind = r.U8(),
                                           Index = r.I32(), Blocker = r.Str() });
            return m;
        }
    }

    public sealed class QueryMsg
    {
        public int QueryId, SwapId;
        public bool ForRestore, Adjacent, Radar;
        public float Margin, MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public void Write(ByteWriter w)
        {
            w.I32(QueryId); w.I32(SwapId); w.Bool(ForRestore); w.Bool(Adjacent); w.Bool(Radar);
            w.F32(Margin); w.F32(MinX); w.F32(MinY); w.F32(MinZ);
            w.F32(MaxX); w.F32(MaxY); w.F32(MaxZ);
        }
        /// <summary>
        /// Object initializers evaluate left to right, so this reads fields in the same sequence
        /// Write writes them.
        /// </summary>
        public static QueryMsg Read(ByteReader r) => new QueryMsg
        {
            QueryId = r.I32(), SwapId = r.I32(), ForRestore = r.Bool(), Adjacent = r.Bool(), Radar = r.Bool(),
            Margin = r.F32(), MinX = r.F32(), MinY = r.F32(), MinZ = r.F32(),
            MaxX = r.F32(), MaxY = r.F32(), MaxZ = r.F32(),
        };
    }

    // Reconciliation fingerprint: 32-bit FNV-1a over the ordered slot list: index,
    // name and position quantized to 0.1 m.
    public static class Fingerprint
    {
        /// <summary>
        /// Only the first min(names.Count, positions.Count) entries are hashed. Two empty lists
        /// return the FNV offset basis unchanged.
        /// </summary>
        public static uint Of(IList<string> names, IList<V3> positions)
        {
            uint h = 2166136261u;
            int n = Math.Min(names.Count, positions.Count);
            for (int i = 0; i < n; i++)
            {
                // Mixing the index first means swapping two slots changes the hash.
                h = Mix(h, i);
                // A null name hashes the same as an empty string.
                string nm = names[i] ?? "";
                byte[] b = System.Text.Encoding.UTF8.GetBytes(nm);
                foreach (byte c in b) { h ^= c; h *= 16777619u; }
                // Quantizing to tenths absorbs small drift: X values 1.16 and 1.24 both become 12,
                // while 1.26 becomes 13.
                h = Mix(h, (int)Math.Round(positions[i].X * 10.0));
                h = Mix(h, (int)Math.Round(positions[i].Y * 10.0));
                h = Mix(h, (int)Math.Round(positions[i].Z * 10.0));
            }
            return h;
        }
        /// <summary>
        /// Feeds the four bytes of v, lowest byte first, through one FNV-1a step each, so negative
        /// values hash through their two's-complement bytes.
        /// </summary>
        private static uint Mix(uint h, int v)
        {
            for (int k = 0; k < 4; k++)
            {
                h ^= (byte)((v >> (8 * k)) & 0xff);
                h *= 16777619u;
            }
            return h;
        }
    }
}
