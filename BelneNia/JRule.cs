/*
 * Parses a rule line of three colon-separated fields, reading the second as a "min-max" range and
 * the third as a ratio; the first field is not read.
 */
using System;
using System.Linq;

namespace BelneNia
{
    class JRule
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Ratio { get; set; }
        /// <summary>
        /// A malformed piece ends parsing early and leaves the values not yet read at 0; for
        /// example "a:0-10:0.5" gives Min 0, Max 10 and Ratio 0.5.
        /// </summary>
        public JRule(string line)
        {
            Min = 0;
            Max = 0;
            Ratio = 0;
            string[] parts = line.Split(':');
            if (parts.Count() != 3) return;
            try
            {
                Ratio = Convert.ToDouble(parts[2]);
            }
            catch
            {
                return;
            }

            string[] ranges = parts[1].Split('-');
            if (ranges.Count() != 2) return;

            try
            {
                Min = Convert.ToDouble(ranges[0]);
            }
            catch
            {
                return;
            }

            try
            {
                Max = Convert.ToDouble(ranges[1]);
            }
            catch { }

        }
    }
}
