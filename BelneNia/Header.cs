/*
 * Reads chart header texts from a drawing and turns each one into a Header that holds three
 * numbers and its position. A header is a single-line text whose string starts with the chart name
 * and carries fields such as "*TotalWidth:12*DistSymCols:3*DistSymRows:2". GetValueOf cuts out
 * each field and the Get* helpers convert it to a number. GetChartHeaders collects the headers and
 * erases their texts in the same pass, so a second call on the same drawing finds nothing;
 * RemoveChartHeaders only erases the texts.
 */
using Exception = System.Exception;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace BelneNia
{
    class Header
    {
        public double TotalWidth { get; set; }
        public double DistSymCols { get; set; }
        public double DistSymRows { get; set; }
        public Point3d Location { get; set; }

        public Header(string headerText, Point3d alignPoint)
        {
            TotalWidth = GetTotalWidth(headerText);
            DistSymCols = GetDistSymCols(headerText);
            DistSymRows = GetDistSymRows(headerText);
            Location = alignPoint;
        }
        static double GetTotalWidth(string headerText)
        {
            try
            {
                return System.Convert.ToDouble(GetValueOf(headerText, "*TotalWidth:"));
            }
            catch (Exception)
            {

                return 0.0;
            }
        }
        static double GetDistSymCols(string headerText)
        {
            try
            {
                return System.Convert.ToDouble(GetValueOf(headerText, "*DistSymCols:"));
            }
            catch (Exception)
            {

                return 0.0;
            }
        }
        static double GetDistSymRows(string headerText)
        {
            try
            {
                return System.Convert.ToDouble(GetValueOf(headerText, "*DistSymRows:"));
            }
            catch (Exception)
            {

                return 0.0;
            }
        }

        /// <summary>
        /// Finds the field name without regard to case and returns the text after it, up to the
        /// next '*' or to the end of the string. Example: in "CH*TotalWidth:12*DistSymCols:3" with
        /// name "*TotalWidth:", the remainder is "12*DistSymCols:3", the '*' is at index 2, and
        /// "12" is returned. If the name is missing, the result is "".
        /// </summary>
        static string GetValueOf(string headerText, string name)
        {
            int indx = headerText.ToUpper().IndexOf(name.ToUpper());
            if (indx < 0) return "";
            indx += name.Length;
            string stName = headerText.Substring(indx);
            int eind = stName.IndexOf("*");
            if (eind > 0) return headerText.Substring(indx, eind);
            else return headerText.Substring(indx);
        }

        public static List<Header> GetChartHeaders(Database db, string whatChart)
        {
            List<Header> headers = new List<Header>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable blocktable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ModelSpace = (BlockTableRecord)trans.GetObject(blocktable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Model space is opened for write before the scan, which erases texts inside it.
                ModelSpace.UpgradeOpen();
                headers = GetChartHeaders(trans, ModelSpace, whatChart);
                // The commit makes the erasure of the header texts permanent.
                trans.Commit();
            }
            return headers;
        }

        public static List<Header> GetChartHeaders(Transaction trans, BlockTableRecord btr, string whatChart)
        {
            List<Header> headers = new List<Header>();
            foreach (ObjectId oid in btr)
            {
                // Only single-line text entities are considered; multiline text is skipped.
                if (oid.ObjectClass.Name != "AcDbText") continue;
                DBText dText = (DBText)trans.GetObject(oid, OpenMode.ForRead);
                // The prefix match is case-sensitive.
                if (!dText.TextString.StartsWith(whatChart)) continue;
                // The header is built from the text before the entity is erased, so its string and
                // alignment point are kept in memory.
                headers.Add(new Header(dText.TextString, dText.AlignmentPoint));
                dText.UpgradeOpen();
                dText.Erase();
            }
            return headers;
        }

        /// <summary>
        /// Erases the same texts as GetChartHeaders without building headers. The erasure lasts
        /// only if the caller commits the transaction.
        /// </summary>
        public static void  RemoveChartHeaders(Transaction trans , BlockTableRecord btr, string whatChart)
        {
            foreach (ObjectId oid in btr)
            {
                if (oid.ObjectClass.Name == "AcDbText")
                {
                    DBText dText = (DBText)trans.GetObject(oid,OpenMode.ForRead);
                    if (dText.TextString.StartsWith(whatChart))
                    {
                        dText.UpgradeOpen();
                        dText.Erase();
                    }
                }
            }
        }
    }
}
