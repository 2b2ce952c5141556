/*
 * Adds AutoCAD commands that join symbol block references with bowed arcs. A symbol is a block
 * reference whose block name contains "-QUAVAVAN_", compared in upper case. Each drawing command
 * picks a linetype and a colour index and hands them to DoConnection. DoConnection prompts for
 * symbols one after another, reads their insertion points and has ConnectSymbols append one arc
 * per pair to model space, on the layer returned by Styles.GetArcLayerId. Each database step opens
 * and disposes its own transaction on the working database, so changes persist only where Commit
 * is called. A separate command switches that same layer on or off.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using app = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Styles;
using UserInput;

// This line is not mandatory, but improves loading performances
[assembly: CommandClass(typeof(MileZo.ConnectCmds))]

namespace MileZo
{
    public class ConnectCmds
    {
        [CommandMethod("Quavavan_AddConnection")]
        public static void AddCustomLine()
        {
            // Asks for a linetype name and passes it to GetCustomLinetype for the active
            // document's database, then confirms with a message box.
            string connect = UserInput.cForms.SingleLineInput("Quavavan", "Enter Connection Type", "");
            Document doc = app.DocumentManager.MdiActiveDocument;
            Styles.Styles.GetCustomLinetype(doc.Database, connect);
            ShowMessage("Done");
        }

        [CommandMethod("Quavavan_ConnectOnOff")]
        public static void Quavavan_ConnectOnOff()
        {
            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                //Open the layer table I created to hold quavavan connections
                ObjectId layerId = Styles.Styles.GetArcLayerId(tr, db);
                // The layer is opened for read and then upgraded, so it is write-enabled only for
                // the toggle. The flip of IsOff is kept only because the transaction is committed.
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                ltr.UpgradeOpen();
                ltr.IsOff = !ltr.IsOff;
                ltr.DowngradeOpen();
                tr.Commit();
            }
        }

        [CommandMethod("Quavavan_ConnectThree")]
        public static void Quavavan_ConnectThree()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            // The drawing commands differ only in the linetype name and the AutoCAD colour index
            // they pass on.
            ObjectId linetypeId = Styles.Styles.GetCustomLinetype(doc.Database, "LV");
            DoConnection(linetypeId, 4);
        }

        [CommandMethod("Quavavan_ConnectTwo")]
        public static void Quavavan_ConnectTwo()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            ObjectId linetypeId = Styles.Styles.GetCustomLinetype(doc.Database, "NX Network");
            DoConnection(linetypeId, 6);
        }

        [CommandMethod("Quavavan_ConnectCurrent")]
        public static void Quavavan_ConnectCurrent()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            // ObjectId.Null and -1 make GetArc skip both overrides, so the arc keeps the linetype
            // and colour set by SetDatabaseDefaults.
            ObjectId linetypeId = ObjectId.Null;
            DoConnection(linetypeId, -1);
        }

        [CommandMethod("MileZo")]
        public static void MileZo()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            ObjectId linetypeId = Styles.Styles.GetCustomLinetype(doc.Database, "CAT5");
            DoConnection(linetypeId, 3);
        }

        /// <summary>
        /// Connects symbols as a chain: each pick after the first is joined to the one before it,
        /// then becomes the next parent. Example: picking A, B, C and then cancelling draws arcs
        /// A-B and B-C. The loop ends on a cancelled prompt or when the same symbol is picked twice
        /// in a row. Each arc is committed as soon as it is drawn, so ending the loop keeps earlier
        /// arcs.
        /// </summary>
        private static void DoConnection(ObjectId linetypeId, int colorIndex)
        {
            ObjectId parentId = SelectSymbol();
            if (parentId == ObjectId.Null) return;
            while (true)
            {
                ObjectId childId = SelectSymbol();
                if (childId == ObjectId.Null) return;
                if (CheckParentChildConflict(parentId, new ObjectIdCollection() { childId })) return;
                ParentChildren pc = GetParentChildPnts(parentId, new ObjectIdCollection() { childId });
                if (pc == null) return;
                ConnectSymbols(pc.Parent, pc.Children, linetypeId, colorIndex);
                parentId = childId;
            }
        }

        /// <summary>
        /// Repeats the prompt until the pick is a symbol or the prompt does not return OK. Returns
        /// ObjectId.Null when the prompt is cancelled.
        /// </summary>
        private static ObjectId SelectSymbol()
        {
            Document doc = app.DocumentManager.MdiActiveDocument;
            PromptSelectionOptions pso = new PromptSelectionOptions();
            pso.MessageForAdding = "Select Symbol: ";
            pso.MessageForRemoval = "Select Symbol: ";
            // SingleOnly ends the prompt after one selection operation. That operation can still
            // gather several objects, and SymbolId checks only the first of them.
            pso.SingleOnly = true;
            pso.SinglePickInSpace = false;
            ObjectId resultId = ObjectId.Null;
            PromptSelectionResult psr;
            for(int i = 0; true; i++)
            {
                psr = doc.Editor.GetSelection(pso);
                if (psr.Status != PromptStatus.OK)
                {
                    break;
                }
                resultId = SymbolId(psr.Value);
                if (resultId == ObjectId.Null)
                {
                    app.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n You must select a symbol.");
                }
                else
                {
                    break;
                }
            }
            return resultId;
        }

        /// <summary>
        /// Checks the class name from the ObjectId before opening anything, so non-block entities
        /// are rejected without a cast. The transaction is only read from and is disposed without a
        /// commit.
        /// </summary>
        private static ObjectId SymbolId(SelectionSet ss)
        {
            if(ss == null)  return ObjectId.Null;
            SelectedObject so = ss[0];
            ObjectId symbolId = ObjectId.Null;
            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                if (so.ObjectId.ObjectClass.Name != "AcDbBlockReference") return symbolId;
                BlockReference br = (BlockReference)trans.GetObject(so.ObjectId, OpenMode.ForRead);
                string name = GetBlockName(trans, br);
                if (name.ToUpper().Contains("-QUAVAVAN_")) symbolId = so.ObjectId;
            }
            return symbolId;
        }

        private static ObjectId GetParentId()
        {
            SelectionSet ss = Select.Object(Select.FilterType.EntGeneral, "Select the parent symbol");
            if(ss == null) return ObjectId.Null;
            ObjectId symbolId = GetParentId(ss);
            if (symbolId == ObjectId.Null) return ObjectId.Null;
            return symbolId;
        }

        /// <summary>
        /// Non-symbols are already filtered out, so a selection of one symbol plus other entities
        /// still counts as exactly one.
        /// </summary>
        private static ObjectId GetParentId(SelectionSet ss)
        {
            ObjectIdCollection symbolIds = GetSymbolIds(ss);
            if(symbolIds.Count != 1)
            {
                app.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n You must select one symbol to be the parent symbol.");
                return ObjectId.Null;
            }
            return symbolIds[0];
        }

        private static ObjectId GetSymbolId()
        {
            SelectionSet ss = Select.Object(Select.FilterType.EntGeneral, "Select next symbol");
            if(ss == null) return ObjectId.Null;
            ObjectId symbolId = GetSymbolId(ss);
            if(symbolId == ObjectId.Null) return ObjectId.Null;
            return symbolId;
        }

        private static ObjectId GetSymbolId(SelectionSet ss)
        {
            ObjectIdCollection symbolIds = GetSymbolIds(ss);
            if (symbolIds.Count != 1)
            {
                app.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n You must select one symbol to be the parent symbol.");
                return ObjectId.Null;
            }
            return symbolIds[0];
        }

        /// <summary>
        /// Returns an empty collection, never null, for a null selection. Order follows the
        /// selection set.
        /// </summary>
        private static ObjectIdCollection GetSymbolIds(SelectionSet ss)
        {
            ObjectIdCollection symbolIds = new ObjectIdCollection();
            if(ss == null) return symbolIds;
            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject so in ss)
                {
                    if (so.ObjectId.ObjectClass.Name != "AcDbBlockReference")
                    {
                        continue;
                    }
                    BlockReference br = (BlockReference)trans.GetObject(so.ObjectId, OpenMode.ForRead);
                    string name = GetBlockName(trans, br);
                    if (name.ToUpper().Contains("-QUAVAVAN_"))   symbolIds.Add(so.ObjectId);
                }
            }
            return symbolIds;
        }

        private static ObjectIdCollection GetChildIds()
        {
            // Unlike the single-symbol helpers, this returns null both when the selection is
            // cancelled and when it contains no symbol.
            SelectionSet ss = Select.Objects(Select.FilterType.EntGeneral, "Select the child symbol(s)");
            if(ss == null) return null;
            ObjectIdCollection  childIds = GetChildIds(ss);
            if(childIds == null)    return null;
            return childIds;
        }

        /// <summary>
        /// Reads each block reference's insertion point, children first, in collection order. The
        /// cast throws if an id is not a block reference. Nothing is changed, so the transaction is
        /// simply disposed.
        /// </summary>
        internal static ParentChildren GetParentChildPnts(ObjectId parentId, ObjectIdCollection childIds)
        {
            Point3d parentPnt = new Point3d();
            Point3dCollection childPnts = new Point3dCollection();
            using (Transaction trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (ObjectId childId in childIds)
                {
                    BlockReference childBr = (BlockReference)trans.GetObject(childId, OpenMode.ForRead);
                    childPnts.Add(childBr.Position);
                }
                BlockReference parentBr = (BlockReference)trans.GetObject(parentId, OpenMode.ForRead);
                parentPnt = parentBr.Position;
            }
            return new ParentChildren(parentPnt, childPnts);
        }

        private static ObjectIdCollection GetChildIds(SelectionSet ss)
        {
            ObjectIdCollection symbolIds = GetSymbolIds(ss);
            if (symbolIds.Count < 1)
            {
                app.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n You must select at least one symbol to be the child symbol.");
                return null;
            }
            return symbolIds;
        }

        /// <summary>
        /// A dynamic block reference can point to an anonymous definition, so its own Name may not
        /// carry the "-QUAVAVAN_" text. The name of the dynamic block definition is used instead.
        /// </summary>
        private static string GetBlockName(Transaction trans, BlockReference br)
        {
            string name = br.Name;
            if (br.IsDynamicBlock)
            {
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                name = btr.Name;
            }
            return name;
        }

        /// <summary>
        /// Opens model space for read and upgrades it before appending. The arc layer is forced on
        /// so new arcs are visible even after the toggle command hid them. Arcs and the layer
        /// change persist only through the Commit at the end.
        /// </summary>
        private static void ConnectSymbols(Point3d pPnt, Point3dCollection cPnts, ObjectId linetypeId, int colorIndex)
        {
            Database db = HostApplicationServices.WorkingDatabase;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                //Open the block table and append a new entity to it 
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForRead);
                btr.UpgradeOpen();

                //Open the layer table i created to hold quavavan connections
                ObjectId layerId = Styles.Styles.GetArcLayerId(tr, db);
                LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead);
                ltr.UpgradeOpen();
                ltr.IsOff = false;
                ltr.DowngradeOpen();

                //Make a connection from the parent point to each of the child points
                foreach (Point3d child in cPnts)
                {
                    Arc arc = GetArc(pPnt, child, layerId, linetypeId, colorIndex);
                    btr.AppendEntity(arc);
                    tr.AddNewlyCreatedDBObject(arc, true);
                }

                btr.DowngradeOpen();
                tr.Commit();
            }
        }


        /// <summary>
        /// Returns true on the first child equal to the parent. In DoConnection that ends the whole
        /// chain.
        /// </summary>
        private static bool CheckParentChildConflict(ObjectId parentId, ObjectIdCollection childIds)
        {
            foreach (ObjectId childId in childIds)
            {
                if (childId == parentId)
                {
                    app.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n A symbol cannot be both parent and child.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works in the XY plane only and drops Z from both points. The points are swapped so the
        /// one with the smaller X comes first. The arc's third point lies off the chord midpoint by
        /// 9% of the chord length, at the chord angle minus 90 degrees. Example: (100,0) and (0,0)
        /// are swapped to (0,0) and (100,0). That gives dist 100, angle 0, midpoint (50,0) and
        /// offset 9, so the arc passes through (50,-9) and sags below a horizontal chord whichever
        /// end was the parent.
        /// </summary>
        private static Arc GetArc(Point3d startPoint, Point3d endPoint, ObjectId layerId, ObjectId ltypeId, int colorIndex, double ltScale = 1.0)
        {
            //Make the line noticeable
            Point2d pPnt = new Point2d(startPoint.X, startPoint.Y);
            Point2d cPnt = new Point2d(endPoint.X, endPoint.Y);
            //fix any points that may be backward
            if (pPnt.X > cPnt.X)
            {
                Point2d xPnt = cPnt;
                cPnt = pPnt;
                pPnt = xPnt;
            }
            double dist = pPnt.GetDistanceTo(cPnt);
            double angle = pPnt.GetVectorTo(cPnt).Angle;
            double dAng = angle * 180 / Math.PI;
            Point2d midPnt = PolarPoints(pPnt, angle, dist / 2);
            double perdist = pPnt.GetDistanceTo(cPnt) * 0.09;
            double perAngle = angle - (Math.PI / 2);
            Point2d newPnt = PolarPoints(midPnt, perAngle, perdist);
            Point3d thirdPnt = new Point3d(newPnt.X, newPnt.Y, 0);
            CircularArc3d ca = new CircularArc3d(new Point3d(pPnt.X, pPnt.Y, 0), thirdPnt, new Point3d(cPnt.X, cPnt.Y, 0));
            
            Arc rtnArc = null;
            // CircularArc3d angles are measured from its ReferenceVector, while Arc angles are
            // measured from the plane's own X axis. Adding the reference vector's angle on the
            // plane converts one to the other.
            Point3d c = ca.Center;
            Vector3d n = ca.Normal;
            Vector3d referenceVector = ca.ReferenceVector;

            Plane pln = new Plane(c, n);
            double refAngle = referenceVector.AngleOnPlane(pln);
            rtnArc = new Arc(c, n, ca.Radius, ca.StartAngle + refAngle, ca.EndAngle + refAngle);

            // Defaults are applied first so the layer, linetype, scale and colour set after them
            // are not overwritten.
            rtnArc.SetDatabaseDefaults();
            rtnArc.LayerId = layerId;
            if (ltypeId != ObjectId.Null) rtnArc.LinetypeId = ltypeId;
            rtnArc.LinetypeScale = ltScale;
            if(colorIndex >= 0) rtnArc.ColorIndex = colorIndex;
            // The temporary geometry arc is disposed here. The returned Arc is not yet in any
            // database, so the caller must append it and add it to a transaction.
            ca.Dispose();
            return rtnArc;
        }

        /// <summary>
        /// Returns the point dDist away from pPt in direction dAng, in radians counterclockwise
        /// from +X. Example: (50,0), -π/2 and 9 give (50,-9).
        /// </summary>
        private static Point2d PolarPoints(Point2d pPt, double dAng, double dDist)
        {
            return new Point2d(pPt.X + dDist * Math.Cos(dAng), pPt.Y + dDist * Math.Sin(dAng));
        }

        /// <summary>
        /// If the name is missing from the table, it is loaded from acad.lin. If the table still
        /// lacks it, the Continuous linetype is returned instead.
        /// </summary>
        private static ObjectId LoadLinetype(string lineTypeName = "Continuous")
        {
            ObjectId lineTypeId = ObjectId.Null;
            Database db = HostApplicationServices.WorkingDatabase;

            // Load the Linetype
            using (Transaction lTrans = db.TransactionManager.StartTransaction())
            {
                Autodesk.AutoCAD.DatabaseServices.LinetypeTable acLineTypeTbl;
                acLineTypeTbl = lTrans.GetObject(db.LinetypeTableId, OpenMode.ForRead) as LinetypeTable;

                if (acLineTypeTbl.Has(lineTypeName) == false)
                {
                    db.LoadLineTypeFile(lineTypeName, "acad.lin");
                }
                if(acLineTypeTbl.Has(lineTypeName)) lineTypeId = acLineTypeTbl[lineTypeName];
                else lineTypeId = acLineTypeTbl["Continuous"];
                lTrans.Commit();
            }
            return lineTypeId;
        }

        internal static void ShowMessage(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "Quavavan", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Returns true only for Yes. Answering No or closing the dialog gives false.
        /// </summary>
        internal static bool AskQuestion(string question)
        {
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(question, "Quavavan", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
            if (result != System.Windows.Forms.DialogResult.Yes) return false;

            return true;
        }
    }

    /// <summary>
    /// Holds a parent insertion point and the child points that ConnectSymbols draws arcs to.
    /// </summary>
    class ParentChildren
    {
        public Point3d Parent { get; set; }
        public Point3dCollection Children { get; set; }

        public ParentChildren(Point3d pPnt, Point3dCollection cPnts)
        {
            Parent = pPnt;
            Children = cPnts;
        }
    }
}
