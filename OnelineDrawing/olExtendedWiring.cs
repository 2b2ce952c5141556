/*
 * Places one extended-wiring block at a room controller when the controller has outgoing
 * connections to symbols in this group. It records the block's extents and id in the controller's
 * collections and picks a visibility state from the number of such connections.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SymbolMan;
using System.Linq;

namespace OnelineDrawing
{
    class olExtendedWiring : olBase
    {
        /// <summary>
        /// Also read by olBase.NumberOfComConnections to exclude these connections from the count.
        /// </summary>
        public static string groupName = "NXEMRELAY";

        /// <summary>
        /// Returns false when there are no matching connections or the block is not inserted. Only
        /// the first matching symbol is inserted, however many connections there are.
        /// </summary>
        public static bool AddToDwg(Database db, OnelineRmCtrlerBlk olRmCtrler)
        {
            var connections = olRmCtrler.SymbolDevice.ConnectionsOut.Where(c => IsInGroup(c.SymbolAtEnd, groupName)).ToList();
            if (connections == null || connections.Count < 1)
                return false;
            var point3d = GetGroupPoint(olRmCtrler);
            var extended = OnelineBlk.AddToDwg(db, point3d, connections[0].SymbolAtEnd);
            if (extended == null)
                return false;
            if (connections.Count < 2)
            {
                // With a single connection only the upper half of the block's extents is recorded.
                extended.Extents = GetTheTopHalfOfTheExtents(extended.Extents);
            }
            olRmCtrler.ExtentsCollection.Add(extended.Extents);
            olRmCtrler.ObjectCollection.Add(extended.BrId);
            // The connection count is the index whose digits must end a visibility state name.
            SetVisibility(db, extended, connections.Count);
            return true;
        }

        private static Point3d GetGroupPoint(OnelineRmCtrlerBlk olRmCtrler)
        {
            return olRmCtrler.Location;
        }

        /// <summary>
        /// Raises the lower Y to the midpoint: Y from 0 to 10 becomes 5 to 10.
        /// </summary>
        static Extents2d GetTheTopHalfOfTheExtents(Extents2d extents)
        {
            return new Extents2d(new Point2d(extents.MinPoint.X, extents.MinPoint.Y + (extents.MaxPoint.Y - extents.MinPoint.Y) * .5 ),
                                 extents.MaxPoint);
        }
    }
}
