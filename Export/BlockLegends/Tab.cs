/*
 * A worksheet name and its rows, each row a list of cell texts.
 */
using System.Collections.Generic;

namespace Export
{
    class Tab
    {
        public string name { get; set; }
        public List<List<string>> content { get; set; }
    }
}
