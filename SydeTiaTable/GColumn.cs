/*
 * Holds a column's width and text alignment; GTable fills in the shared settings and the column's
 * top-left corner during layout, and cells read the width and alignment.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SydeTiaTable
{
    public class GColumn
    {
        internal Point3d TopLeftPoint { get; set; }
        internal GSettings Settings { get; set; }
        public double Width { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public GColumn()
        {

        }

        public GColumn(double width, TextHorizontalMode horizontalMode)
        {
            Width = width;
            HorizontalMode = horizontalMode;
        }
    }
}
