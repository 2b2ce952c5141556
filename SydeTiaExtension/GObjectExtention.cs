/*
 * Stores and reads string values on an AutoCAD database and its objects. Drawing-wide values go in
 * the named objects dictionary as Xrecords with one ASCII string each, written by AddNodValue and
 * read by GetNodValue. Per-object values go in XData under the application name in appName,
 * written by AddXData and read by GetXData. It also holds extent measurements and a class-name
 * check. The Boundary overloads compute an outline of four corners around a text entity. They lay
 * out a temporary text at the origin, take its bounds, then rotate those corners and map them onto
 * the original text's plane.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;
using SydeTiaExtension.Enums;

namespace SydeTiaExtension
{
    public static class GObjectExtention
    {
        /// <summary>
        /// Application name written as the first XData item by AddXData and searched for by
        /// GetXData.
        /// </summary>
        private static readonly string appName = "SydeTia";

        public static void AddNodValue(this Database db, string key, int value)
        {
            // The integer is stored as its string form, which GetIntNodValue converts back.
            db.AddNodValue(key, value.ToString());
        }

        public static void AddNodValue(this Database db, string key, string value)
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                using (var nod = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                {
                    nod.UpgradeOpen();

                    var rb = new ResultBuffer { new TypedValue((int)DxfCode.ExtendedDataAsciiString, value) };
                    var xRecord = new Xrecord { Data = rb };

                    // SetAt stores under the key, so a later call with the same key replaces the
                    // earlier record rather than adding a second one.
                    nod.SetAt(key, xRecord);
                    // The new Xrecord must be registered with the transaction before Commit so it
                    // is written to the database.
                    trans.AddNewlyCreatedDBObject(xRecord, true);
                    nod.DowngradeOpen();
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// A missing key or an empty stored value gives 0. Text that is not an integer makes
        /// Convert.ToInt32 throw a FormatException.
        /// </summary>
        public static int GetIntNodValue(this Database db, string key)
        {
            var val = db.GetNodValue(key);

            return string.IsNullOrEmpty(val) ? 0 : Convert.ToInt32(val);
        }

        public static string GetNodValue(this Database db, string key)
        {
            string strVal = "";
            using (var trans = db.TransactionManager.StartTransaction())
            {
                using (var nod = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                {
                    // Returning here leaves the transaction uncommitted, which is harmless because
                    // the method only reads.
                    if (!nod.Contains(key)) return "";

                    var xRecord = (Xrecord)trans.GetObject(nod.GetAt(key),OpenMode.ForRead);
                    // Only the first value of the record is read, matching the single string
                    // AddNodValue writes.
                    var typedValue = xRecord.Data.AsArray()[0];
                    strVal = typedValue.Value.ToString();
                }
            }

            return strVal;
        }


        /// <summary>
        /// Sets a two-item buffer: the application name followed by the string value.
        /// </summary>
        public static void AddXData(this DBObject dBObject, string value)
        {
            dBObject.XData = new ResultBuffer(

                            new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName),
                            new TypedValue((int)DxfCode.ExtendedDataAsciiString, value));

        }

        /// <summary>
        /// Finds the application name item, ignoring case, and returns the item right after it as a
        /// string. It returns an empty string when there is no XData, when the buffer has fewer
        /// than two items, when the name is absent, or when the name is the last item.
        /// </summary>
        public static string GetXData(this DBObject dBObject)
        {
            if (dBObject.XData == null) return "";
            if (dBObject.XData.AsArray().Length < 2) return "";

            TypedValue[] values = dBObject.XData.AsArray();
            int i = Array.FindIndex(values, v => v.TypeCode == (int)DxfCode.ExtendedDataRegAppName && string.Equals((string)v.Value, appName, StringComparison.OrdinalIgnoreCase));
            return i < 0 || i + 1 >= values.Length ? "" : Convert.ToString(values[i + 1].Value);
        }

        /// <summary>
        /// Compares the object's runtime class name, for example "AcDbPolyline", with the enum
        /// member's name, so the enum members must match AutoCAD class names exactly.
        /// </summary>
        public static bool IsName(this ObjectId value, DxfObject dxfObject)
        {
            return value.ObjectClass.Name == dxfObject.ToString();
        }
   

        /// <summary>
        /// Math.Abs makes the result non-negative.
        /// </summary>
        public static double Height(this Extents3d extents)
        {
            return Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y);
        }
        public static double Width(this Extents3d extents)
        {
            return Math.Abs(extents.MaxPoint.X - extents.MinPoint.X);
        }

        /// <summary>
        /// Appends four points to pts in the order lower-left, upper-left, upper-right,
        /// lower-right, each pushed outward by extra. Nothing is added when the MText has no bounds
        /// or is invisible. For example, measured bounds with max (2,0.5) and extra 0.1 give local
        /// corners (-0.1,-0.1), (-0.1,0.6), (2.1,0.6), (2.1,-0.1).
        /// </summary>
        public static void Boundary(this MText txt, Point3dCollection pts, double extra = 0)
        {

            if (txt.Bounds.HasValue && txt.Visible)
            {
                // The temporary text is never added to the database, so the using block is what
                // disposes it.
                using (var dbtxt = new DBText())
                {
                    dbtxt.Normal = Vector3d.ZAxis;
                    dbtxt.Position = Point3d.Origin;
                    dbtxt.TextString = txt.Contents;
                    dbtxt.TextStyleId = txt.TextStyleId;
                    dbtxt.LineWeight = txt.LineWeight;
                    // Left and baseline alignment at the origin makes the bounds start at the
                    // origin, so the maximum point alone gives width and height.
                    dbtxt.HorizontalMode = TextHorizontalMode.TextLeft;
                    dbtxt.VerticalMode = TextVerticalMode.TextBase;
                    dbtxt.WidthFactor = 1;
                    dbtxt.Height = txt.Height;
                    dbtxt.Oblique = 0;

                    if (dbtxt.Bounds.HasValue)
                    {
                        var max = dbtxt.Bounds.Value.MaxPoint;

                        var points = new Point2d[4]
                        {
                            new Point2d(0 - extra, 0 - extra),
                            new Point2d(0 - extra, max.Y + extra),
                            new Point2d(max.X + extra, max.Y + extra),
                            new Point2d(max.X + extra, 0 - extra)
                        };

                        // Corners are rotated about the origin by the text's rotation and then
                        // mapped onto the plane at the text's location with its normal, placing
                        // the box over the real text.
                        var pl = new Plane(txt.Location, txt.Normal);

                        foreach (var pt in points)
                        {
                            pts.Add(pl.EvaluatePoint(pt.RotateBy(txt.Rotation, Point2d.Origin)));
                        }

                    }
                }
            }
            // fail silently
        }

        /// <summary>
        /// Same outline as the MText overload, but the temporary text copies the source's
        /// alignment, width factor, mirroring and oblique, so the measured box follows how the text
        /// is actually drawn. The box is placed from Position.
        /// </summary>
        public static void Boundary(this DBText txt, Point3dCollection pts, double extra = 0)
        { 

            if (txt.Bounds.HasValue && txt.Visible)
            {
                using (var dbtxt = new DBText())
                {
                    dbtxt.Normal = Vector3d.ZAxis;
                    dbtxt.Position = Point3d.Origin;
                    dbtxt.TextString = txt.TextString;
                    dbtxt.TextStyleId = txt.TextStyleId;
                    dbtxt.LineWeight = txt.LineWeight;
                    dbtxt.Thickness = txt.Thickness;
                    dbtxt.HorizontalMode = txt.HorizontalMode;
                    dbtxt.VerticalMode = txt.VerticalMode;
                    dbtxt.WidthFactor = txt.WidthFactor;
                    dbtxt.Height = txt.Height;
                    dbtxt.IsMirroredInX = txt.IsMirroredInX;
                    dbtxt.IsMirroredInY = txt.IsMirroredInY;
                    dbtxt.Oblique = txt.Oblique;

                    if (dbtxt.Bounds.HasValue)
                    {
                        var max = dbtxt.Bounds.Value.MaxPoint;

                        var points = new Point2d[4]
                        {
                            new Point2d(0 - extra, 0 - extra),
                            new Point2d(0 - extra, max.Y + extra),
                            new Point2d(max.X + extra, max.Y + extra),
                            new Point2d(max.X + extra, 0 - extra)
                        };

                        var pl = new Plane(txt.Position, txt.Normal);

                        foreach (var pt in points)
                        {
                            pts.Add(pl.EvaluatePoint(pt.RotateBy(txt.Rotation, Point2d.Origin)));
                        }

                    }
                }
            }
            // fail silently
        }





    }
}
