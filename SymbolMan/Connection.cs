/*
 * Describes a drawn connection by its start point, end point and linetype, along with a list of
 * Symbols and the symbols and port at its ends. The constructors either build an empty connection,
 * copy another connection (optionally with a different start port), or take the geometry and
 * linetype from a Curve.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace SymbolMan
{
    public class Connection
    {
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        public List<Symbol> Symbols { get; set; }
        public Symbol SymbolAtStart { get; set; }
        public Symbol SymbolAtEnd { get; set; }

        public Port PortAtStart { get; set; }

        public string LinetypeName { get; set; }

        public Connection()
        {
            this.StartPoint = Point3d.Origin;
            this.EndPoint = Point3d.Origin;

            this.Symbols = new List<Symbol>();
            this.SymbolAtStart = new Symbol();
            this.SymbolAtEnd = new Symbol();

            this.LinetypeName = "";

            this.PortAtStart = null;
        }

        /// <summary>
        /// The copy assigns references, so the new connection shares the same Symbols list and
        /// Symbol objects; a symbol added through one connection is seen through the other.
        /// </summary>
        public Connection(Connection connection)
        {
            this.StartPoint = connection.StartPoint;
            this.EndPoint = connection.EndPoint;
            this.Symbols = connection.Symbols;
            this.SymbolAtStart = connection.SymbolAtStart;
            this.SymbolAtEnd = connection.SymbolAtEnd;
            this.LinetypeName = connection.LinetypeName;
            this.PortAtStart = connection.PortAtStart;
        }

        /// <summary>
        /// Same shallow copy, except the start port is replaced by the given one, which may be
        /// null.
        /// </summary>
        public Connection(Connection connection, Port portAtStart)
        {
            this.StartPoint = connection.StartPoint;
            this.EndPoint = connection.EndPoint;
            this.Symbols = connection.Symbols;
            this.SymbolAtStart = connection.SymbolAtStart;
            this.SymbolAtEnd = connection.SymbolAtEnd;
            this.LinetypeName = connection.LinetypeName;
            this.PortAtStart = portAtStart;
        }

        /// <summary>
        /// Only the curve's end points are kept, so an arc or polyline is reduced to the straight
        /// span between them.
        /// </summary>
        public Connection(Curve line)
        {
            this.StartPoint = line.StartPoint;
            this.EndPoint = line.EndPoint;
            this.Symbols = new List<Symbol>();
            this.SymbolAtStart = new Symbol();
            this.SymbolAtEnd = new Symbol();

            this.LinetypeName = line.Linetype;
            this.PortAtStart = null;
        }
    }
}
