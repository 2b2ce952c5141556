/*
 * Reads a chart drawn as a grid of titled boxes and turns each filled box into a Box that holds
 * its entities, its centre point and the text in the title strip above it. The constructor gets
 * candidate corners from GetTopLeftPoints and calls GetBox for each one in order. GetBox uses
 * SetObjectCollectionFromBox to window-select the contents and GetTextFromBox to read the title.
 * All objects are opened through the caller's transaction. GetBoxs later finds a box by its title.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using UserInput;
using Autodesk.AutoCAD.EditorInput;

namespace FenlaNix
{
    class RangeChart
    {
        public string Name { get; set; }
        public List<Box> Boxs { get; set; }

        /// <summary>
        /// Cells are visited row by row, left to right across three columns. The first cell that
        /// selects no objects ends the scan, so boxes after an empty cell are never read.
        /// </summary>
        public RangeChart( Transaction trans, Header header)
        {
            var Boxs = new List<Box>();
            Box box;
            List<Point3d> TLPoints = GetTopLeftPoints(header);
            foreach (var TLPoint in TLPoints)
            {
                box = GetBox(trans, TLPoint, header );
                if (box == null) break;
                Boxs.Add(box);
            }
            this.Name = header.Name;
            this.Boxs = Boxs;
        }

        /// <summary>
        /// Compares upper-cased names, so "Main" matches "MAIN". The first match wins, and null
        /// means no box has that title. Boxes with no title text carry an empty name.
        /// </summary>
        public Box GetBoxs(string rangeName)
        {
            foreach (Box box in this.Boxs)
            {
                if (box.Name.ToUpper() == rangeName.ToUpper())
                {
                    return box;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when the box window selects nothing, which the constructor treats as the
        /// end of the chart.
        /// </summary>
        private static Box GetBox(Transaction trans, Point3d topLeftPoint, Header header)
        {
            DBObjectCollection range = new DBObjectCollection();
            Point3d centerPnt = new Point3d(0, 0, 0);
            bool colorBlock = false;
            // When the header name contains RADIO in any letter case, the collected entities are
            // recoloured to ByBlock.
            if (header.Name.ToUpper().Contains("RADIO")) colorBlock = true;
            
            SetObjectCollectionFromBox(trans, topLeftPoint, header.Width, header.Height, colorBlock , ref range, ref centerPnt );
            if (range.Count == 0) return null;

            // The title strip sits directly above the box: a box top at Y 95 with TitleHeight 5
            // gives a title window from Y 95 to 100.
            var titleTopLeft = new Point3d(topLeftPoint.X, topLeftPoint.Y + header.TitleHeight, 0);

            string name = GetTextFromBox( trans, titleTopLeft, header.Width, header.TitleHeight );
            
            var newBox = new Box();
            newBox.Name = name; 
            newBox.Objects = range;
            newBox.CntPnt = centerPnt;
           
            return newBox;
        }

        /// <summary>
        /// Builds a window that runs width to the right and height downward from TopLeftPoint, and
        /// selects text in it. Returns the TextString of the first object the loop opens, or an
        /// empty string when nothing is selected.
        /// </summary>
        private static string GetTextFromBox(Transaction trans, Point3d TopLeftPoint, double width, double height)
        {
            Point3d lowerLeft = new Point3d(TopLeftPoint.X, TopLeftPoint.Y - height, 0);
            Point3d upperRight = new Point3d(TopLeftPoint.X + width, TopLeftPoint.Y, 0);

            SelectionSet ss = Select.AllObjects(lowerLeft, upperRight, false, Select.FilterType.text);
            if (ss == null || ss.Count < 1) return "";

            DBText text = null;
            foreach (SelectedObject objId in ss)
            {
                text = (DBText)trans.GetObject(objId.ObjectId, OpenMode.ForRead);
                if (text == null) continue;
                else break;
            }
            if (text == null) return "";

            return text.TextString;
        }

        /// <summary>
        /// Always yields 300 corners, 3 columns by 100 rows, starting one title height below
        /// header.Location. Example: Location (0,100), TitleHeight 5, Width 20 and Height 30 give a
        /// first row at Y 95 with X 0, 20 and 40, and a second row at Y 60.
        /// </summary>
        private static List<Point3d> GetTopLeftPoints( Header header)
        {
            var retPnts = new List<Point3d>();
            var TopLeftPnt = new Point3d(header.Location.X, header.Location.Y - header.TitleHeight, 0);
            int col = 3;
            double dX = TopLeftPnt.X;
            double dY = TopLeftPnt.Y;
            for (int row = 1; row <= 100; row++)
            {
                dX = TopLeftPnt.X;
                for (int c = 1; c <= col; c++)
                {
                    retPnts.Add(new Point3d(dX, dY, 0));
                    dX += header.Width;
                }

                // Each row steps down by the box height plus a title height, which leaves room for
                // the next row's title strip above its boxes.
                dY -= ( header.Height + header.TitleHeight);
            }

            return retPnts;
        }

        /// <summary>
        /// Results come back through the ref parameters. centerPnt is set before selecting, so it
        /// is filled even when nothing is found. range receives every selected object, opened for
        /// read.
        /// </summary>
        private static void SetObjectCollectionFromBox(Transaction trans, Point3d TopLeftPoint, double width, double height, bool colorByBlock, ref DBObjectCollection range, ref Point3d centerPnt)
        {
            Point3d lowerLeft = new Point3d(TopLeftPoint.X, TopLeftPoint.Y - height, 0);
            Point3d upperRight = new Point3d(TopLeftPoint.X + width, TopLeftPoint.Y, 0);
            // For a corner at (0,95) with width 20 and height 30, the centre is (10,80).
            centerPnt = new Point3d(TopLeftPoint.X + width / 2, TopLeftPoint.Y - height / 2, 0);

            SelectionSet ss = Select.AllObjects(lowerLeft, upperRight, false, Select.FilterType.none );
            if (ss == null) return;

            foreach (SelectedObject objId in ss)
            {
                DBObject obj = trans.GetObject(objId.ObjectId, OpenMode.ForRead);
                // Upgrading and setting the colour changes the drawing through the caller's
                // transaction, so the change is kept only if that transaction commits.
                if ( colorByBlock)
                {
                    Entity ent = (Entity)obj;
                    ent.UpgradeOpen();
                    ent.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByBlock, 0);
                    ent.DowngradeOpen();
                }
                    
                if (obj == null) continue;
                range.Add(obj);
            }

            return;
        }

    }
}
