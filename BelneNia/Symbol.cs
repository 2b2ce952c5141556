/*
 * Splits block names around a double underscore into a tab name and a symbol name, after dropping
 * a leading "Quavavan__", and counts how often each symbol name occurs in a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace BelneNia
{
    class Symbol
    {
        public string name { get; set; }
        public int count { get; set; }
        public string tabName { get; set; }
        public ObjectId btrId { get; set; }
        /// <summary>
        /// For example "Quavavan__Pipes__Valve" gives "Symbol_Valve"; a name without "__" gives "".
        /// </summary>
        public static string GetName(string blockName)
        {
            string sym = blockName.StartsWith("Quavavan__") ? blockName.Substring("Quavavan__".Length) : blockName;
            int pos = sym.IndexOf("__");
            string symName = "";
            if (pos >= 0 && sym.Length > pos + 1) symName = "Symbol_" + sym.Substring(pos + 2);
            return symName;
        }
        /// <summary>
        /// The same example gives "Pipes"; it returns "" when "__" is missing or starts the name.
        /// </summary>
        public static string GetTabName(string blockName)
        {
            string sym = blockName.StartsWith("Quavavan__") ? blockName.Substring("Quavavan__".Length) : blockName;
            int pos = sym.IndexOf("__");
            string symName = "";
            if (pos <= 0) return symName;
            if (sym.Length >= pos) symName = sym.Substring(0, pos);
            return symName;
        }
        /// <summary>
        /// Increments only the first entry with the given name and does nothing if no entry
        /// matches; alreadyIn tells whether such an entry exists.
        /// </summary>
        public static void countSymbol(ref List<Symbol> symbols, string symbolName)
        {
            foreach (Symbol i in symbols)
            {
                if (i.name != symbolName) continue;
                i.count = i.count + 1;
                return;
            }
        }
        public static bool alreadyIn(List<Symbol> symbols, string symbolName)
        {
            foreach (Symbol i in symbols)
            {
                if (i.name == symbolName) return true;
            }
            return false;
        }
    }
}
