/*
 * Draws one table cell into a block record: a vertical divider on its right edge and a single-line
 * or multi-line text placed by the column's alignment. Rows call Create on their cells from left
 * to right and pass in the next cell. A cell whose next cell merges with it draws nothing and adds
 * itself to static merge fields that all cells share. The last cell of the merged run draws one
 * text across the combined width and clears that state, so cells must be created in order, one row
 * at a time.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SydeTiaTable
{
    public class GCell
    {
        internal GSettings Settings { get; set; }
        internal Point3d TopLeftPoint { get; set; }
        internal GColumn Column { get; set; }
        internal GRow Row { get; set; }
        internal ObjectId BlockTableRecord { get; set; }
        public string Text { get; set; }
        public bool MergeWithPrevious { get; set; }

        /// <summary>
        /// These are static, so all cells share them: they carry an open merge run from one Create
        /// call to the next and are cleared after any cell that draws.
        /// </summary>
        static bool mergeStarted = false;
        static Point3d mergeTopLeft = new Point3d(0, 0, 0);
        static double mergeWidth = 0;

        public GCell()
        {

        }

        public GCell(bool mergeWithPrevious)
        {
            MergeWithPrevious = mergeWithPrevious;
        }

        public GCell(string text)
        {
            Text = text;
        }

        public void Create(Transaction trans, BlockTableRecord btr, ref GCell nextCell)
        {
            bool drawText = true;
            bool drawDataBorder = true;
            // The last cell in a row draws no divider, because GTable draws the table's right
            // border line itself.
            if (nextCell == null)
            {
                drawText = true;
                drawDataBorder = false;
            }
            else
            {
                if (nextCell.MergeWithPrevious)
                {
                    //while the next cell is merged, just start or count up the merge
                    if (!mergeStarted)
                    {
                        mergeTopLeft = TopLeftPoint;
                        mergeWidth = Column.Width;
                        mergeStarted = true;
                    }
                    else
                    {
                        mergeWidth += Column.Width;
                    }

                    // Passing the text forward means the cell that finally draws shows the text of
                    // the run's first cell, which overwrites any text the merged cells had.
                    nextCell.Text = Text;
                    return;
                }
            }

            // This ends a run. With widths 2 then 3, the first cell stored its corner and width 2,
            // and here the width becomes 5; mergeStarted is still true, so the text helpers use
            // the run's start instead of this cell's own.
            if (MergeWithPrevious)
            {
                mergeWidth += Column.Width;
                drawText = true;
            }

            if (drawDataBorder)
            {
                //this is the division between to cells, so it can be missing if they are merged
                Line borderLine = LineToRightOfCell(TopLeftPoint, Column.Width, Row.Height, Settings.LayerId, Settings.DataLineColor);
                btr.AppendEntity(borderLine);
                trans.AddNewlyCreatedDBObject(borderLine, true);
            }

            if (drawText)
            {
                Entity textEntity = null;
                if (Row.IsMText)
                    textEntity = GetMText();
                else
                    textEntity = GetDBText();
                btr.AppendEntity(textEntity);
                trans.AddNewlyCreatedDBObject(textEntity, true);
            }

            //reset merge status
            mergeStarted = false;
            mergeWidth = 0;
        }

        private Entity GetMText()
        {
            MText t = new MText();
            t.Contents = Text;

            t.LayerId = Settings.LayerId;
            t.TextStyleId = Settings.TextStyleId;
            t.TextHeight = Settings.TextHeight;
            t.ColorIndex = Row.ColorIndex;
            // The 0.9 factor leaves a margin inside the span; a merged width of 5 gives a text box
            // 4.5 wide.
            if (mergeStarted)
                t.Width = mergeWidth * 0.9;
            else
                t.Width = Column.Width * 0.9;
            // Left and right alignment map to the middle-left and middle-right attachments, and
            // every other mode falls back to middle-center.
            t.Attachment = Column.HorizontalMode == TextHorizontalMode.TextLeft ? AttachmentPoint.MiddleLeft
                : Column.HorizontalMode == TextHorizontalMode.TextRight ? AttachmentPoint.MiddleRight : AttachmentPoint.MiddleCenter;

            t.Location = GetTextPoint();

            return t;
        }

        private Entity GetDBText()
        {
            DBText t = new DBText();
            if (string.IsNullOrEmpty(Text))
                t.TextString = "";
            else
                t.TextString = Text;

            t.LayerId = Settings.LayerId;
            t.TextStyleId = Settings.TextStyleId;
            t.Height = Settings.TextHeight;
            t.WidthFactor = Settings.TextWidthFactor;
            t.ColorIndex = Row.ColorIndex;
            t.VerticalMode = TextVerticalMode.TextVerticalMid;
            t.HorizontalMode = Column.HorizontalMode;

            t.AlignmentPoint = GetTextPoint();

            return t;
        }

        /// <summary>
        /// This is a vertical segment at the cell's right edge going down by the row height. A
        /// top-left of (0,0), width 2 and height 0.5 gives a line from (2,0) to (2,-0.5).
        /// </summary>
        private Line LineToRightOfCell(Point3d tlp, double width, double height, ObjectId layerId, int color)
        {
            Line l = new Line();
            l.StartPoint = new Point3d(tlp.X + width, tlp.Y, 0);
            l.EndPoint = new Point3d(tlp.X + width, tlp.Y - height, 0);
            l.LayerId = layerId;
            l.ColorIndex = color;

            return l;
        }

        private Point3d GetTextPoint()
        {
            // The anchor is at the row's mid-height, on the cell's left edge or, during a merge,
            // on the run's left edge.
            Point3d textPoint = new Point3d(TopLeftPoint.X, TopLeftPoint.Y - (Row.Height / 2), 0);
            if (mergeStarted)
                textPoint = new Point3d(mergeTopLeft.X, mergeTopLeft.Y - (Row.Height / 2), 0);

            double textX = textPoint.X;
            double width = Column.Width;
            if (mergeStarted)
                width = mergeWidth;
            // With a left edge of 0, width 5 and padding 0.001, left alignment gives X 0.001,
            // right gives 4.999, and any other mode centres at 2.5.
            switch (Column.HorizontalMode)
            {
                case TextHorizontalMode.TextLeft:
                    textX += Settings.TextPadding;
                    break;
                case TextHorizontalMode.TextRight:
                    textX = textX + width - Settings.TextPadding;
                    break;
                default:
                    textX += width / 2;
                    break;
            }
            return new Point3d(textX, textPoint.Y, 0);
        }
    }
}
