// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Runtime and Colors), written from the project's callers. Not AutoCAD.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        /// <summary>
        /// The flags are dropped here, while AutoCAD's attribute keeps them in its Flags property.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class LispFunctionAttribute : Attribute
    {
        public string GlobalName { get; }
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type type) { Type = type; }
    }

    public enum LispDataType : short
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005,
        SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Nil = 5019, T_atom = 5021,
    }

    public enum ErrorStatus
    {
        OK = 0, InvalidInput, NullObjectId, WasErased, KeyNotFound, DuplicateKey, FileNotFound, UndefinedLineType,
        InvalidExtents, NotApplicable, DwgNeedsRecovery, OnLockedLayer,
    }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }
        public Exception(ErrorStatus status, string message) : base("e" + status + ": " + message) { ErrorStatus = status; }
    }

    public enum DistanceUnitFormat { Current = -1, Scientific = 1, Decimal = 2, Engineering = 3, Architectural = 4, Fractional = 5 }

    public static class Converter
    {
        /// <summary>Inches as architectural (1'-2 1/2") or fractional (14 1/2) text, to 1/2^precision of an inch.</summary>
        public static string DistanceToString(double value, DistanceUnitFormat format, int precision)
        {
            int denominator = 1 << Math.Max(0, Math.Min(8, precision));
            long units = (long)Math.Round(Math.Abs(value) * denominator);
            string sign = value < 0 && units > 0 ? "-" : "";
            long whole = units / denominator, num = units % denominator, den = denominator;
            while (num > 0 && num % 2 == 0) { num /= 2; den /= 2; }
            string fraction = num > 0 ? $"{num}/{den}" : "";
            if (format == DistanceUnitFormat.Architectural)
            {
                long feet = whole / 12, inches = whole % 12;
                string inchText = num > 0 ? (inches > 0 ? $"{inches} {fraction}" : fraction) : inches.ToString();
                return $"{sign}{feet}'-{inchText}\"";
            }
            if (format == DistanceUnitFormat.Fractional)
                return sign + (num > 0 ? (whole > 0 ? $"{whole} {fraction}" : fraction) : whole.ToString());
            return value.ToString("F" + precision, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    /// <summary>An AutoCAD colour index: 0 is ByBlock, 256 ByLayer, 1..255 a colour.</summary>
    public class Color
    {
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            return new Color(index == 256 ? ColorMethod.ByLayer : index == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, index);
        }
    }

    public struct Transparency
    {
        public byte Alpha { get; }
        public Transparency(byte alpha) { Alpha = alpha; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        public string TypeFace { get; }
        public bool Bold { get; }
        /// <summary>
        /// Italic, character set and pitch are ignored here; AutoCAD's FontDescriptor keeps them as
        /// properties.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { TypeFace = typeFace; Bold = bold; }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    /// <summary>AutoCAD's internal helpers; the plug-ins import the namespace and call none of them.</summary>
    public static class Utils { }
}
