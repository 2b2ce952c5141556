/*
 * Static helpers lay out a one-line wiring drawing in an AutoCAD database around a room-controller
 * block. Placement methods work out a target point from clearance distances, row spacing and
 * current extents, shift entities with one displacement vector, then update the in-memory
 * locations, extents and port points so later routing uses the moved coordinates. Routing methods
 * pick start and end points from matching ports and draw orthogonal polylines in model space,
 * using a linetype that is looked up and, if missing, loaded from .lin files on disk. Port lists
 * are sorted by name so a port's position in its list gives the count of ports after it, which
 * sets the stacking offset.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SymbolMan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OnelineDrawing
{
    /// <summary>
    /// Stateless; every member is static, and olExtendedWiring derives from it to call these
    /// helpers unqualified.
    /// </summary>
    class olBase
    {
        /// <summary>
        /// Moves every entity in objectCollection by one vector, and returns the point the group
        /// was moved to. Upward example with clearance 5, row spacing 2, three ports after this
        /// one, location Y 10 and lowest extent Y 8: dist = 5 + 1 + 6 + 2 = 14, so the target Y is
        /// 24 and X shifts by 3 plus distToMoveToTheRight.
        /// </summary>
        public static Point3d MoveSmartPortSwitches(Database db, bool isUp
                                                                , int numberOfPortsUsedAfterThisOne
                                                                , Point3d location
                                                                , double distToMoveToTheRight
                                                                , ref List<Extents2d> extentsCollection
                                                                , ref List<ObjectId> objectCollection)
        {
            // With no entities nothing is moved, extentsCollection is left as it is, and the
            // origin is returned.
            if (objectCollection == null || objectCollection.Count < 1)
                return Point3d.Origin;

            Point3d pntFrom = location;
            Point3d pntTo = Point3d.Origin;
            double dist = 0;

            if (isUp)
                dist = SymbolMan.Port.distToClearUpperSmartPortCabinet;
            else
                dist = SymbolMan.Port.distToClearLowerSmartPortCabinet;

            dist++;
            // Each port used after this one pushes the group one more row away from the cabinet,
            // so groups for later ports stack outside earlier ones.
            dist += numberOfPortsUsedAfterThisOne * SymbolMan.Port.distBetweenSmartPortRows;
            var maxExtents = olBase.GetMaxExtents(extentsCollection);
            if (isUp)
            {
                // Adds the gap from the anchor down to the group's lowest extent, so that bottom
                // edge, not just the anchor, clears the cabinet.
                dist += System.Math.Abs(pntFrom.Y - maxExtents.MinPoint.Y);
                pntTo = new Point3d(pntFrom.X, pntFrom.Y + dist, 0);
            }
            else
            {
                dist += System.Math.Abs(pntFrom.Y - maxExtents.MaxPoint.Y);
                // Going down, one extra unit is subtracted beyond dist.
                pntTo = new Point3d(pntFrom.X, pntFrom.Y - (dist + 1), 0);
            }

            pntTo = new Point3d(pntTo.X + 3 + distToMoveToTheRight, pntTo.Y, 0);
            var vector = pntFrom.GetVectorTo(pntTo);

            // All entities are moved in a single transaction so the group stays together.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId oid in objectCollection)
                {
                    using (Entity ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite))
                    {
                        ent.TransformBy(Matrix3d.Displacement(vector));
                    }
                }

                tr.Commit();
            }

            // Builds a new list with each extent mapped through the same from/to pair as the move,
            // then replaces the caller's list through the ref parameter.
            var list = new List<Extents2d>();
            foreach (var extents in extentsCollection)
            {
                list.Add(new Extents2d(
                                extents.MinPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()),
                                extents.MaxPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d())));
            }
            extentsCollection = list;

            return pntTo;
        }

        /// <summary>
        /// Returns the bounding box enclosing every extent, or a default Extents2d when the list is
        /// empty, since Max and Min would throw on an empty sequence.
        /// </summary>
        internal static Extents2d GetMaxExtents(List<Extents2d> extentsCollection)
        {
            if (extentsCollection.Count < 1)
                return new Extents2d();

            Func<Extents2d, double> selectMaxX = x => x.MaxPoint.X;
            Func<Extents2d, double> selectMaxY = x => x.MaxPoint.Y;
            Func<Extents2d, double> selectMinX = x => x.MinPoint.X;
            Func<Extents2d, double> selectMinY = x => x.MinPoint.Y;

            var maxX = extentsCollection.Select(selectMaxX).Max();
            var maxY = extentsCollection.Select(selectMaxY).Max();
            var minX = extentsCollection.Select(selectMinX).Min();
            var minY = extentsCollection.Select(selectMinY).Min();

            return new Extents2d(new Point2d(minX, minY), new Point2d(maxX, maxY));
        }

        /// <summary>
        /// Chooses the upper or lower port list by the starting port's side and counts how many
        /// used ports are listed after it.
        /// </summary>
        internal static int GetNumberOfPortsUsedAfterThisOne(Connection connection
                                                            , List<Port> usedUpperPorts, List<Port> usedLowerPorts)
        {
            int ret = 0;
            if (connection.PortAtStart.IsUpper)
                ret = NumberOfUsedPortNumbersAfterThisOne(usedUpperPorts, connection.PortAtStart);
            else
                ret = NumberOfUsedPortNumbersAfterThisOne(usedLowerPorts, connection.PortAtStart);

            return ret;
        }

        /// <summary>
        /// Counts the entries after the first one IsSame matches: for [P1, P2, P3, P4] and P2 it
        /// returns 2. A port not in the list gives 0.
        /// </summary>
        private static int NumberOfUsedPortNumbersAfterThisOne(List<Port> ports, Port port)
        {
            var ret = 0; bool hasReachedIt = false;
            foreach (var p in ports)
            {
                if (hasReachedIt)
                {
                    ret++;
                    continue;
                }
                if (p.IsSame(port))
                    hasReachedIt = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns two lists, upper ports first and lower ports second; both are empty unless the
        /// controller is a smart port. Outgoing connections with no starting port are skipped.
        /// </summary>
        internal static List<List<Port>> GetUsedPorts(OnelineRmCtrlerBlk olRmCtrler)
        {
            var usedUpperPorts = new List<Port>();
            var usedLowerPorts = new List<Port>();
            if (olRmCtrler.IsSmartPort)
            {
                foreach (var c in olRmCtrler.SymbolDevice.ConnectionsOut)
                {
                    if (c.PortAtStart != null)
                    {
                        if (c.PortAtStart.IsUpper)
                            usedUpperPorts.Add(c.PortAtStart);
                        else
                            usedLowerPorts.Add(c.PortAtStart);
                    }
                }
            }
            // by port number: PORT2A before PORT10A
            usedUpperPorts = usedUpperPorts.OrderBy(p => p.Name.Length).ThenBy(p => p.Name).ToList();
            usedLowerPorts = usedLowerPorts.OrderBy(p => p.Name.Length).ThenBy(p => p.Name).ToList();

            return new List<List<Port>>() { usedUpperPorts , usedLowerPorts };
        }

        /// <summary>
        /// Same vertical offset rule as MoveSmartPortSwitches but for one block, with no extra
        /// right shift and no extra unit going down. Location, Extents and Ports are updated so
        /// connections drawn afterwards start from the moved positions.
        /// </summary>
        internal static void MoveSmartPortDeviceVertical(Database db, bool isUp
                                                    , int numberOfPortsUsedAfterThisOne
                                                    , ref OnelineBlk olSensor)
        {
            Point3d pntFrom = olSensor.Location;
            Point3d pntTo = Point3d.Origin;
            double dist = 0;

            if (isUp)
                dist = SymbolMan.Port.distToClearUpperSmartPortCabinet;
            else
                dist = SymbolMan.Port.distToClearLowerSmartPortCabinet;

            dist++;
            dist += numberOfPortsUsedAfterThisOne * SymbolMan.Port.distBetweenSmartPortRows;
            if (isUp)
            {
                dist += System.Math.Abs(pntFrom.Y - olSensor.Extents.MinPoint.Y);
                pntTo = new Point3d(pntFrom.X, pntFrom.Y + dist, 0);
            }
            else
            {
                dist += System.Math.Abs(pntFrom.Y - olSensor.Extents.MaxPoint.Y);
                pntTo = new Point3d(pntFrom.X, pntFrom.Y - dist, 0);
            }

            pntTo = new Point3d(pntTo.X + 3, pntTo.Y, 0);


            MoveObject(db, olSensor.BrId, pntFrom, pntTo);


            olSensor.Location = olSensor.Location.ParallelPoint(pntFrom, pntTo);
            olSensor.Extents = new Extents2d(
                            olSensor.Extents.MinPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()),
                            olSensor.Extents.MaxPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()));
            List<Port> newPorts = new List<Port>();
            // New Port objects are built with moved points rather than changing the old ones.
            foreach (Port port in olSensor.Ports)
            {
                newPorts.Add(new Port(port.Name, port.Number,
                    port.Point.ParallelPoint(pntFrom, pntTo)));
            }
            olSensor.Ports = newPorts;
        }

        /// <summary>
        /// Moves the block along Y only, so the top of its extents sits gap below bottomY. For
        /// example, max Y 20, bottomY 0 and gap 1 give a displacement of (0, -21).
        /// </summary>
        internal static void MoveToCenter(Database db, double gap
                                                    , ref OnelineBlk olSensor, ref double bottomY)
        {
            Point3d pntFrom = olSensor.Extents.MaxPoint.To3d();
            Point3d pntTo = new Point3d(pntFrom.X, bottomY - gap, 0);

            MoveObject(db, olSensor.BrId, pntFrom, pntTo);


            olSensor.Location = olSensor.Location.ParallelPoint(pntFrom, pntTo);
            // bottomY is reset to the block's lower extent after the move, so the next call places
            // its block under this one; it is computed before Extents is overwritten.
            bottomY = olSensor.Extents.MinPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()).Y;
            olSensor.Extents = new Extents2d(
                            olSensor.Extents.MinPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()),
                            olSensor.Extents.MaxPoint.ParallelPoint(pntFrom.To2d(), pntTo.To2d()));
            List<Port> newPorts = new List<Port>();
            foreach (Port port in olSensor.Ports)
            {
                newPorts.Add(new Port(port.Name, port.Number,
                    port.Point.ParallelPoint(pntFrom, pntTo)));
            }
            olSensor.Ports = newPorts;
        }

        /// <summary>
        /// Counts connections whose end symbol is not in the extended-wiring group, comparing names
        /// without regard to case, and never returns less than zero.
        /// </summary>
        internal static int NumberOfComConnections(Symbol symbol)
        {
            var totalConnections = symbol.Connections.Count;
            var numberOfExtendedWiringConnections = symbol.Connections.Count(
                c => c.SymbolAtEnd.GroupName.ToUpper() == olExtendedWiring.groupName.ToUpper());
            var comConnections = totalConnections - numberOfExtendedWiringConnections;
            if (comConnections < 0)
                return 0;
            return comConnections;
        }

        /// <summary>
        /// Moves one entity by the vector from pnt1 to pnt2 in its own committed transaction.
        /// </summary>
        static void MoveObject(Database db, ObjectId oid, Point3d pnt1, Point3d pnt2)
        {
            var vector = pnt1.GetVectorTo(pnt2);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (Entity ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite))
                {
                    ent.TransformBy(Matrix3d.Displacement(vector));
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the first outgoing connection whose end symbol is in the group, or null if there
        /// is none.
        /// </summary>
        public static Connection GetFirstConnectionFor(Symbol symbol, string groupName)
        {
            foreach (Connection connection in symbol.ConnectionsOut)
            {
                if (IsInGroup(connection.SymbolAtEnd, groupName))
                    return connection;
            }
            return null;
        }

        internal static bool IsInGroup(Symbol symbol, string groupName)
        {
            // A null symbol or an empty group name never counts as a match; otherwise the names
            // are compared without regard to case.
            if (string.IsNullOrEmpty(groupName) || symbol == null)
                return false;
            return (symbol.GroupName.ToUpper() == groupName.ToUpper());
        }

        internal static void SetVisibility(Database db, OnelineBlk onelineBlk, int index)
        {
            // Takes the first visibility state whose name ends with the index digits. Matching is
            // by suffix only, so with index 2 a state ending in 12 also matches if it is listed
            // first. No match leaves the block unchanged.
            var visibility = onelineBlk.VisibilityStates.FirstOrDefault(v => v.EndsWith(index.ToString()));

            if (string.IsNullOrEmpty(visibility))
                return;

            onelineBlk.SetVisibility(db, visibility);
        }

        /// <summary>
        /// The start is the controller port named after the index, or portPoint when given,
        /// otherwise the controller location. The end is the block port numbered index, else its
        /// only port, else the block location.
        /// </summary>
        public static ObjectId AddConnectionBetween(Database db, OnelineRmCtrlerBlk olRmCtrler, OnelineBlk oneline, int index
                                                    , string linetypeName, bool earlyBend = false, bool maxYValue = false, bool uShapeUp = false, Point3d? portPoint = null)
        {
            ObjectId myLinetypeId = AddAndOrGetCustomLine(db, linetypeName);
            Point3d pntFrom = olRmCtrler.Location;
            if (portPoint == null)
            {
                if (olRmCtrler.Ports.Any(p => p.Name == index.ToString()))
                    pntFrom = olRmCtrler.Ports.Where(p => p.Name == index.ToString()).First().Point;
            }
            else
            {
                pntFrom = portPoint.Value;
            }
            Point3d pntTo = oneline.Location;
            if (oneline.Ports.Any(p => p.Number == index))
                pntTo = oneline.Ports.Where(p => p.Number == index).First().Point;
            else if (oneline.Ports.Count == 1)
                pntTo = oneline.Ports[0].Point;
            if (maxYValue)
            {
                // maxYValue keeps the end X but moves it to the top of the block's extents, so the
                // line stops at the block's upper edge.
                pntTo = new Point3d(pntTo.X, oneline.Extents.MaxPoint.Y, 0);
            }
            var oid = AddConnectionBetween(db, pntFrom, pntTo, earlyBend, uShapeUp ,myLinetypeId);
            return oid;
        }

        /// <summary>
        /// Draws the default routed polyline from pnt1 to pnt2 and a straight line from pnt0 to
        /// pnt2, both with the same linetype. Only valid object ids are returned.
        /// </summary>
        public static List<ObjectId> AddConnectionBetweenSmartPortAndSwitches(Database db,
                                                Point3d pnt0, Point3d pnt1, Point3d pnt2, bool isUp, string linetypeName)
        {
            var ret = new List<ObjectId>();

            ObjectId myLinetypeId = AddAndOrGetCustomLine(db, linetypeName);
            Point3d pntFrom = pnt1;
            Point3d pntTo = pnt2;
            var oid = AddConnectionBetween(db, pntFrom, pntTo, false, false, myLinetypeId);
            if (oid.IsValid)
                ret.Add(oid);

            ObjectId oid1 = ObjectId.Null;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Line line = new Line(pnt0, pnt2);
                line.LinetypeId = myLinetypeId;

                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],
                                                OpenMode.ForWrite))
                {
                    oid1 = btr.AppendEntity(line);
                    tr.AddNewlyCreatedDBObject(line, true);
                }
                tr.Commit();
            }
            if (oid1.IsValid) ret.Add(oid1);

            return ret;
        }

        /// <summary>
        /// Returns the point of the first port IsSame matches, or the origin when none does.
        /// </summary>
        public static Point3d GetPortPoint(List<Port> ports, Port port)
        {
            foreach (Port p in ports)
            {
                if (p.IsSame(port))
                    return p.Point;
            }
            return Point3d.Origin;
        }

        /// <summary>
        /// Builds one polyline whose shape depends on the flags. For pnt1 (0,10) and pnt2 (5,2):
        /// the default is (0,10), (0,2), (5,2); earlyBend gives (0,10), (0,3), (5,3), (5,2);
        /// uShapeUp gives (0,10), (0,9.6), (5,9.6), (5,2). uShapeUp takes precedence over
        /// earlyBend.
        /// </summary>
        static ObjectId AddConnectionBetween(Database db, Point3d pnt1, Point3d pnt2, bool earlyBend, bool uShapeUp, ObjectId linetypeId)
        {
            var ret = ObjectId.Null;

            var start = pnt1;
            var point1 = new Point3d(pnt1.X, pnt2.Y + 1, 0);
            var point2 = new Point3d(pnt1.X, pnt2.Y, 0);
            var point3 = new Point3d(pnt2.X, point1.Y, 0);
            var end = pnt2;

            var UStart = new Point3d(pnt1.X, pnt1.Y - .4, 0);
            var UEnd = new Point3d(pnt2.X, UStart.Y, 0);

            // Running vertex index; each ++ii appends after the previous vertex.
            int ii = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],
                                                OpenMode.ForWrite))
                {
                    using (Polyline pline = new Polyline())
                    {
                        pline.AddVertexAt(ii, start.To2d(), 0, 0, 0);
                        if (uShapeUp)
                        {
                            pline.AddVertexAt(++ii, UStart.To2d(), 0, 0, 0);
                            pline.AddVertexAt(++ii, UEnd.To2d(), 0, 0, 0);
                        }
                        else if (earlyBend)
                        {
                            pline.AddVertexAt(++ii, point1.To2d(), 0, 0, 0);
                            pline.AddVertexAt(++ii, point3.To2d(), 0, 0, 0);
                        }
                        else
                            pline.AddVertexAt(++ii, point2.To2d(), 0, 0, 0);
                        pline.AddVertexAt(++ii, end.To2d(), 0, 0, 0);
                        // Colour index 7.
                        pline.ColorIndex = 7;

                        // An invalid linetype id leaves the polyline on its default linetype.
                        if (linetypeId.IsValid)
                            pline.LinetypeId = linetypeId;

                        ret = btr.AppendEntity(pline);
                        tr.AddNewlyCreatedDBObject(pline, true);
                    }
                }

                tr.Commit();
            }

            return ret;
        }

        /// <summary>
        /// Returns the named linetype id. If it is missing, every .lin file in the folder is loaded
        /// and the table is checked again in a new transaction, falling back to Continuous and then
        /// to ObjectId.Null.
        /// </summary>
        internal static ObjectId AddAndOrGetCustomLine(Database db, string lineTypeName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LinetypeTable lineTypeTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lineTypeTable.Has(lineTypeName))
                    return lineTypeTable[lineTypeName];

                LoadAllCustomLinetypes(db);

                tr.Commit();
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Open the Linetype table for read
                LinetypeTable lineTypeTable = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lineTypeTable.Has(lineTypeName))
                    return lineTypeTable[lineTypeName];
                else if (lineTypeTable.Has("Continuous"))
                    return lineTypeTable["Continuous"];
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Loads each .lin file under the name of the file without its extension. A missing folder
        /// loads nothing.
        /// </summary>
        static void LoadAllCustomLinetypes(Database db)
        {
            var folder = new DirectoryInfo(@"C:\ProgramData\SydeTia\QuavavanSoftware\Connections\");
            if (!folder.Exists)
                return;

            foreach (var file in folder.GetFiles("*.lin"))
            {
                // GetFiles with a three-letter extension pattern can also return longer extensions
                // such as .linx, so the extension is checked again.
                if (file.Extension.ToUpper() != ".LIN")
                    continue;

                try
                {
                    // A failure on one file is swallowed so the remaining files still load.
                    db.LoadLineTypeFile(Path.GetFileNameWithoutExtension(file.Name), file.FullName);
                }
                catch
                {

                }
            }
        }
    }
}
