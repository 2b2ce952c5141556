/*
 * Finds block references whose definition name contains "-QUAVAVAN__" and turns them into Symbol
 * objects, either for all of model space or for the first one selected near a point. Both paths
 * resolve dynamic blocks to their base definition before testing the name. They then pass the
 * transaction, reference and definition to the Symbol constructor while the transaction is still
 * open.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using System;
using System.Collections.Generic;
using System.Linq;



namespace SymbolMan
{
    public class torlelinSymbolMan
    {
        public static List<Symbol> GetAllSymbols(Document doc)
        {
            List<Symbol> symbols = new List<Symbol>();

            // Get a reference to the current database
            Database db = doc.Database;

            // Start a transaction
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // Open the ModelSpace for iteration
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                ObjectIdCollection ents = new ObjectIdCollection();
                foreach (ObjectId id in btr)
                {
                    if (id.ObjectClass.Name != "AcDbBlockReference") continue;

                    ents.Add(id);
                }

                // Returns null when model space has no block references at all, but an empty list
                // when none of them match the name filter.
                if (ents.Count < 1) return null;

                // Loop through the entities in modelspace
                foreach (ObjectId id in ents)
                {

                    // Open the entity for read
                    BlockReference br = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                    BlockTableRecord blockdef = null;
                    

                    // A dynamic block reference can point to an anonymous copy of its definition,
                    // so DynamicBlockTableRecord is used to get the name that the filter expects.
                    if (br.IsDynamicBlock)
                    {
                        blockdef = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                    }
                    else
                    {
                        blockdef = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    }

                    // Case-insensitive substring match, so a definition named "x-quavavan__1"
                    // qualifies.
                    if (!blockdef.Name.ToUpper().Contains("-QUAVAVAN__")) continue;

                    Symbol sym = new Symbol(trans, br, blockdef);
                    if (sym == null) continue;

                    symbols.Add(sym);
                }
            }

            return symbols;
        }

        public static Symbol GetSymbol(Document doc, Point3d point)
        {
            TypedValue[] filterlist = new TypedValue[]
{ new TypedValue((int)DxfCode.Start, "INSERT") };

            SelectionFilter filter = new SelectionFilter(filterlist);
            // Builds a 20-point ring of radius 1.5 around the point; the crossing-polygon
            // selection then catches INSERT entities (block references) that touch the ring or lie
            // inside it.
            Point3dCollection points = point.SelectionPoints(1.5, 20);
            PromptSelectionOptions pso = new PromptSelectionOptions();
            PromptSelectionResult psr = doc.Editor.SelectCrossingPolygon(points, filter);

            // A failed, cancelled or empty selection yields null.
            if (psr.Status != PromptStatus.OK || psr.Value.Count < 1) return null;

            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                // Returns the first selected reference whose definition matches the name filter,
                // in selection-set order; later matches are ignored, and null is returned if none
                // match.
                foreach(SelectedObject id in psr.Value)
                {

                    // Open the entity for read
                    BlockReference br = (BlockReference)trans.GetObject(id.ObjectId, OpenMode.ForRead);
                    BlockTableRecord blockdef = null;


                    if (br.IsDynamicBlock)
                    {
                        blockdef = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                    }
                    else
                    {
                        blockdef = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    }

                    if (!blockdef.Name.ToUpper().Contains("-QUAVAVAN__")) continue;

                    return new Symbol(trans, br, blockdef);
                }
            }
            return null;


        }
    }
}
