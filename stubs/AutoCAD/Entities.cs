// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices): entities with real geometry,
// block definitions and references, attributes and dynamic visibility states. Written from the project's
// callers; not AutoCAD. Entities refer to layers, linetypes, text styles and blocks by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12,
    }
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new Extents3d(new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                                 new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }
        internal IEnumerable<Point3d> Corners()
        {
            yield return MinPoint; yield return MaxPoint;
            yield return new Point3d(MinPoint.X, MaxPoint.Y, MinPoint.Z); yield return new Point3d(MaxPoint.X, MinPoint.Y, MaxPoint.Z);
        }
    }

    public struct Extents2d
    {
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
    }

    public abstract class Entity : DBObject
    {
        internal string LayerName;
        internal string LinetypeName;
        internal short? ColorValue;
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;
        public Transparency Transparency { get; set; }

        internal Database Context => Db ?? HostApplicationServices.WorkingDatabase;
        public string Layer { get => LayerName ?? "0"; set => LayerName = value; }
        public ObjectId LayerId
        {
            get => Context?.Layers.Find(Layer)?.ObjectId ?? ObjectId.Null;
            set => LayerName = ((LayerTableRecord)Transaction.Open(value)).Name;
        }
        public string Linetype { get => LinetypeName ?? "ByLayer"; set => LinetypeName = value; }
        public ObjectId LinetypeId
        {
            get => Context?.Linetypes.Find(Linetype)?.ObjectId ?? ObjectId.Null;
            set => LinetypeName = ((LinetypeTableRecord)Transaction.Open(value)).Name;
        }
        public int ColorIndex { get => ColorValue ?? 256; set => ColorValue = (short)value; }
        /// <summary>
        /// The setter keeps only the colour's index, so a true colour or colour-book colour is lost
        /// and the getter always gives an index colour; AutoCAD's Entity.Color keeps the full
        /// colour.
        /// </summary>
        public Color Color { get => Color.FromColorIndex(ColorMethod.ByAci, (short)ColorIndex); set => ColorValue = value.ColorIndex; }

        /// <summary>Fills what the entity does not have yet from the database's current settings.</summary>
        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (LayerName == null) LayerName = db?.ClayerName ?? "0";
            if (LinetypeName == null) LinetypeName = "ByLayer";
            if (ColorValue == null) ColorValue = 256;
            if (this is DBText text && text.StyleName == null) text.StyleName = db?.TextstyleName;
            if (this is MText mtext && mtext.StyleName == null) mtext.StyleName = db?.TextstyleName;
        }

        /// <summary>The points whose box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> ExtentPoints();
        public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints()) ?? throw new AcException(ErrorStatus.InvalidExtents, "empty");
        public Extents3d? Bounds => Extents3d.Of(ExtentPoints());
        public abstract void TransformBy(Matrix3d transform);
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
        internal abstract IEnumerable<Curve3d> Pieces();
        /// <summary>
        /// The extend argument is ignored and the closest point is always taken on the curve as
        /// drawn; in AutoCAD, passing true measures against the curve extended past its ends.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d point, bool extend)
        {
            Point3d best = StartPoint; double bestDist = double.MaxValue;
            foreach (var piece in Pieces())
            {
                var p = piece is LineSegment3d seg ? seg.ClosestPoint(point) : ArcClosest((CircularArc3d)piece, point);
                if (p.DistanceTo(point) < bestDist) { best = p; bestDist = p.DistanceTo(point); }
            }
            return best;
        }
        static Point3d ArcClosest(CircularArc3d arc, Point3d point)
        {
            var v = arc.Center.GetVectorTo(point);
            v = v + arc.Normal * -v.DotProduct(arc.Normal);
            var onCircle = v.Length == 0 ? arc.Center + arc.ReferenceVector * arc.Radius : arc.Center + v.GetNormal() * arc.Radius;
            if (arc.IsOn(onCircle, new Tolerance(1e-9, 1e-9))) return onCircle;
            var y = arc.Normal.CrossProduct(arc.ReferenceVector);
            Point3d At(double a) => arc.Center + arc.ReferenceVector * (arc.Radius * Math.Cos(a)) + y * (arc.Radius * Math.Sin(a));
            var s = At(arc.StartAngle); var e = At(arc.EndAngle);
            return s.DistanceTo(point) <= e.DistanceTo(point) ? s : e;
        }
    }

    public class Line : Curve
    {
        internal override RXClass Class => new RXClass("AcDbLine", "LINE");
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        internal override IEnumerable<Point3d> ExtentPoints() => new[] { StartPoint, EndPoint };
        internal override IEnumerable<Curve3d> Pieces() => new[] { new LineSegment3d(StartPoint, EndPoint) };
        public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
    }

    /// <summary>An arc counterclockwise about its normal, angles measured in the normal's object coordinate system.</summary>
    public class Arc : Curve
    {
        internal override RXClass Class => new RXClass("AcDbArc", "ARC");
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Arc() { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = Norm(startAngle); EndAngle = Norm(endAngle); }
        static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        double Sweep { get { double s = EndAngle - StartAngle; return s <= 0 ? s + 2 * Math.PI : s; } }
        internal Point3d PointAt(double angle) => new Plane(Center, Normal).EvaluatePoint(new Point2d(Radius * Math.Cos(angle), Radius * Math.Sin(angle)));
        public override Point3d StartPoint { get => PointAt(StartAngle); set { } }
        public override Point3d EndPoint { get => PointAt(EndAngle); set { } }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            yield return StartPoint; yield return EndPoint;
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 2;
                if (a > StartAngle && a - StartAngle < Sweep) yield return PointAt(a);
            }
        }
        internal override IEnumerable<Curve3d> Pieces()
        {
            var plane = new Plane(Center, Normal);
            var reference = plane.XAxis * Math.Cos(StartAngle) + plane.YAxis * Math.Sin(StartAngle);
            return new[] { new CircularArc3d(Center, Normal, reference, Radius, 0, Sweep) };
        }
        public override void TransformBy(Matrix3d m)
        {
            Point3d s = StartPoint.TransformBy(m), e = EndPoint.TransformBy(m);
            Center = Center.TransformBy(m); Radius *= m.ScaleFactor; Normal = Normal.TransformBy(m).GetNormal();
            var plane = new Plane(Center, Normal);
            StartAngle = Center.GetVectorTo(s).AngleOnPlane(plane);
            EndAngle = Center.GetVectorTo(e).AngleOnPlane(plane);
        }
    }

    public class Circle : Curve
    {
        internal override RXClass Class => new RXClass("AcDbCircle", "CIRCLE");
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public override Point3d StartPoint { get => new Plane(Center, Normal).EvaluatePoint(new Point2d(Radius, 0)); set { } }
        public override Point3d EndPoint { get => StartPoint; set { } }
        /// <summary>
        /// The box is taken in world X and Y around the centre and ignores Normal, so a tilted
        /// circle gets a flat square; AutoCAD computes extents in the circle's own plane.
        /// </summary>
        internal override IEnumerable<Point3d> ExtentPoints() =>
            new[] { new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z) };
        internal override IEnumerable<Curve3d> Pieces() => new[] { new CircularArc3d(Center, Normal, new Plane(Center, Normal).XAxis, Radius, 0, 2 * Math.PI) };
        /// <summary>
        /// Only the centre and radius change and Normal stays as it was, whereas AutoCAD also turns
        /// the normal by the transform.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= m.ScaleFactor; }
    }

    /// <summary>A lightweight polyline in the XY plane; a bulge is tan(sweep/4) of the arc to the next vertex.</summary>
    public class Polyline : Curve
    {
        internal override RXClass Class => new RXClass("AcDbPolyline", "LWPOLYLINE");
        internal List<Point2d> Vertices = new List<Point2d>();
        internal List<double> Bulges = new List<double>();
        public bool Closed { get; set; }
        public int NumberOfVertices => Vertices.Count;
        /// <summary>
        /// The start and end widths are ignored and not stored; AutoCAD keeps a width pair for each
        /// vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        { Vertices.Insert(index, point); Bulges.Insert(index, bulge); }
        public Point2d GetPoint2dAt(int index) => Vertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(Vertices[index].X, Vertices[index].Y, 0);
        public override Point3d StartPoint { get => GetPoint3dAt(0); set { } }
        public override Point3d EndPoint { get => Closed ? GetPoint3dAt(0) : GetPoint3dAt(Vertices.Count - 1); set { } }
        int SegmentCount => Closed ? Vertices.Count : Vertices.Count - 1;
        public SegmentType GetSegmentType(int index)
        {
            if (index >= SegmentCount) return SegmentType.Empty;
            if (GetPoint3dAt(index).DistanceTo(GetPoint3dAt((index + 1) % Vertices.Count)) == 0) return SegmentType.Coincident;
            return Bulges[index] == 0 ? SegmentType.Line : SegmentType.Arc;
        }
        public LineSegment3d GetLineSegmentAt(int index) => new LineSegment3d(GetPoint3dAt(index), GetPoint3dAt((index + 1) % Vertices.Count));
        public CircularArc3d GetArcSegmentAt(int index)
        {
            Point3d a = GetPoint3dAt(index), b = GetPoint3dAt((index + 1) % Vertices.Count);
            var chord = a.GetVectorTo(b);
            double half = chord.Length / 2, sagitta = Bulges[index] * half;
            var mid = a + chord * 0.5;
            var left = new Vector3d(-chord.Y, chord.X, 0).GetNormal();
            return new CircularArc3d(a, mid + left * -sagitta, b);
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Vertices.Select(v => new Point3d(v.X, v.Y, 0));
        internal override IEnumerable<Curve3d> Pieces()
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                var type = GetSegmentType(i);
                if (type == SegmentType.Line) yield return GetLineSegmentAt(i);
                else if (type == SegmentType.Arc) yield return GetArcSegmentAt(i);
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            Vertices = Vertices.Select(v => { var p = new Point3d(v.X, v.Y, 0).TransformBy(m); return new Point2d(p.X, p.Y); }).ToList();
        }
        internal override DBObject CloneData(Cloner cloner)
        {
            var copy = (Polyline)base.CloneData(cloner);
            copy.Vertices = new List<Point2d>(Vertices); copy.Bulges = new List<double>(Bulges);
            return copy;
        }
    }

    public class DBText : Entity
    {
        internal override RXClass Class => new RXClass("AcDbText", "TEXT");
        internal string StyleName;
        private Point3d? alignmentPoint;
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        /// <summary>The justification point; the position while none was set.</summary>
        public Point3d AlignmentPoint { get => alignmentPoint ?? Position; set => alignmentPoint = value; }
        public double Height { get; set; } = 0.2;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public double Thickness { get; set; }
        public bool IsMirroredInX { get; set; }
        public bool IsMirroredInY { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public ObjectId TextStyleId
        {
            get => Context?.Styles.Find(StyleName ?? "Standard")?.ObjectId ?? ObjectId.Null;
            set => StyleName = value.IsNull ? null : ((TextStyleTableRecord)Transaction.Open(value)).Name;
        }
        public AttachmentPoint Justify
        {
            get
            {
                if (HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase) return AttachmentPoint.BaseLeft;
                int col = HorizontalMode == TextHorizontalMode.TextRight ? 2 : HorizontalMode == TextHorizontalMode.TextLeft ? 0 : 1;
                int row = VerticalMode == TextVerticalMode.TextTop ? 0 : VerticalMode == TextVerticalMode.TextVerticalMid ? 1 : VerticalMode == TextVerticalMode.TextBottom ? 2 : 3;
                return (AttachmentPoint)(row * 3 + col + 1);
            }
            set
            {
                int v = (int)value - 1;
                HorizontalMode = v % 3 == 0 ? TextHorizontalMode.TextLeft : v % 3 == 1 ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextRight;
                VerticalMode = v / 3 == 0 ? TextVerticalMode.TextTop : v / 3 == 1 ? TextVerticalMode.TextVerticalMid : v / 3 == 2 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
            }
        }
        internal bool IsLeftBase => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;

        /// <summary>Text extents estimated: each character is 0.8 of the height wide.</summary>
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (string.IsNullOrEmpty(TextString)) return new Point3d[0];
            double w = TextString.Length * Height * 0.8 * WidthFactor, h = Height;
            var anchor = IsLeftBase ? Position : AlignmentPoint;
            double x0 = HorizontalMode == TextHorizontalMode.TextLeft ? 0 : HorizontalMode == TextHorizontalMode.TextRight ? -w : -w / 2;
            double y0 = VerticalMode == TextVerticalMode.TextTop ? -h : VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2 : 0;
            return TextBox(anchor, Rotation, x0, y0, w, h);
        }
        internal static IEnumerable<Point3d> TextBox(Point3d anchor, double rotation, double x0, double y0, double w, double h)
        {
            var rot = Matrix3d.Rotation(rotation, Vector3d.ZAxis, anchor);
            foreach (var c in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) })
                yield return new Point3d(anchor.X + c.Item1, anchor.Y + c.Item2, anchor.Z).TransformBy(rot);
        }
        public override void TransformBy(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            if (alignmentPoint != null) alignmentPoint = alignmentPoint.Value.TransformBy(m);
            Height *= m.ScaleFactor;
            Rotation += m.Apply(Vector3d.XAxis).AngleOnPlane(new Plane());
        }
    }

    public class MText : Entity
    {
        internal override RXClass Class => new RXClass("AcDbMText", "MTEXT");
        internal string StyleName;
        public string Contents { get; set; } = "";
        public string Text => Contents;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 0.2;
        /// <summary>
        /// Here the height is estimated from the number of lines and cannot be set; AutoCAD's
        /// MText.Height is a settable property for the defined height.
        /// </summary>
        public double Height => Math.Max(1, Contents.Split('\n').Length) * TextHeight * 5 / 3;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId
        {
            get => Context?.Styles.Find(StyleName ?? "Standard")?.ObjectId ?? ObjectId.Null;
            set => StyleName = value.IsNull ? null : ((TextStyleTableRecord)Transaction.Open(value)).Name;
        }
        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (string.IsNullOrEmpty(Contents)) return new Point3d[0];
            double w = Width > 0 ? Width : Contents.Split('\n').Max(l => l.Length) * TextHeight * 0.8, h = Height;
            int v = ((int)Attachment - 1) % 9;
            double x0 = v % 3 == 0 ? 0 : v % 3 == 1 ? -w / 2 : -w;
            double y0 = v / 3 == 0 ? -h : v / 3 == 1 ? -h / 2 : 0;
            return DBText.TextBox(Location, Rotation, x0, y0, w, h);
        }
        public override void TransformBy(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            TextHeight *= m.ScaleFactor; Width *= m.ScaleFactor;
            Rotation += m.Apply(Vector3d.XAxis).AngleOnPlane(new Plane());
        }
    }

    public class AttributeDefinition : DBText
    {
        internal override RXClass Class => new RXClass("AcDbAttributeDefinition", "ATTDEF");
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Verifiable { get; set; }
        public bool Invisible { get; set; }
        /// <summary>
        /// This is always false and the MText below is always null, so multiline attribute
        /// definitions cannot be represented; in AutoCAD it is true for a multiline attribute
        /// definition.
        /// </summary>
        public bool IsMTextAttributeDefinition => false;
        public MText MTextAttributeDefinition => null;
        public DBText DBText => this;
    }

    public class AttributeReference : DBText
    {
        internal override RXClass Class => new RXClass("AcDbAttribute", "ATTRIB");
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        /// <summary>
        /// This is always false and MTextAttribute is always null; AutoCAD reports true for
        /// multiline attributes.
        /// </summary>
        public bool IsMTextAttribute => false;
        public MText MTextAttribute => null;
        public DBText DBText => this;
        /// <summary>Takes the definition's tag, value and text settings, placed by the block reference's transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag = definition.Tag; TextString = definition.TextString; Invisible = definition.Invisible;
            LayerName = definition.LayerName; ColorValue = definition.ColorValue; StyleName = definition.StyleName;
            HorizontalMode = definition.HorizontalMode; VerticalMode = definition.VerticalMode; WidthFactor = definition.WidthFactor;
            Position = definition.Position.TransformBy(blockTransform);
            AlignmentPoint = definition.AlignmentPoint.TransformBy(blockTransform);
            Height = definition.Height * blockTransform.ScaleFactor;
            Rotation = definition.Rotation + blockTransform.Apply(Vector3d.XAxis).AngleOnPlane(new Plane());
        }
        internal override IEnumerable<Point3d> ExtentPoints() => Invisible ? new Point3d[0] : base.ExtentPoints();
    }

    public class Wipeout : Entity
    {
        internal override RXClass Class => new RXClass("AcDbWipeout", "WIPEOUT");
        internal List<Point2d> Boundary = new List<Point2d>();
        /// <summary>
        /// The normal is ignored, so the boundary is kept as plain XY points; AutoCAD places the
        /// wipeout in the plane the normal gives.
        /// </summary>
        public void SetFrom(Point2dCollection points, Vector3d normal) { Boundary = new List<Point2d>(points); }
        internal override IEnumerable<Point3d> ExtentPoints() => Boundary.Select(p => new Point3d(p.X, p.Y, 0));
        public override void TransformBy(Matrix3d m) =>
            Boundary = Boundary.Select(v => { var p = new Point3d(v.X, v.Y, 0).TransformBy(m); return new Point2d(p.X, p.Y); }).ToList();
        internal override DBObject CloneData(Cloner cloner)
        {
            var copy = (Wipeout)base.CloneData(cloner);
            copy.Boundary = new List<Point2d>(Boundary);
            return copy;
        }
    }

    /// <summary>A block's visibility parameter: its states, each with the entities hidden in it.</summary>
    internal class VisibilityParameter
    {
        internal string Name;
        internal List<KeyValuePair<string, HashSet<Entity>>> States = new List<KeyValuePair<string, HashSet<Entity>>>();
        internal string Current;
        internal HashSet<Entity> Hidden(string state) => States.FirstOrDefault(s => s.Key == state).Value;
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        internal override RXClass Class => new RXClass("AcDbBlockTableRecord", "BLOCK_RECORD");
        public static string ModelSpace => "*Model_Space";
        public static string PaperSpace => "*Paper_Space";
        /// <summary>The block's entities in draw order.</summary>
        internal List<Entity> Entities = new List<Entity>();
        internal VisibilityParameter Visibility;
        private DrawOrderTable drawOrder;

        public bool IsLayout => Name != null && Name.StartsWith("*", StringComparison.Ordinal) && Name.ToUpperInvariant().Contains("_SPACE");
        public bool IsAnonymous => Name != null && Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase);
        public bool IsDynamicBlock => Visibility != null;
        public bool HasAttributeDefinitions => Entities.Any(e => !e.IsErased && e is AttributeDefinition);
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (drawOrder == null) { drawOrder = new DrawOrderTable { Block = this }; Db.Register(drawOrder, this); }
                return drawOrder.ObjectId;
            }
        }

        public ObjectId AppendEntity(Entity entity)
        {
            Entities.Add(entity);
            var id = Db.Register(entity, this);
            if (entity is BlockReference br) br.RegisterAttributes();
            if (Name == ModelSpace) Db.LastEntity = entity;
            return id;
        }

        /// <summary>
        /// Both arguments are ignored and only references found directly in block table records are
        /// returned; in AutoCAD, passing directOnly false also collects references nested inside
        /// other blocks.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var ids = new ObjectIdCollection();
            foreach (var btr in Db.Blocks.Records.OfType<BlockTableRecord>().Where(b => !b.IsErased))
                foreach (var e in btr.Entities.OfType<BlockReference>())
                    if (!e.IsErased && string.Equals(e.Name, Name, StringComparison.OrdinalIgnoreCase)) ids.Add(e.ObjectId);
            return ids;
        }
        /// <summary>
        /// This always returns an empty collection; AutoCAD returns the anonymous blocks generated
        /// from a dynamic block's definition.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();

        internal bool IsShown(Entity e, string state)
        {
            if (e.IsErased || !e.Visible) return false;
            var hidden = Visibility?.Hidden(state ?? Visibility.States.FirstOrDefault().Key);
            return hidden == null || !hidden.Contains(e);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DrawOrderTable : DBObject
    {
        internal override RXClass Class => new RXClass("AcDbSortentsTable", "SORTENTSTABLE");
        internal BlockTableRecord Block;
        public void MoveToTop(ObjectIdCollection ids) => Move(ids, true);
        public void MoveToBottom(ObjectIdCollection ids) => Move(ids, false);
        void Move(ObjectIdCollection ids, bool top)
        {
            if (ids.Any(id => !Block.Entities.Any(e => e.ObjectId == id))) throw new AcException(ErrorStatus.InvalidInput, "not in the table's block");
            var moved = Block.Entities.Where(e => ids.Contains(e.ObjectId)).ToList();
            var rest = Block.Entities.Where(e => !ids.Contains(e.ObjectId)).ToList();
            Block.Entities = top ? rest.Concat(moved).ToList() : moved.Concat(rest).ToList();
        }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference owner;
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => owner.Attributes.Count(a => !a.IsErased);
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            owner.Attributes.Add(attribute);
            if (owner.Db != null) owner.Db.Register(attribute, owner);
            return attribute.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => owner.Attributes.Where(a => !a.IsErased).Select(a => a.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DynamicBlockReferenceProperty
    {
        private readonly BlockReference reference;
        private readonly VisibilityParameter parameter;
        internal DynamicBlockReferenceProperty(BlockReference reference, VisibilityParameter parameter) { this.reference = reference; this.parameter = parameter; }
        public string PropertyName => parameter.Name;
        /// <summary>5: a visibility state, a string.</summary>
        public short PropertyTypeCode => 5;
        public object[] GetAllowedValues() => parameter.States.Select(s => (object)s.Key).ToArray();
        public object Value
        {
            get => reference.VisibilityState ?? parameter.States.FirstOrDefault().Key;
            set
            {
                if (!parameter.States.Any(s => s.Key == value as string)) throw new AcException(ErrorStatus.InvalidInput, "not a visibility state: " + value);
                reference.VisibilityState = (string)value;
            }
        }
    }

    public class DynamicBlockReferencePropertyCollection : List<DynamicBlockReferenceProperty> { }

    public class BlockReference : Entity
    {
        internal override RXClass Class => new RXClass("AcDbBlockReference", "INSERT");
        internal string BlockName;
        internal string VisibilityState;
        internal List<AttributeReference> Attributes = new List<AttributeReference>();
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockName = ((BlockTableRecord)Transaction.Open(blockTableRecord)).Name;
        }
        internal BlockReference() { }

        internal BlockTableRecord Block => (BlockTableRecord)Context?.Blocks.Find(BlockName);
        public string Name => BlockName;
        public ObjectId BlockTableRecord => Block?.ObjectId ?? ObjectId.Null;
        /// <summary>
        /// This gives the same record as BlockTableRecord; in AutoCAD, an anonymous reference made
        /// from a dynamic block returns the dynamic definition here instead.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public bool IsDynamicBlock => Block?.IsDynamicBlock == true;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public Matrix3d BlockTransform =>
            Matrix3d.Displacement(Point3d.Origin.GetVectorTo(Position)) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection
        {
            get
            {
                var c = new DynamicBlockReferencePropertyCollection();
                // At most one property, the visibility parameter, is listed; AutoCAD lists every
                // dynamic property of the block, such as distances, angles, flips and the origin.
                if (Block?.Visibility != null) c.Add(new DynamicBlockReferenceProperty(this, Block.Visibility));
                return c;
            }
        }

        internal void RegisterAttributes() { foreach (var a in Attributes) Db.Register(a, this); }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var block = Block;
            var points = new List<Point3d>();
            if (block != null)
            {
                var m = BlockTransform;
                foreach (var e in block.Entities)
                {
                    if (!block.IsShown(e, VisibilityState) || (e is AttributeDefinition d && !d.Constant)) continue;
                    var ext = e.Bounds;
                    if (ext != null) points.AddRange(ext.Value.Corners().Select(p => p.TransformBy(m)));
                }
            }
            foreach (var a in Attributes.Where(a => !a.IsErased)) points.AddRange(a.ExtentPoints());
            return points.Count > 0 ? points : new List<Point3d> { Position };
        }

        public override void TransformBy(Matrix3d m)
        {
            Position = Position.TransformBy(m);
            double s = m.ScaleFactor;
            ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            Rotation += m.Apply(Vector3d.XAxis).AngleOnPlane(new Plane());
            foreach (var a in Attributes) a.TransformBy(m);
        }

        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (var a in Attributes) a.IsErased = erasing;
        }

        internal override DBObject CloneData(Cloner cloner)
        {
            var copy = (BlockReference)base.CloneData(cloner);
            copy.Attributes = Attributes.Where(a => !a.IsErased).Select(a => (AttributeReference)a.CloneData(cloner)).ToList();
            return copy;
        }
    }
}
