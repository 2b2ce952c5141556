/*
 * Describes the area one port takes on a sheet: a rectangle centered on a point, with a border and
 * a list of sections. Sheet.HasRoom adds up NumberOfSectionsNeeded, which is height times width in
 * sections, and checks the total against the sheet limit. The constructor leaves both section
 * counts at zero.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using SymbolMan;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    /// <summary>
    /// this is the portion of a sheet (page) that a port will take up.
    /// a port is one (mmpox mux) 
    /// </summary>
    class SheetPort
    {
        public LayoutBorder Border { get; set; }
        public Extents3d Extents { get; set; }
        public int NumberOfSectionsNeeded { get { return NumberOfSectionsHeight * NumberOfSectionsWide; } }
        public int NumberOfSectionsWide { get; set; }
        public int NumberOfSectionsHeight { get; set; }
        public List<SheetSection> Sections { get; set; } 

        public SheetPort(Point3d centerPoint, double width, double height, LayoutBorder border)
        {
            // For example, center (10,10) with width 4 and height 2 gives extents (8,9)-(12,11).
            Point3d minPoint = new Point3d(centerPoint.X - (width * 0.5), centerPoint.Y - (height * 0.5), 0);
            Point3d maxPoint = new Point3d(centerPoint.X + (width * 0.5), centerPoint.Y + (height * 0.5), 0);
            this.Extents = new Extents3d(minPoint, maxPoint);
            this.Sections = new List<SheetSection>();
            this.Border = border;

        }
    }
}
