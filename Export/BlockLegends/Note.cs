/*
 * Turns a block of note text into a note: the first line is split into family names and the
 * remaining lines form the body. Two notes count as equal when their body lines match one for one,
 * in order; family names and AlreadyAdded play no part in that test. RemoveDuplicateNotes uses the
 * test to keep only the first note with each distinct body.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Export
{
    class Note
    {
        public List<string> Families { get; set; }
        public List<string> Lines { get; set; }
        public bool AlreadyAdded { get; set; }

        /// <summary>
        /// The list must hold at least one line, because its first entry is always read; a one-line
        /// list gives an empty body.
        /// </summary>
        public Note(List<string> noteLines)
        {
            Families = GetFamilies(noteLines[0]);
            Lines = new List<string>();
            for (int i= 1; i <= noteLines.Count()-1; i++)
                Lines.Add(noteLines[i]);
        }

        public bool Equal(Note note)
        {
            if (this.Lines == null && note.Lines == null)
                return true;

            if (this.Lines == null)
                return false;

            if (note.Lines == null)
                return false;

            if (Lines.Count<1 && note.Lines.Count < 1)
                return true;

            if (this.Lines.Count != note.Lines.Count)
                return false;

            for (int i = 0; i < this.Lines.Count; i++)
            {
                if (this.Lines[i] != note.Lines[i])
                    return false;
            }

            return true;
        }

        static private List<string> GetFamilies(string line)
        {
            List<string> families = new List<string>();
            SetFamilies(line, families);
            return families;
        }

        static private void SetFamilies(string line, List<string> families)
        {
            // TrimStart treats its argument as a set of characters, so it removes every leading
            // dash and space. For "-- A -- B" this gives "A -- B", where "-- " is at index 2. The
            // family "A" is taken without its trailing space, and the recursive call on "-- B"
            // then adds "B".
            line = line.TrimStart("-- ".ToCharArray());
            int hasIndex = line.IndexOf("-- ");
            if (hasIndex < 0)
            {
                families.Add(line);
            }
            else
            {
                families.Add(line.Substring(0, hasIndex - 1));
                SetFamilies(line.Substring(hasIndex), families);
            }
        }

        static public List<Note> RemoveDuplicateNotes( List<Note> notes)
        {
            if (notes == null || notes.Count < 1)
                return new List<Note>();

            // The list starts with the first note, so when the loop reaches that note it matches
            // itself and is not added again; each later note is compared against every note kept
            // so far.
            List<Note> filteredNotes = new List<Note>() { notes.First() };

            foreach(Note note in notes)
            {
                bool Add = true;

                foreach (Note prvNote in filteredNotes)
                {
                    if (note.Equal(prvNote))
                        Add = false;
                }

                if (Add)
                    filteredNotes.Add(note);
            }
            return filteredNotes;
        }
    }
}
