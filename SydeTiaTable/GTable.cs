/*
 * Builds one table as lines and text in a block table record. CreateBtr first checks that each
 * data row has one cell per column and makes a uniquely named block record if none was given.
 * SetInternalValues then works out the total size and gives every column, row and cell its
 * settings, position and target record; it must run before any row is drawn. Rows are drawn top to
 * bottom in the order the layout stacked them, and AddLines finishes with the border and the
 * horizontal separators.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SydeTiaTable
{
    public class GTable
    {
        /// <summary>
        /// This field is static and created again on every CreateBtr call; CreateBlockRecord takes
        /// block name suffixes from it, so it is usable only after CreateBtr has started.
        /// </summary>
        private static Random random;
        #region Properties and Fields

        public GSettings Settings { get; set; }

        //Tables BlockReference
        internal ObjectId BlockTableRecord { get; set; } = ObjectId.Null;
        internal Point3d TopLeftPoint { get; set; } = new Point3d(0, 0, 0);
        //Measures
        internal double TotalWidth { get; set; }
        internal double TotalHeight { get; set; }
        //Rows
        public GRow TitleRow { get; set; }
        public GRow HeaderRow { get; set; }
        public List<GRow> DataRows { get; set; } = new List<GRow>();
        //Columns
        public List<GColumn> Columns { get; set; } = new List<GColumn>();
        #endregion


        public GTable()
        {
        }

        #region Adders
        /// <summary>
        /// Draws into an existing block record at the given corner; the id that CreateBtr returns
        /// is discarded here.
        /// </summary>
        public void AddToBtr(Database db, ObjectId BtrId, Point3d topLeftPoint)
        {
            BlockTableRecord = BtrId;
            TopLeftPoint = topLeftPoint;
            CreateBtr(db);
        }

        public ObjectId CreateBtr(Database db)
        {
            random = new Random();
            if (!CheckContinuity())
                return ObjectId.Null;

            // BlockTableRecord starts as ObjectId.Null, which is not valid, so a new block is made
            // unless AddToBtr supplied one.
            if (!BlockTableRecord.IsValid)
                BlockTableRecord = CreateBlockRecord(db, Settings.BlockName);

            SetInternalValues();

            // The title and header can sit above or below the data; these four checks follow the
            // stacking in SetInternalValues, so each row is drawn where its points were set.
            if (Settings.ShowTitleRow && Settings.TitleOnTop)
                TitleRow.Create(db);

            if (Settings.ShowHeaderRow && Settings.HeaderOnTop)
                HeaderRow.Create(db);

            AddData(db);

            if (Settings.ShowHeaderRow && !Settings.HeaderOnTop)
                HeaderRow.Create(db);

            if (Settings.ShowTitleRow && !Settings.TitleOnTop)
                TitleRow.Create(db);

            AddLines(db);

            return BlockTableRecord;
        }

        internal void AddData(Database db)
        {
            //Add data rows

            foreach (GRow row in DataRows)
            {
                row.Create(db);
            }
        }

        /// <summary>
        /// Trace: a shown title of height 1 on top and two data rows of height 0.5, starting at Y
        /// 0. TotalHeight is 2, so horizontal lines go at Y 0, -1 (first data row, border colour),
        /// -1.5 (data colour) and -2 for the bottom. Full-height vertical lines are drawn at both
        /// sides.
        /// </summary>
        internal void AddLines(Database db)
        {
            List<Line> lines = new List<Line>();

            Point3d nextPoint = TopLeftPoint;
            Line borderLine = new Line(nextPoint, new Point3d(nextPoint.X, nextPoint.Y - TotalHeight, 0));
            borderLine.LayerId = Settings.LayerId;
            borderLine.ColorIndex = Settings.BorderLineColor;
            lines.Add(borderLine);

            borderLine = new Line(new Point3d(nextPoint.X + TotalWidth, nextPoint.Y, 0),
                new Point3d(nextPoint.X + TotalWidth, nextPoint.Y - TotalHeight, 0));
            borderLine.LayerId = Settings.LayerId;
            borderLine.ColorIndex = Settings.BorderLineColor;
            lines.Add(borderLine);

            if (Settings.ShowTitleRow)
                lines.Add(GetLine(TitleRow.TopLeftPoint, Settings.BorderLineColor));

            if (Settings.ShowHeaderRow)
                lines.Add(GetLine(HeaderRow.TopLeftPoint, Settings.BorderLineColor));

            // Only the first data row's top line uses the border colour, which sets the data apart
            // from a title or header above it; later rows use the data line colour.
            bool isFirstRow = true;
            foreach (GRow row in DataRows)
            {
                if (isFirstRow)
                    lines.Add(GetLine(row.TopLeftPoint, Settings.BorderLineColor));
                else
                    lines.Add(GetLine(row.TopLeftPoint, Settings.DataLineColor));
                isFirstRow = false;
            }


            lines.Add(GetLine(new Point3d(nextPoint.X, TopLeftPoint.Y - TotalHeight, 0), Settings.BorderLineColor));

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(BlockTableRecord, OpenMode.ForWrite))
                {
                    foreach (Line l in lines)
                    {
                        btr.AppendEntity(l);
                        trans.AddNewlyCreatedDBObject(l, true);
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// A horizontal line the full table width, going right from the given point.
        /// </summary>
        internal Line GetLine(Point3d startPoint, int color)
        {
            Line borderLine = new Line(startPoint, new Point3d(startPoint.X + TotalWidth, startPoint.Y, 0));
            borderLine.LayerId = Settings.LayerId;
            borderLine.ColorIndex = color;
            return borderLine;
        }

        #endregion

        /// <summary>
        /// Only data rows are checked. Title and header rows are not, yet SetCellPoints indexes
        /// Columns by cell position, so they need no more cells than there are columns. Three
        /// columns with data rows of 3, 3 and 2 cells return false.
        /// </summary>
        internal bool CheckContinuity()
        {
            //return false if rows and columns don't match

            if (DataRows == null || DataRows.Count < 1)
            {
                return false;
            }
            if (Columns == null || Columns.Count < 1)
            {
                return false;
            }

            foreach (GRow row in DataRows)
            {
                if (row.Cells == null)
                {
                    return false;
                }
                else
                {
                    if (row.Cells.Count != Columns.Count)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        //Internal checks

        private void SetInternalValues()
        {
            TotalWidth = Columns.Sum(c => c.Width);
            TotalHeight = DataRows.Sum(c => c.Height);


            //Get column tll points
            Point3d nextPoint = TopLeftPoint;
            // Column widths of 1, 2 and 3 give TotalWidth 6 and column left edges at X offsets 0,
            // 1 and 3 from the table's corner.
            foreach (GColumn c in Columns)
            {
                c.Settings = Settings;
                c.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X + c.Width, nextPoint.Y, 0);
            }


            // The height so far covers the data rows only. A shown title or header is read here
            // without a null check, so ShowTitleRow and ShowHeaderRow need the matching row to be
            // set.
            if (Settings.ShowTitleRow)
                TotalHeight += TitleRow.Height;
            if (Settings.ShowHeaderRow)
                TotalHeight += HeaderRow.Height;

            //settings
            if (HeaderRow != null)
            {
                HeaderRow.Settings = Settings;
                HeaderRow.TotalWidth = TotalWidth;
                HeaderRow.BlockTableRecord = BlockTableRecord;
            }

            if (TitleRow != null)
            {
                TitleRow.Settings = Settings;
                TitleRow.TotalWidth = TotalWidth;
                TitleRow.BlockTableRecord = BlockTableRecord;
            }


            //set positions for each cell within the row, line start top left column edges

            nextPoint = TopLeftPoint;

            // nextPoint walks down by each row's height: first a title and header set on top, then
            // the data rows, then a title and header set at the bottom. This gives the vertical
            // order CreateBtr draws in.
            if (Settings.ShowTitleRow && Settings.TitleOnTop)
            {
                SetCellPoints(TitleRow, nextPoint);

                TitleRow.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X, nextPoint.Y - TitleRow.Height, 0);
            }

            if (Settings.ShowHeaderRow && Settings.HeaderOnTop)
            {
                SetCellPoints(HeaderRow, nextPoint);

                HeaderRow.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X, nextPoint.Y - HeaderRow.Height, 0);
            }

            foreach (GRow row in DataRows)
            {
                row.Settings = Settings;
                row.TotalWidth = TotalWidth;
                row.BlockTableRecord = BlockTableRecord;

                SetCellPoints(row, nextPoint);

                row.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X, nextPoint.Y - row.Height, 0);
            }

            if (Settings.ShowHeaderRow && !Settings.HeaderOnTop)
            {
                SetCellPoints(HeaderRow, nextPoint);

                HeaderRow.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X, nextPoint.Y - HeaderRow.Height, 0);
            }
            if (Settings.ShowTitleRow && !Settings.TitleOnTop)
            {
                SetCellPoints(TitleRow, nextPoint);

                TitleRow.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X, nextPoint.Y - TitleRow.Height, 0);
            }
        }

        /// <summary>
        /// Assigns cell i to column i and places the cells from left to right. Point3d is a struct,
        /// so moving nextPoint here does not move the caller's point.
        /// </summary>
        internal void SetCellPoints(GRow row, Point3d nextPoint)
        {
            int i = 0;
            foreach (GCell cell in row.Cells)
            {
                cell.Settings = Settings;
                cell.Row = row;
                cell.Column = Columns[i];
                cell.TopLeftPoint = nextPoint;
                nextPoint = new Point3d(nextPoint.X + cell.Column.Width, nextPoint.Y, 0);
                i++;
            }
        }

        /// <summary>
        /// Draws random suffixes until the name is not in use in the block table, then adds an
        /// empty record and returns its id; entities are added later in separate transactions.
        /// </summary>
        private static ObjectId CreateBlockRecord(Database db, string startOfBlockName)
        {
            ObjectId btrId = ObjectId.Null;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                using (BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForWrite))
                {
                    string blockName = string.Format("{0}.{1}.Table", startOfBlockName, random.Next());
                    while (bt.Has(blockName))
                        blockName = string.Format("{0}.{1}.Table", startOfBlockName, random.Next());

                    BlockTableRecord btr = new BlockTableRecord();
                    btr.Name = blockName;

                    btrId = bt.Add(btr);
                    trans.AddNewlyCreatedDBObject(btr, true);
                }

                trans.Commit();
            }
            return btrId;
        }
    }
}
