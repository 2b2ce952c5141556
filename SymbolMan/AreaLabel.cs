/*
 * Holds a two-line text label; IsEqual compares both lines ignoring case, so "Room" equals "ROOM".
 */
using System;

namespace SymbolMan
{
    public class AreaLabel
    {
        public string LineOne { get; set; }
        public string LineTwo { get; set; }

        /// <summary>
        /// Both lines start empty, not null, so IsEqual can call ToUpper on a fresh label.
        /// </summary>
        public AreaLabel()
        {
            this.LineOne = "";
            this.LineTwo = "";
        }

        public bool IsEqual(AreaLabel label)
        {
            if (this.LineOne.ToUpper() != label.LineOne.ToUpper()) return false;
            if (this.LineTwo.ToUpper() != label.LineTwo.ToUpper()) return false;
            return true;
        }
    }
}
