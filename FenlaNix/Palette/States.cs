/*
 * Holds static state shared across the palette code: a name string for each display state plus its
 * Nw variant, and a selection-set slot for several of the states. Each slot starts as null until
 * other code assigns it. Every field is static and writable, so a change made anywhere is seen by
 * all readers.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;

namespace FenlaNix
{
    class States
    {
        public static string All = "All";
        public static string AllNw = "AllNw";

        public static string Symbol = "Symbol";
        public static string SymbolNw = "SymbolNw";
        public static SelectionSet SymbolSS = null;

        public static string Range = "Range";
        public static string RangeNw = "RangeNw";
        public static SelectionSet RangeSS = null;

        public static string Ir = "Ir";
        public static string IrNw = "IrNw";
        public static SelectionSet IrSS = null;

        public static string OutsideRadio = "OutsideRadio";
        public static string OutsideRadioNw = "OutsideRadioNw";
        public static SelectionSet OutsideRadioSS = null;

        public static string InsideRadio = "InsideRadio";
        public static string InsideRadioNw = "InsideRadioNw";
        public static SelectionSet InsideRadioSS = null;

        public static SelectionSet WipeoutSS = null;

       
    }
}
