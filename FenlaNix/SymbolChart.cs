/*
 * Reads a symbol chart drawn as a grid in which each row has a symbol cell and, to its right, a
 * text cell of the same size holding KEY:VALUE lines. GetSymbols walks row top-left points down
 * from the header and builds one Symbol per row until a row yields nothing. For each row,
 * SetObjectCollectionFromBox gathers the cell's geometry and sets aside wipeouts and the range
 * marker, and GetProperties reads the text cell. The NAME, DES, CONST, RANGE, IR, OUTSIDERADIO and
 * INSIDERADIO entries then fill the Symbol, and the four range-type values are looked up in the
 * chart objects passed in.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using UserInput;

namespace FenlaNix
{
    internal class SymbolChart
    {
        public Header Header { get; set; }
        public List<Symbol> Symbols { get; set; }
        /// <summary>
        /// Each of the four RangeChart arguments is called for every symbol, even when its text
        /// cell names no value, so none of them may be null.
        /// </summary>
        public SymbolChart(
            Transaction trans, Header header, RangeChart rangeChart, RangeChart irChart, RangeChart outsideRadioChart, RangeChart insideRadioChart)
        {
            this.Header = header;
            Symbols = GetSymbols(trans, header, rangeChart, irChart, outsideRadioChart, insideRadioChart);
        }
        public static List<Symbol> GetSymbols(
            Transaction trans, Header header, RangeChart rangeChart, RangeChart irChart, RangeChart outsideRadioChart, RangeChart insideRadioChart)
        {
            List<Symbol> symbols = new List<Symbol>();
            Symbol symbol;
            List<Point3d> pnts = GetTopLeftPoints(header);
            foreach (var point in pnts)
            {
                symbol = GetSymbol(trans, point, header, rangeChart, irChart, outsideRadioChart, insideRadioChart);
                // The first row with no geometry or no NAME ends the chart, so rows below a gap
                // are never read.
                if (symbol == null)
                {
                    break;
                }
                symbols.Add(symbol);
            }
            return symbols;
        }
        public static Symbol GetSymbol(Transaction trans, Point3d TopLeftPoint, Header header, RangeChart rangeChart, RangeChart irChart, RangeChart outsideRadioChart, RangeChart insideRadioChart)
        {
            DBObjectCollection objs = new DBObjectCollection();
            DBObjectCollection wipeouts = new DBObjectCollection();
            Point3d cntptr = new Point3d(0, 0, 0);
            Point3d rangeptr = new Point3d(0, 0, 0);
            SetObjectCollectionFromBox(
                trans, TopLeftPoint, header.Width, header.Height, ref objs, ref wipeouts, ref cntptr, ref rangeptr);
            // An empty symbol cell returns null before the text cell is read.
            if (objs.Count == 0) return null;
            // The text cell begins one cell width to the right, at the same top edge.
            Point3d textBoxPoint = new Point3d(TopLeftPoint.X + header.Width, TopLeftPoint.Y, 0);
            Dictionary<string, string> properties = GetProperties(trans, textBoxPoint, header.Width, header.Height);
            if (!properties.ContainsKey("NAME")) // The Name must be in the Symbol Text Box or we abort.
            {
                return null;
            }
            string name = properties["NAME"];
            string description = "";
            if (properties.ContainsKey("DES"))
            {
                description = properties["DES"];
            }
            Box box = new Box();
            box.Name = name;
            box.Description = description;
            box.Objects = objs;
            box.CntPnt = cntptr;
            box.RangePnt = rangeptr;
            Box wipeout = new Box();
            // The wipeout box is filled only when exactly one wipeout sits in the cell; with zero
            // or several, the symbol gets no wipeout.
            if (wipeouts.Count == 1)
            {
                wipeout.Name = name;
                wipeout.Description = description;
                wipeout.Objects = wipeouts;
                wipeout.CntPnt = cntptr;
                wipeout.RangePnt = cntptr;
            }
            Symbol symbol = new Symbol();
            symbol.Name = name;
            symbol.Description = description;
            symbol.Objects = box;
            foreach (var property in properties)
            {
                // These keys have the form "CONST:TAG", as built by GetProperty, so the second
                // piece is the attribute tag.
                if (property.Key.StartsWith("CONST:"))
                {
                    string[] items = property.Key.Split(new char[] { ':' });
                    symbol.ConstAttributes.Add(items[1], property.Value);
                }
            }
            // Range-type entries that are absent reach GetBoxs as empty strings.
            string range = "";
            if (properties.ContainsKey("RANGE"))
            { range = properties["RANGE"]; }
            string ir = "";
            if (properties.ContainsKey("IR"))
            { ir = properties["IR"]; }
            string outsideradio = "";
            if (properties.ContainsKey("OUTSIDERADIO"))
            { outsideradio = properties["OUTSIDERADIO"]; }
            string insideradio = "";
            if (properties.ContainsKey("INSIDERADIO"))
            { insideradio = properties["INSIDERADIO"]; }
            symbol.Range = rangeChart.GetBoxs(range);
            symbol.Ir = irChart.GetBoxs(ir);
            symbol.OutsideRadio = outsideRadioChart.GetBoxs(outsideradio);
            symbol.InsideRadio = insideRadioChart.GetBoxs(insideradio);
            if (wipeouts.Count == 1)
            {
                symbol.Wipeout = wipeout;
            }
            return symbol;
        }
        /// <summary>
        /// Example: location Y 10, TitleHeight 1 and Height 2 give tops at 9, 7, 5 and so on, for
        /// 101 points in all; rows past the last point are never read.
        /// </summary>
        public static List<Point3d> GetTopLeftPoints(Header header)
        {
            Point3d topLeftPnt;
            List<Point3d> topLeftPnts = new List<Point3d>();
            topLeftPnt = new Point3d(header.Location.X, header.Location.Y - header.TitleHeight, 0);
            double pointY = topLeftPnt.Y;
            topLeftPnts.Add(topLeftPnt);
            for (int i = 1; i <= 100; i++)
            {
                pointY -= header.Height;
                topLeftPnts.Add(new Point3d(topLeftPnt.X, pointY, 0));
            }
            return topLeftPnts;
        }
        private static Dictionary<string, string> GetProperties(
            Transaction trans, Point3d textBoxPoint, double width, double height)
        {
            // The window is the text cell, with textBoxPoint as its top-left corner and the symbol
            // cell's width and height as its size.
            Point3d lowerLeft = new Point3d(textBoxPoint.X, textBoxPoint.Y - height, 0);
            Point3d upperRight = new Point3d(textBoxPoint.X + width, textBoxPoint.Y, 0);
            Dictionary<string, string> properties = new Dictionary<string, string>();
            var text = Select.AllObjects(lowerLeft, upperRight, false, Select.FilterType.TEXT);
            if (text == null) // No text
            {
                return properties;
            }
            foreach (var txt in text)
            {
                DBText item = (DBText)trans.GetObject(txt.ObjectId, OpenMode.ForRead);
                if (item == null)
                {
                    continue;
                }
                var property = GetProperty(item.TextString);
                if (property.Key == null) continue;
                // When two lines share a key, the first one read wins.
                if (properties.ContainsKey(property.Key)) continue;
                properties.Add(property.Key, property.Value);
            }
            return properties;
        }
        private static KeyValuePair<string, string> GetProperty(string text)
        {
            int index = text.IndexOf(":");
            // A line with no colon, or with a colon as its first character, gives a null key,
            // which GetProperties skips.
            if (index <= 0)
            {
                return new KeyValuePair<string, string>(null, null);
            }
            // Both sides are upper-cased and trimmed, so "Name: Panel A" becomes ("NAME", "PANEL
            // A").
            string key = text.Substring(0, index).ToUpper().Trim();
            string value = text.Substring(index + 1).ToUpper().Trim();
            KeyValuePair<string, string> property = new KeyValuePair<string, string>();
            switch (key)
            {
                case "CONST":
                    string[] items = value.Split(new char[] { ':' });
                    // A CONST line needs a tag and a value: "Const:Volts:120" gives
                    // ("CONST:VOLTS", "120"). "Const:Volts" leaves the default pair, whose null
                    // key is skipped. Only the piece after the second colon is kept as the value.
                    if (items.Length < 2) break;
                    property = new KeyValuePair<string, string>("CONST:" + items[0], items[1]);
                    break;
                default:
                    property = new KeyValuePair<string, string>(key, value);
                    break;
            }
            return property;
        }
        private static void SetObjectCollectionFromBox(
            Transaction trans, Point3d TopLeftPoint, double width, double height, 
            ref DBObjectCollection symbol, ref DBObjectCollection wipeouts, ref Point3d centerPnt, ref Point3d rangePnt)
        {
            // point1 is the cell's lower-left corner and point2 its upper-right corner, and
            // together they form the selection window.
            Point3d point1 = new Point3d(TopLeftPoint.X, TopLeftPoint.Y - height, 0);
            Point3d point2 = new Point3d(TopLeftPoint.X + width, TopLeftPoint.Y, 0);
            // The center is set before the selection, so an empty cell still reports it.
            centerPnt = new Point3d(TopLeftPoint.X + width / 2, TopLeftPoint.Y - height / 2, 0);
            var objs = Select.AllObjects(point1, point2, false, Select.FilterType.SYMBOL);
            if (objs == null) return;
            bool foundRange = false;
            foreach (var obj in objs)
            {
                DBObject item = trans.GetObject(obj.ObjectId, OpenMode.ForRead);
                if (item == null)
                {
                    continue;
                }
                // The object class name decides the split, and wipeouts go into their own
                // collection.
                if (item.Id.ObjectClass.Name == "AcDbWipeout")
                    wipeouts.Add(item);
                else
                {
                    if (item.Id.ObjectClass.Name == "AcDbText")
                    {
                        DBText text = (DBText)trans.GetObject(item.ObjectId, OpenMode.ForRead);
                        // A text reading "<-R->", in any letter case, only marks the range point
                        // and is kept out of the symbol.
                        if (text.TextString.ToUpper() == "<-R->")
                        {
                            rangePnt = text.AlignmentPoint;
                            foundRange = true;
                        }
                        else
                            symbol.Add(item);
                    }
                    else
                        symbol.Add(item);
                }
            }
            // Without a marker, the range point falls back to the cell center.
            if (!foundRange) rangePnt = centerPnt;
        }
    }
}
