/*
 * Groups a named symbol with its description, its constant attribute values keyed by name, and
 * separate Box slots for its objects, wipeout, range, Ir and the two radio regions. The
 * constructor creates an empty attribute dictionary, and every Box slot starts null.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace FenlaNix
{
    class Symbol
    {
        public string Name { get; set; }
        public string Description { get; set; }
               
        public Box Objects;
        public Box Wipeout;
        public Box Range;
        public Box Ir;

        public Box OutsideRadio;
        public Box InsideRadio;

        public Dictionary<string, string> ConstAttributes { get; set;}

        public Symbol()
        {
            this.ConstAttributes = new Dictionary<string, string>();
            this.Wipeout = null;
        }
    }
}
