using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace OnelineDrawing
{
    /// <summary>
    /// this is a sheet, or a page that 
    /// will fit the longest string that is going to be put on it
    /// to an appropriate size.
    /// This object is meant to find its serciable size,
    /// hence the setting ot the globals.
    /// </summary>
    class Sheet
    {
        /// <summary>
        /// These statics are shared by every sheet, so changing one resizes all sheets at once.
        /// </summary>
        public static Point3d topLeftPoint = new Point3d(2, 34.75, 0);
        public static double sheetWidth = 44;
        public static double sheetHeight = 31;

        public static int totalSectionsOnSheet = 6;

        public List<SheetPort> Ports { get; set; }

        public Sheet()
        {
            this.Ports = new List<SheetPort>();
        }

        public Sheet( SheetPort port )
        {
            this.Ports = new List<SheetPort>();
            this.Ports.Add(port);
        }

        public bool HasRoom( SheetPort port )
        {
            // An empty sheet always takes its first port, even one needing more than
            // totalSectionsOnSheet sections.
            if (this.Ports.Count < 1 )
                return true;
            
            // Used sections plus the new port's must not exceed the limit: 4 + 2 fits in 6, 4 + 3
            // does not.
            if ((this.Ports.Sum(b => b.NumberOfSectionsNeeded)) + port.NumberOfSectionsNeeded > Sheet.totalSectionsOnSheet)
                return false;
            return true;
        }
    }
}
