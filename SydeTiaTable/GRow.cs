/*
 * Holds one row's height, text colour, text kind and cells, and draws those cells into the table's
 * block record; GTable sets its settings, position and target record before Create is called.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace SydeTiaTable
{
    public class GRow
    {
        internal GSettings Settings { get; set; }
        internal Point3d TopLeftPoint { get; set; }
        internal double TotalWidth { get; set; }
        internal ObjectId BlockTableRecord { get; set; }

        public double Height { get; set; }

        public int ColorIndex { get; set; }
        public List<GCell> Cells { get; set; } = new List<GCell>();
        public bool IsMText { get; set; }

        public GRow(double rowHeight)
        {

            Height = rowHeight;
            IsMText = false;
            // 256 is the AutoCAD colour index for ByLayer, so the text takes the layer's colour
            // unless this is changed.
            ColorIndex = 256;
        }

        /// <summary>
        /// Runs all cells in one transaction and gives each cell its right-hand neighbour, or null
        /// for the last, so merges and dividers resolve; it always returns true.
        /// </summary>
        public bool Create(Database db)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(BlockTableRecord, OpenMode.ForWrite))
                {
                    for (int i = 0; i < Cells.Count; i++)
                    {
                        GCell cell = Cells[i];
                        GCell nextCell = null;
                        if (i < Cells.Count - 1)
                            nextCell = Cells[i + 1];
                        cell.Create(trans, btr, ref nextCell);
                    }
                }
                trans.Commit();

            }
            return true;
        }
    }
}
