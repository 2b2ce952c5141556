/*
 * Holds a named connection point with a number, a location and fixed spacing values; the name
 * alone decides whether two ports are the same and whether a port is upper.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;

namespace SymbolMan
{
    public class Port
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public Point3d Point { get; set; }
        /// <summary>
        /// True when Name ends in 'A' or 'a', as in "PORT3A"; an empty Name makes Last() throw.
        /// </summary>
        public bool IsUpper { get
            {
                char topIndication = Name.ToUpper().ToCharArray().Last();
                return topIndication == 'A';
            }
        }

        public static double distBetweenSmartPortRows = 6.000;
        public static double distToClearUpperSmartPortCabinet = 7.341;
        public static double distToClearLowerSmartPortCabinet = 9.9971;

        public Port()
        {
            Name = "";
            Number = 0;
            Point = Point3d.Origin;
        }

        public Port(string name, int number, Point3d point)
        {
            Name = name;
            Number = number;
            Point = point;
        }

        /// <summary>
        /// Matches on Name alone, ignoring case; Number and Point are not compared.
        /// </summary>
        public bool IsSame(Port port)
        {
            if (Name.ToUpper() != port.Name.ToUpper())
            {
                return false;
            }

            return true;
        }

    }
}
