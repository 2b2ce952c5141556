/*
 * Carries a drawing's symbols, starting with an empty list.
 */
using System.Collections.Generic;

namespace Export
{
    class Drawing
    {
        public List<Symbol> Symbols { get; set; } = new List<Symbol>();
    }
}
