/*
 * Holds a polyline and two text strings, all set once through the constructor; nothing in this
 * class reads, checks or draws them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SymbolMan;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    public class Space
    {
        public Polyline PLine { get; set; }
        public string LineOne { get; set; }
        public string LineTwo { get; set; }

        public Space( Polyline pLine , string lineOne, string lineTwo  )
        {
            this.PLine = pLine;
            this.LineOne = lineOne;
            this.LineTwo = lineTwo;
        }
    }
}
