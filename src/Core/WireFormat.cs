/*
 * Writes and reads a compact binary message with no field tags, so the reader must request fields
 * in exactly the order the writer appended them. Integers are little-endian, and floats are their
 * IEEE bytes put in little-endian order. Strings are a byte count followed by UTF-8 bytes.
 * ByteReader advances a cursor and throws FormatException on short data or out-of-range lengths.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LeMatrix.Core
{
    /// <summary>
    /// Hand-rolled little-endian binary: no serializer dependency,
    /// explicit field order, length-checked reads.
    /// </summary>
    public sealed class ByteWriter
    {
        private readonly List<byte> _b = new List<byte>(64);

        public byte[] ToArray() { return _b.ToArray(); }
        public int Length { get { return _b.Count; } }

        public void U8(byte v) { _b.Add(v); }
        public void Bool(bool v) { _b.Add((byte)(v ? 1 : 0)); }

        public void I32(int v)
        {
            // Low byte first; for example, 258 is written as 02 01 00 00.
            _b.Add((byte)v);
            _b.Add((byte)(v >> 8));
            _b.Add((byte)(v >> 16));
            _b.Add((byte)(v >> 24));
        }

        public void U32(uint v) { I32((int)v); }

        public void F32(float v)
        {
            var bytes = BitConverter.GetBytes(v);
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            _b.AddRange(bytes);
        }

        public void Str(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s ?? "");
            // Only the first 1000 bytes are written, counted in encoded bytes rather than
            // characters.
            int n = Math.Min(bytes.Length, 1000);
            I32(n);
            for (int i = 0; i < n; i++) _b.Add(bytes[i]);
        }
    }

    public sealed class ByteReader
    {
        private readonly byte[] _b;
        private int _p;

        public ByteReader(byte[] b) { _b = b ?? new byte[0]; }

        public bool AtEnd { get { return _p >= _b.Length; } }

        private void Need(int n)
        {
            // The cursor is not advanced when the check fails.
            if (n < 0 || _p + n > _b.Length) throw new FormatException("LeMatrix message too short");
        }

        public byte U8() { Need(1); return _b[_p++]; }
        public bool Bool() { return U8() != 0; }

        public int I32()
        {
            Need(4);
            // Shifting the top byte by 24 restores the sign, so negative values round-trip.
            int v = _b[_p] | (_b[_p + 1] << 8) | (_b[_p + 2] << 16) | (_b[_p + 3] << 24);
            _p += 4;
            return v;
        }

        public uint U32() { return (uint)I32(); }

        public float F32()
        {
            Need(4);
            var bytes = new byte[4];
            Array.Copy(_b, _p, bytes, 0, 4);
            _p += 4;
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        public string Str()
        {
            int n = I32();
            // The length is range-checked before the remaining-bytes check.
            if (n < 0 || n > 4000) throw new FormatException("LeMatrix string length " + n);
            Need(n);
            string s = Encoding.UTF8.GetString(_b, _p, n);
            _p += n;
            return s;
        }

        /// <summary>
        /// Reads a list length prefix and bounds it by max; the caller then reads that many
        /// elements.
        /// </summary>
        public int Count(int max)
        {
            int n = I32();
            if (n < 0 || n > max) throw new FormatException("LeMatrix list length " + n);
            return n;
        }
    }
}
