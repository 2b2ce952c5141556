/*
 * Places several tables in one block, each offset from the last by that table's size plus a gap
 * equal to its average column width.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace SydeTiaTable
{
    public class GTables
    {
        public ObjectId BlockTableRecord { get; set; } = ObjectId.Null;
        public List<GTable> Tables { get; set; } = new List<GTable>();

        public void Create(Database db, bool vertical)
        {
            //placement
            double lastWidth = 0;
            double lastHeight = 0;
            double spacing = 0;
            Point3d placement = new Point3d(0, 0, 0);
            foreach (GTable t in Tables)
            {

                // When vertical is true, X advances, so the tables sit side by side. A previous
                // table 6 wide with column widths 2 and 4 puts the next one at X 0 + 6 + 3 = 9.
                if (vertical)
                    placement = new Point3d(placement.X + lastWidth + spacing, 0, 0);
                else
                    placement = new Point3d(0, placement.Y - lastHeight - spacing, 0);

                // The first table that succeeds creates the block and is drawn at its own
                // TopLeftPoint, which defaults to the origin; later tables go into that block at
                // placement.
                if (BlockTableRecord.IsValid)
                    t.AddToBtr(db, BlockTableRecord, placement);
                else
                    BlockTableRecord = t.CreateBtr(db);

                lastWidth = t.TotalWidth;
                lastHeight = t.TotalHeight;
                spacing = t.Columns.Select(c => c.Width).DefaultIfEmpty().Average(); //average with for now
            }
        }
    }
}
