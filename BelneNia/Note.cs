/*
 * Splits a block of note lines into a header of family names and the remaining body lines; at
 * least one line is required, since the constructor reads the first without checking.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelneNia
{
    class Note
    {
        public List<string> Families { get; set; }
        public List<string> Lines { get; set; }
        public Note(List<string> noteLines)
        {
            Families = GetFamilies(noteLines[0]);
            Lines = new List<string>();
            for (int i = 1; i <= noteLines.Count() - 1; i++)
                Lines.Add(noteLines[i]);
        }
        private static List<string> GetFamilies(string line)
        {
            List<string> families = new List<string>();
            SetFamilies(line, families);
            return families;
        }
        /// <summary>
        /// Strips leading dashes and spaces, then cuts recursively at each "-- ". For example "A --
        /// B" yields "A" and "B", because the character before each "-- " is dropped along with it.
        /// </summary>
        private static void SetFamilies(string line, List<string> families)
        {
            line = line.TrimStart("-- ".ToCharArray());
            int pos = line.IndexOf("-- ");
            if (pos < 0)
            {
                families.Add(line);
                return;
            }
            families.Add(line.Substring(0, pos - 1));
            SetFamilies(line.Substring(pos), families);
        }
    }
}
