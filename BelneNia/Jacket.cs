/*
 * Loads mounting-height rules from a text file into Jacket objects and picks the one that matches
 * a symbol file. Each block in the file is a "PART:" line, a diameter line and a default-ratio
 * line, followed by any run of "RULE:" lines, each parsed into a JRule. GetJackets walks the lines
 * once, and GetJacket returns the first jacket whose part name ends the file path.
 */
using System;
using System.IO;
using System.Linq;
using Exception = System.Exception;
using System.Collections.Generic;

namespace BelneNia
{
    class Jacket
    {
        public string Part { get; set; }
        public List<JRule> Rules { get; set; }
        public double DefaultRatio { get; set; }
        public double BaseDiameter { get; set; }
        /// <summary>
        /// Each value is the text after the single ':' of its line. A line with no colon or several
        /// colons stops parsing, leaving Part "Unknown", ratio 1 and diameter 1 for fields not yet
        /// read. The default line is parsed before the diameter line, so a bad default also leaves
        /// the diameter at 1.
        /// </summary>
        public Jacket(string partLine, string diameterLine, string defLine)
        {
            Part = "Unknown";
            Rules = new List<JRule>();
            DefaultRatio = 1;
            BaseDiameter = 1;
            string[] lines = partLine.Split(':');
            if (lines.Count() != 2) return;
            Part = lines[1];
            lines = defLine.Split(':');
            if (lines.Count() != 2) return;
            try
            {
                DefaultRatio = Convert.ToDouble(lines[1]);
            }
            catch
            {
                return;
            }
            lines = diameterLine.Split(':');
            if (lines.Count() != 2) return;
            try
            {
                BaseDiameter = Convert.ToDouble(lines[1]);
            }
            catch
            {
            }
        }
        private bool IsPart(string partFile)
        {
            // The comparison ignores case: Part "Box" matches a path ending in "\box.dwg".
            return partFile.ToUpper().EndsWith(Part.ToUpper() + ".DWG");
        }
        public static Jacket GetJacket(string partFile, List<Jacket> jackets)
        {
            foreach (Jacket jacket in jackets)
            {
                if (jacket.IsPart(partFile)) return jacket;
            }
            return null;
        }
        public static List<Jacket> GetJackets(string file)
        {
            List<Jacket> jackets = new List<Jacket>();
            string[] lines = File.ReadAllLines(file);
            // A file with fewer than three lines cannot hold one complete part block, so the
            // result is empty.
            if (lines == null || lines.Count() < 3) return jackets;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].ToUpper().StartsWith("PART:"))
                {
                    // A PART line without two lines after it ends the scan.
                    if (i + 2 >= lines.Length) break;
                    Jacket jacket = new Jacket(lines[i], lines[++i], lines[++i]);
                    // Rule lines are taken greedily until the first line that is not a RULE line.
                    // The index stops on the last line consumed, so the for loop resumes after it.
                    while (i + 1 < lines.Length && lines[i + 1].ToUpper().StartsWith("RULE:"))
                    {
                        jacket.Rules.Add(new JRule(lines[++i]));
                    }
                    jackets.Add(jacket);
                }
            }
            return jackets;
        }
    }
}
