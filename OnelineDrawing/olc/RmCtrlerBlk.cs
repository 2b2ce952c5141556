/*
 * Wraps an inserted room controller block and keeps a group of drawing objects and their 2D
 * extents that are moved and boxed as one unit. CtrlAddToDwg reads the symbol's ONELINEBLOCK
 * constant attribute and finds the matching drawing file. It inserts the drawing into model space
 * and fills a new instance with its visibility states, ports and extents, returning null if any
 * step fails. MoveObjectCollection shifts every collected entity in one transaction, then shifts
 * the stored location, extents and com point to match. AddBox draws a yellow closed rectangle
 * around the padded union of the collected extents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using SymbolMan;

namespace OnelineDrawing
{
    class OnelineRmCtrlerBlk : OnelineBlk
    {
        public List<Extents2d> ExtentsCollection { get; set; }
        public List<ObjectId> ObjectCollection { get; set; }
        public int ConnectionsUsed { get; set; }
        public Point3d ComPointForConnectedRmCtrler { get; set; }
        public bool IsSmartPort { get; set; }

        /// <summary>
        /// This is the union of all collected extents, grown by AddPadding(2). An empty collection
        /// gives the default Extents2d before the padding is added.
        /// </summary>
        public Extents2d MaxExtentsOfCollection
        {
            get { return GetMaxExtents(this.ExtentsCollection).AddPadding(2); }
        }


        public OnelineRmCtrlerBlk()
        {
            ComPointForConnectedRmCtrler = new Point3d();
            ExtentsCollection = new List<Extents2d>();
            ObjectCollection = new List<ObjectId>();
            ConnectionsUsed = 0;
        }

        /// <summary>
        /// this will shift all the drawings in the collection from pnt1 to pnt2
        /// </summary>
        /// <param name="db"></param>
        /// <param name="pnt1"></param>
        /// <param name="pnt2"></param>
        public void MoveObjectCollection( Database db , Point3d pnt1 , Point3d pnt2 )
        {
            // An empty or null list returns at once, so the location, extents and com point are
            // not shifted either.
            if (this.ObjectCollection == null || this.ObjectCollection.Count < 1)
                return;
            // The same vector moves each entity; e.g. pnt1 (0,0) and pnt2 (10,5) give a
            // displacement of (10,5).
            Vector3d shift = pnt1.GetVectorTo( pnt2 );
            using ( Transaction trans = db.TransactionManager.StartTransaction() )
            {
                foreach ( ObjectId obj in this.ObjectCollection )
                {
                    using ( Entity en = (Entity)trans.GetObject( obj , OpenMode.ForWrite ) )
                    {
                        en.TransformBy( Matrix3d.Displacement( shift ) );
                    }
                }
                // There is one commit for all entities, so if opening any of them throws, the
                // transaction is disposed uncommitted and none of them move.
                trans.Commit();
            }
            // The stored location, extents and com point go through ParallelPoint with the same
            // two points, so they follow the moved entities.
            this.Location = this.Location.ParallelPoint( pnt1 , pnt2 );
            // A new list is built because Extents2d is a struct and a foreach variable cannot be
            // reassigned in place.
            List<Extents2d> ext = new List<Extents2d>();
            foreach ( Extents2d ext2d in this.ExtentsCollection )
            {
                ext.Add( new Extents2d( ext2d.MinPoint.ParallelPoint( pnt1.To2d() , pnt2.To2d() ) , ext2d.MaxPoint.ParallelPoint( pnt1.To2d() , pnt2.To2d() ) ) );
            }
            this.ExtentsCollection = ext;
            this.ComPointForConnectedRmCtrler = this.ComPointForConnectedRmCtrler.ParallelPoint( pnt1, pnt2 );
        }

        /// <summary>
        /// this add rectangle in the drawing that is the max extents of the collection.
        /// </summary>
        /// <param name="db"></param>
        public void AddBox( Database db )
        {
            Extents2d ext2d = this.MaxExtentsOfCollection;
            using ( Transaction trans = db.TransactionManager.StartTransaction() )
            {
                BlockTable _BlockTable = (BlockTable)trans.GetObject( db.BlockTableId , OpenMode.ForRead );
                using ( BlockTableRecord _BlockTableRecord =
                   (BlockTableRecord)trans.GetObject( _BlockTable[BlockTableRecord.ModelSpace] , OpenMode.ForWrite ) )
                {
                    using ( Polyline pgon = new Polyline() )
                    {
                        // MaxPoint is the top-right corner and MinPoint the bottom-left. They sit
                        // between the TopLeft and BottomRight points, and the fifth vertex repeats
                        // the first.
                        pgon.AddVertexAt( 0 , ext2d.TopLeft() ,  0 , 0 , 0 );
                        pgon.AddVertexAt( 1, ext2d.MaxPoint, 0, 0, 0 );
                        pgon.AddVertexAt( 2 , ext2d.BottomRight() , 0 , 0 , 0 );
                        pgon.AddVertexAt( 3, ext2d.MinPoint, 0, 0, 0 );
                        pgon.AddVertexAt( 4 , ext2d.TopLeft() , 0 , 0 , 0 );
                        pgon.Closed = true;
                        // Color index 2 draws the box in yellow.
                        pgon.ColorIndex = 2;
                        _BlockTableRecord.AppendEntity( pgon );
                        // The polyline persists only because it is both appended to model space
                        // and registered with the transaction before the commit.
                        trans.AddNewlyCreatedDBObject( pgon , true );
                    }
                }
                trans.Commit();
            }
        }

        internal static OnelineRmCtrlerBlk CtrlAddToDwg(Database side, Point3d insertPoint, Symbol symbol)
        {
            // Symbols without an ONELINEBLOCK constant attribute have no block to draw and yield
            // null.
            if (!symbol.ConstAttributes.ContainsKey("ONELINEBLOCK"))
                return null;
            string blockStr = symbol.ConstAttributes["ONELINEBLOCK"];

            string fullName = FindFileRecursive(OnelineBlockFolder, blockStr);

            // A missing file shows a warning before returning null; the later failures below
            // return null without a message.
            if (!File.Exists(fullName))
            {
                LantaTix.Base.ShowWarning("Could not find " + blockStr, "");
                return null;
            }
            // InsertDrawing reuses a block definition of the same name if one exists; otherwise it
            // imports the file. Either way it places a reference in model space at insertPoint.
            ObjectId brId = WriteToDwg.InsertDrawing(side, new FileInfo(fullName), insertPoint);
            if (brId.IsNull)
                return null;

            List<string> visibilityStates = GetVisibilityStates(side, brId);
            if (visibilityStates == null)
                return null;
            List<Port> symbolPorts = GetConnectionPoints(side, brId);
            if (symbolPorts == null)
                return null;
            // IsSmartPort is true only when the symbol has at least one port, the same test
            // GetControllers uses as its alternative to the group name.
            OnelineRmCtrlerBlk retBlk = new OnelineRmCtrlerBlk()
            {
                BrId = brId,
                Location = insertPoint ,
                SymbolDevice = symbol,
                VisibilityStates = visibilityStates,
                Ports = symbolPorts,
                Extents = GetExtents(side, brId),
                IsSmartPort = (symbol.Ports != null && symbol.Ports.Count > 0)
            };
            // The source symbol is marked as drawn only after every step has succeeded, so a null
            // return leaves the flag unset.
            retBlk.SymbolDevice.HasOnelineBeenAdded = true;
            return retBlk;
        }

        private static Extents2d GetExtents(Database db, ObjectId brId)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockReference br = (BlockReference)trans.GetObject(brId, OpenMode.ForRead);
                if (br == null)
                    return new Extents2d();
                // Z is dropped from the reference's geometric extents, which leaves only its
                // outline in the XY plane.
                Extents2d ret = new Extents2d(new Point2d(br.GeometricExtents.MinPoint.X, br.GeometricExtents.MinPoint.Y),
                                            new Point2d(br.GeometricExtents.MaxPoint.X, br.GeometricExtents.MaxPoint.Y));
                // The transaction only reads, so returning without a commit loses nothing.
                return ret;
            }
        }

        internal static Extents2d GetMaxExtents( List<Extents2d> extentsCollection)
        {
            // An empty list returns a default Extents2d instead of letting Max or Min throw.
            if (extentsCollection.Count < 1)
                return new Extents2d();
            // Each bound is taken separately; e.g. (0,0)-(2,2) and (5,-1)-(6,1) merge to
            // (0,-1)-(6,2).
            double maxX = extentsCollection.Select(x => x.MaxPoint.X).Max();
            double maxY = extentsCollection.Select(x => x.MaxPoint.Y).Max();
            double minX = extentsCollection.Select(x => x.MinPoint.X).Min();
            double minY = extentsCollection.Select(x => x.MinPoint.Y).Min();
            return new Extents2d(new Point2d(minX, minY), new Point2d(maxX, maxY));
        }


    }
}
