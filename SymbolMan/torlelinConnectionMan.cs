/*
 * Collects the circles, arcs, lines and lightweight polylines in model space that lie on the
 * MILEZO layer and wraps each one as a Connection. Everything is read inside a single transaction
 * with objects opened for read only.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using System;
using System.Collections.Generic;


namespace SymbolMan
{
    public class torlelinConnectionMan
    {
        public static List<Connection> GetAllConnections(Document doc)
        {
            List<Connection> connections = new List<Connection>();

            // Get a reference to the current database
            Database db = doc.Database;

            // Start a transaction
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // Open the ModelSpace for iteration
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                ObjectIdCollection ents = new ObjectIdCollection();


                // Ids are filtered by runtime class name first, so only curves of these types are
                // opened later.
                foreach (ObjectId id in btr)
                {
                    List<string> types = new List<string> { "AcDbCircle", "AcDbArc", "AcDbLine", "AcDbPolyline" };
                    if (!types.Contains(id.ObjectClass.Name)) continue;

                    ents.Add(id);
                }

                // With none of these types in model space the method returns null, whereas curves
                // that exist but lie on other layers give an empty list, so callers must handle
                // both.
                if (ents.Count < 1) return null;


                // Loop through the entities in modelspace
                foreach (ObjectId id in ents)
                {

                    // Open the entity for read
                    Curve ent = (Curve)trans.GetObject(id,
                                                                OpenMode.ForRead);

                    if (ent == null) continue;

                    // The layer name match ignores case, so "milezo" also passes.
                    if (ent.Layer.ToUpper() != "MILEZO") continue;

                    connections.Add(new Connection(ent));

                }
            }

            return connections;
        }
    }
}
