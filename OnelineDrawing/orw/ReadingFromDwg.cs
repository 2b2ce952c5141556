using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;
using SymbolMan;

namespace OnelineDrawing
{
    /// <summary>
    /// Static pass-throughs that return SymbolMan lists for the given document.
    /// </summary>
    class ReadingFromDwg
    {
        /// <summary>
        /// this gets all the SYMBOLMANAGERs symbols in the current drawing
        /// </summary>
        /// <returns></returns>
        public static List<SymbolMan.Symbol> AllDevices( Autodesk.AutoCAD.ApplicationServices.Document doc )
        {
            // The list is returned as SymbolMan gives it, with no filtering here.
            List<SymbolMan.Symbol> allSymbols =   SymbolMan.torlelinSymbolMan.GetAllSymbols(doc);
            return allSymbols;
        }

        
        /// <summary>
        /// this gets all the system mangers connections in the current drawing
        /// </summary>
        /// <returns></returns>
        public static List<Connection> AllConnections(Autodesk.AutoCAD.ApplicationServices.Document doc )
        {
            // Like AllDevices, this returns SymbolMan's list without changes.
            List<SymbolMan.Connection> allConnections = SymbolMan.torlelinConnectionMan.GetAllConnections( doc );
            return allConnections;
        }
    }
}
