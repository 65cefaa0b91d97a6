/*
 * Turns delimited setting strings into arrays of numbers or sets of names, and never throws on
 * malformed entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LeMatrix.Core
{
    public static class ListParse
    {
        // Non-positive or unparsable entries become 0; an empty list gives the fallback.
        public static double[] Doubles(string s, double[] fallback)
        {
            if (string.IsNullOrWhiteSpace(s)) return fallback;
            // Commas, semicolons and spaces all separate entries, and empty pieces are dropped, so
            // "1,,2" yields two values and a string of only separators falls back at the end.
            string[] parts = s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                bool ok = double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v);
                // Invariant culture means "1.5" parses the same under any locale, and a bad entry
                // such as "abc" or "-2" keeps its position as 0, so "2,x,3" gives {2, 0, 3}.
                result[i] = ok && v > 0 ? v : 0;
            }
            return result.Length != 0 ? result : fallback;
        }

        /// <summary>
        /// Only commas and semicolons split, so spaces inside a name survive, and matching ignores
        /// case, so "Foo, foo; Bar Baz" yields {"Foo", "Bar Baz"}.
        /// </summary>
        public static HashSet<string> Names(string s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            foreach (string part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }
    }
}
