/*
 * Turns a single drawing text string made of star-tagged fields into a chart header, and collects
 * every such header in the drawing. GetChartHeaders scans all text objects and builds a Header
 * from each string that starts with the chart prefix, keeping only those that have a name. The
 * constructor reads each field through GetValueOf, which takes the text after a case-insensitive
 * "*Field:" tag up to the next star. Numeric fields that are absent or unparsable become zero.
 * Location is the text's alignment point, from which the chart's cells are laid out.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UserInput;

namespace FenlaNix
{
    internal class Header
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double TextBoxWidth { get; set; }
        public double TitleHeight { get; set; }
        public Point3d Location { get; set; }
        /// <summary>
        /// Size is read twice, once for width and once for height; for example "*Size:2x1.5" gives
        /// Width 2 and Height 1.5.
        /// </summary>
        public Header(string headerText, Point3d alignPoint)
        {
            Index = GetIndex(headerText);
            Name = GetName(headerText);
            Width = GetWidth(GetSize(headerText));
            Height = GetHeight(GetSize(headerText));
            TextBoxWidth = GetTextBoxWidth(headerText);
            TitleHeight = GetTitleHeight(headerText);
            Location = alignPoint;
        }
        private static int GetIndex(string headerText)
        {
            try
            {
                // A missing *INDEX will return 0.
                return Convert.ToInt32(GetValueOf(headerText, "*Index:")); 
            }
            catch
            {
                // Text that is not a whole number also lands here, so a bad index reads the same
                // as a missing one.
                return 0;
            }
        }
        private static string GetName(string headerText)
        {
            return GetValueOf(headerText, "*Name:");
        }
        private static string GetSize(string headerText)
        {
            return GetValueOf(headerText, "*Size:");
        }
        private static double GetTextBoxWidth(string headerText)
        {
            try
            {
                return Convert.ToDouble(GetValueOf(headerText, "*TextBoxWidth:"));
            }
            catch
            {
                return 0.0;
            }
        }
        private static double GetTitleHeight(string headerText)
        {
            try
            {
                return Convert.ToDouble(GetValueOf(headerText, "*TitleHeight:"));
            }
            catch
            {
                return 0.0;
            }
        }
        private static string GetValueOf(string headerText, string name)
        {
             // Gets the next * if any or end of line otherwise
             int index = headerText.ToUpper().IndexOf(name.ToUpper());
             // An absent tag gives an empty string, which the numeric getters turn into zero
             // through their catch blocks.
             if (index < 0) return "";
             index += name.Length;
             string rest = headerText.Substring(index);
             int next = rest.IndexOf("*");
             // The value keeps any spaces before the next star, e.g. "*Name:Panel *Size:2x1" gives
             // "Panel ". A star right at the start of the value (next == 0) does not end it, so
             // the whole rest of the string is returned.
             if (next > 0)
                 return headerText.Substring(index, next);
             else
                 return headerText.Substring(index);
        }
        private static double GetWidth(string size)
        {
            // With no X the index is -1, so Substring throws and the width falls back to 0.
            int index = size.ToUpper().IndexOf("X");
            try
            {
                return Convert.ToDouble(size.Substring(0, index));
            }
            catch
            {
                return 0.0;
            }
        }
        private static double GetHeight(string size)
        {
            // Without an X, index + 1 is 0, so the whole size string is read as the height; "3"
            // gives height 3 and width 0.
            int index = size.ToUpper().IndexOf("X");
            try
            {
                return Convert.ToDouble(size.Substring(index + 1));
            }
            catch
            {
                return 0.0;
            }
        }
        public static List<Header> GetChartHeaders(Transaction trans, string whatChart)
        {
            List<Header> headers = new List<Header>();
            Header header;
            var ids = Select.AllObjects(Select.FilterType.TEXT);
            if (ids == null) return headers;
            foreach (var id in ids)
            {
                DBText item = (DBText)trans.GetObject(id.ObjectId, OpenMode.ForRead);
                if (item == null)
                {
                    continue;
                }
                // The prefix test is case-sensitive, unlike the matching of the field tags.
                if (item.TextString.StartsWith(whatChart))
                {
                    header = new Header(item.TextString, item.AlignmentPoint);
                    // Headers with no *Name: value are dropped.
                    if (!String.IsNullOrEmpty(header.Name))
                        headers.Add(header);
                }
            }
            return headers;
        }

    }
}
