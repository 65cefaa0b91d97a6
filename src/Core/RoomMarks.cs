using System;
using System.Globalization;

namespace LeMatrix.Core
{
    /// <summary>
    /// Defaults: PlannedAt -1 means no planned time. Candidates -1 means the count is unknown; it
    /// adds nothing to the text and is not treated as zero.
    /// </summary>
    public sealed class DayNoteInput
    {
        public string NotAllowedWhy;
        public bool Disabled;
        public string DisabledWhy;
        public bool Rolled;
        public bool RollHit;
        public double RollValue;
        public double ChancePercent;
        public bool Enabled = true;
        public string Mode = "Live";
        public bool Allowed = true;
        public string Interior = "?";
        public double PlannedAt = -1d;
        public int Candidates = -1;
    }

    /// <summary>
    /// Text and vertex math for the in-world room markers.
    /// </summary>
    public static class RoomMarks
    {
        public const double FadeSeconds = 10d;
        public const string LiveHint = "Set General.Mode = Live";
        /// <summary>
        /// WireQuads writes 12 edges x 2 planes x 4 = 96 vertices and RadarQuads writes 5 x 4 = 20,
        /// so the buffers need that many slots from at.
        /// </summary>
        public const int WireVerts = 12 * 2 * 4, RadarVerts = 5 * 4;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // 12-edge cuboid: bit0 = X, bit1 = Y, bit2 = Z. Four parallel edges per axis.
        private static readonly int[] EdgeA = { 0, 2, 4, 6, 0, 1, 4, 5, 0, 1, 2, 3 };
        /// <summary>
        /// Edges 0-3 run along X, 4-7 along Y and 8-11 along Z; WireQuads takes the axis as e / 4,
        /// so this order must hold.
        /// </summary>
        private static readonly int[] EdgeB = { 1, 3, 5, 7, 2, 3, 6, 7, 4, 5, 6, 7 };

        /// <summary>"#60 FewerLinks -> Half-Wall Back" or "#60 FewerLinks -> ?"; SealOnly plans show no target.</summary>
        public static string Head(int id, SwapMode mode, string target)
        {
            // A SealOnly plan places nothing, so the target is ignored.
            if (mode == SwapMode.SealOnly) return "#" + id + " SealOnly";
            return "#" + id + " " + mode + " -> " + (string.IsNullOrEmpty(target) ? "?" : target);
        }

        /// <summary>Head plus the family name, e.g. "#61 SealOnly [OpenConnector]".</summary>
        public static string WithCluster(string head, string cluster)
        {
            return string.IsNullOrEmpty(cluster) ? head : head + " [" + cluster + "]";
        }

        /// <summary>Seconds left until the put-back starts, or 0 once it has.</summary>
        public static int Countdown(double restoreAt, double now)
        {
            double left = restoreAt - now;
            // Rounds up, so 32.1 s left shows 33 and 0.2 s shows 1. The 1e-6 keeps an exact 33.0
            // at 33 instead of letting float noise push it to 34.
            return left <= 0 ? 0 : (int)Math.Ceiling(left - 1e-6);
        }

        /// <summary>"(restores in 33 s)" while the put-back counts down, "(restoring)"
        /// the moment it starts, "(restore waiting: ...)" with a detail, the detail text
        /// otherwise. DryRun is prefixed except on candidates.</summary>
        public static string Suffix(MarkKind kind, int seconds, string detail, bool dryRun)
        {
            string s;
            switch (kind)
            {
                case MarkKind.Active:
                    // Zero seconds means the put-back has started. A detail here says why it has
                    // not finished.
                    s = seconds > 0 ? "restores in " + seconds + " s"
                        : string.IsNullOrEmpty(detail) ? "restoring" : "restore waiting: " + detail;
                    break;
                case MarkKind.Waiting: s = string.IsNullOrEmpty(detail) ? "planned" : detail; break;
                case MarkKind.Restored: s = "restored"; break;
                case MarkKind.Candidate: s = string.IsNullOrEmpty(detail) ? "candidate" : "candidate, " + detail; break;
                default: s = detail ?? ""; break;
            }
            // Candidates never get the DryRun prefix. An otherwise empty state becomes just
            // "DryRun".
            if (dryRun && kind != MarkKind.Candidate) s = s.Length == 0 ? "DryRun" : "DryRun, " + s;
            // An empty state gives no suffix at all rather than "()".
            return s.Length == 0 ? "" : " (" + s + ")";
        }

        /// <summary>One visible line: head plus state suffix.</summary>
        public static string Label(string head, MarkKind kind, int seconds, string detail, bool dryRun)
        {
            return head + Suffix(kind, seconds, detail, dryRun);
        }

        /// <summary>Opacity of a restored marker: fades linearly from 1 to 0 over the fade window.</summary>
        public static double RestoredAlpha(double age, double fade = FadeSeconds)
        {
            // A non-positive fade hides the marker at once. Example: age 2.5 of 10 gives 0.75.
            if (fade <= 0 || age >= fade) return 0;
            return age <= 0 ? 1 : 1 - age / fade;
        }

        /// <summary>Note for the diagnostic modes in which nothing is changed, or null for Live.</summary>
        public static string ModeHint(string mode)
        {
            // The match is case-sensitive, and any other string, "Live" included, gives null.
            switch (mode)
            {
                case "DryRun": return "DryRun mode, nothing will change. " + LiveHint;
                case "PrepareTest": return "PrepareTest mode, rooms are built hidden and destroyed, nothing will change. " + LiveHint;
                case "Survey": return "Survey mode, nothing will change. " + LiveHint;
                default: return null;
            }
        }

        /// <summary>The day line without its "LeMatrix:" prefix: what today's roll decided.</summary>
        public static string DayPart(DayNoteInput d)
        {
            string s;
            if (d.Rolled && d.RollHit && d.PlannedAt >= 0)
                s = "event planned at " + d.PlannedAt.ToString("0.00", Inv);
            else if (d.Rolled)
                s = "no event today (roll " + d.RollValue.ToString("0.0", Inv) + " vs "
                  + d.ChancePercent.ToString("0.##", Inv) + "%), a DNC Trigger forces one";
            else
                s = "no roll today";
            // Only a positive count is shown; -1 adds nothing.
            if (d.Candidates > 0) s += ", " + d.Candidates + " eligible rooms";
            return s;
        }

        /// <summary>The level's day note with the reason it is inert, the mode it is in,
        /// or what today's roll decided; null when there is no input.</summary>
        public static string DayNote(DayNoteInput d)
        {
            // The checks run in priority order: disabled, Survey, interior not allowed, off for
            // today, zero rooms. Only after all of them do the mode hint and the roll show.
            if (d == null) return null;
            if (!d.Enabled) return "LeMatrix: disabled in config, nothing will change. Set General.Enabled = true";
            if (d.Mode == "Survey") return "LeMatrix: " + ModeHint("Survey");
            // Without a reason, the interior name is shown.
            if (!d.Allowed) return "LeMatrix: interior not allowed (" + (d.NotAllowedWhy ?? d.Interior)
                + "), nothing will change. Add it to [Interiors] Allow, or set Allow = *";
            if (d.Disabled) return "LeMatrix: off for today (" + (d.DisabledWhy ?? "?") + ")";
            if (d.Candidates == 0) return "LeMatrix: no eligible rooms in " + d.Interior + ", nothing can change here today";
            var hint = ModeHint(d.Mode);
            return hint == null ? "LeMatrix: " + DayPart(d) : "LeMatrix: " + hint + " | today: " + DayPart(d);
        }

        /// <summary>The result note, with the mode hint appended when the mode changes nothing.</summary>
        public static string ResultNote(string lastResult, string mode)
        {
            // An empty or null result reads "nothing happened".
            string core = string.IsNullOrEmpty(lastResult) ? "nothing happened" : lastResult;
            var hint = ModeHint(mode);
            return hint == null ? "LeMatrix: " + core : "LeMatrix: " + core + " | " + hint;
        }

        /// <summary>Corner i of a box: bit0 = X, bit1 = Y, bit2 = Z.</summary>
        public static V3 Corner(Box b, int i)
        {
            return new V3(
                (i & 1) != 0 ? b.Max.X : b.Min.X,
                (i & 2) != 0 ? b.Max.Y : b.Min.Y,
                (i & 4) != 0 ? b.Max.Z : b.Min.Z);
        }

        public static void Edge(int e, out int a, out int b) { a = EdgeA[e]; b = EdgeB[e]; }

        /// <summary>Appends 12 edges times 2 planes times one quad to buf[at..]; returns the new index.</summary>
        public static int WireQuads(Box b, double width, V3[] buf, int at)
        {
            // Each strip spans the full width centred on the edge.
            double h = width * 0.5;
            for (int e = 0; e < 12; e++)
            {
                V3 a = Corner(b, EdgeA[e]), c = Corner(b, EdgeB[e]);
                int axis = e / 4;
                for (int p = 0; p < 2; p++)
                {
                    // Widened along one of the two axes perpendicular to the edge.
                    int perp = (axis + 1 + p) % 3;
                    V3 w = perp == 0 ? new V3(h, 0, 0) : perp == 1 ? new V3(0, h, 0) : new V3(0, 0, h);
                    // The vertices walk the strip's rectangle in perimeter order, so the quad does
                    // not twist.
                    buf[at++] = a - w; buf[at++] = c - w; buf[at++] = c + w; buf[at++] = a + w;
                }
            }
            return at;
        }

        /// <summary>Appends 5 quads (4 edge strips, 1 floor quad) at height y; returns the new index.</summary>
        public static int RadarQuads(Box b, double y, double width, V3[] buf, int at)
        {
            double h = width * 0.5;
            double x0 = b.Min.X, x1 = b.Max.X, z0 = b.Min.Z, z1 = b.Max.Z;
            for (int s = 0; s < 2; s++)
            {
                double z = s == 0 ? z0 : z1;
                buf[at++] = new V3(x0 - h, y, z - h); buf[at++] = new V3(x1 + h, y, z - h);
                buf[at++] = new V3(x1 + h, y, z + h); buf[at++] = new V3(x0 - h, y, z + h);
            }
            for (int s = 0; s < 2; s++)
            {
                double x = s == 0 ? x0 : x1;
                buf[at++] = new V3(x - h, y, z0 - h); buf[at++] = new V3(x + h, y, z0 - h);
                buf[at++] = new V3(x + h, y, z1 + h); buf[at++] = new V3(x - h, y, z1 + h);
            }
            // The floor quad uses the unpadded footprint.
            buf[at++] = new V3(x0, y, z0); buf[at++] = new V3(x1, y, z0);
            buf[at++] = new V3(x1, y, z1); buf[at++] = new V3(x0, y, z1);
            return at;
        }
    }
}
