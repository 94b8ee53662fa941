/*
 * Reads the hatch pattern text resource embedded in the assembly into PatternDef records, each
 * holding a list of PatternLine rows. The parse runs on the first call only and its result is kept
 * for the rest of the process. PatternRequest carries a chosen pattern together with its size,
 * colours and mode. In the resource, lines starting with '*' open a new pattern, numeric lines
 * become that pattern's rows, and blank or ';' lines are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools
{
    public class PatternLine
    {
        /// <summary>
        /// Values in the order of a numeric row: angle, origin X and Y, shift, offset, then only
        /// the first dash and gap pair.
        /// </summary>
        public double Angle, X, Y, Shift, Offset, Dash, Gap;
    }

    public class PatternDef
    {
        public string Id, Name;
        public List<PatternLine> Lines = new List<PatternLine>();
    }

    /// <summary>The bundled pattern library (privavex_patterns.pat, embedded as a resource).</summary>
    public static class PatternLibrary
    {
        /// <summary>
        /// Cache filled on the first All() call; every later call returns this same list instance.
        /// </summary>
        private static List<PatternDef> _all;

        public static List<PatternDef> All()
        {
            if (_all != null)
            {
                return _all;
            }

            _all = new List<PatternDef>();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelvaLix.Resources.privavex_patterns.pat"))
            using (var r = new StreamReader(s))
            {
                PatternDef cur = null;
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith(";"))
                    {
                        continue;
                    }

                    if (line.StartsWith("*"))
                    {
                        string[] parts = line.Substring(1).Split(new[] { ',' }, 2);
                        // For a header "*Brick,Brick wall", Id is "Brick" and Name is "Brick
                        // wall"; with no comma, Name equals Id.
                        cur = new PatternDef { Id = parts[0].Trim(), Name = parts.Length > 1 ? parts[1].Trim() : parts[0] };
                        _all.Add(cur);
                        continue;
                    }

                    // Parsed with the invariant culture, so "0.5" reads the same under any locale.
                    // A row must have at least five values.
                    double[] v = line.Split(',').Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
                    // Numeric rows that appear before any '*' header are parsed but then dropped.
                    if (cur != null)
                    {
                        cur.Lines.Add(new PatternLine
                        {
                            Angle = v[0], X = v[1], Y = v[2], Shift = v[3], Offset = v[4],
                            Dash = v.Length > 5 ? v[5] : 0,
                            Gap = v.Length > 6 ? -v[6] : 0
                        });
                    }
                }
            }

            return _all;
        }
    }

    public class PatternRequest
    {
        public PatternDef Pattern;
        public double SizeMm = 300;
        public Color Foreground, Background;
        public PatternMode Mode;
    }
}
