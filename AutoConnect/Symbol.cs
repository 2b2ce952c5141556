/*
 * Builds Symbol objects from AutoCAD block references by reading each reference's name, insertion
 * point, extents and the ports marked inside a nested block definition. Both static factories open
 * the reference in their own transaction and use the dynamic block's base definition when there is
 * one. They take the symbol name from the text after the last double underscore.
 * GetSymbolWithPortsForTable lists every port with the curve attached to it, matched by a curve
 * end within 0.01 of the port. GetSymbol instead offers only the unconnected ports in a selection
 * dialog and moves the symbol's Position onto the chosen port. A null result from GetSymbol means
 * either the id is not a block reference or the port selection was abandoned.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using UserInput;

namespace AutoConnect
{
    /// <summary>
    /// Describes one placed block reference; PreviousSymbol and NextSymbol allow symbols to be
    /// chained, though nothing in this class sets them.
    /// </summary>
    class Symbol
    {
        /// <summary>
        /// Part of BlockName after the last double underscore, or the whole name when there is no
        /// such pair or nothing follows it.
        /// </summary>
        public string Name { get; set; }
        public string BlockName { get; set; }
        public ObjectId BlockId { get; set; }
        /// <summary>
        /// Id of the placed reference; IsSame compares symbols by this alone.
        /// </summary>
        public ObjectId BlockReferenceId { get; set; }
        /// <summary>
        /// Insertion point of the reference, replaced by the chosen port's drawing position when
        /// GetSymbol selects a port.
        /// </summary>
        public Point3d Position { get; set; }
        /// <summary>
        /// Set only by the port dialog in GetSymbol; stays null on every other path.
        /// </summary>
        public Port SelectedPort { get; set; }
        /// <summary>
        /// Filled only by GetSymbolWithPortsForTable; GetSymbol leaves it empty.
        /// </summary>
        public List<Port> Ports { get; set; } = new List<Port>();
        public Extents3d Extents { get; set; }
        public Symbol PreviousSymbol { get; set; }
        public Symbol NextSymbol { get; set; }
        public Symbol()
        {

        }
        /// <summary>
        /// Two Symbol objects built separately for the same reference count as the same, whatever
        /// their other fields hold.
        /// </summary>
        public bool IsSame(Symbol symbol)
        {
            if (this.BlockReferenceId != symbol.BlockReferenceId)
                return false;
            return true;
        }
        /// <summary>
        /// Uses btr exactly as given, so for a dynamic block the caller decides which definition
        /// supplies the name; no ports are read here.
        /// </summary>
        public Symbol(Transaction trans, BlockReference br, BlockTableRecord btr)
        {
            this.Name = btr.Name.Substring(LastDoubleUnderscore(btr.Name));
            this.BlockName = btr.Name;
            this.Position = br.Position;
            this.Extents = br.GeometricExtents;

            this.BlockId = btr.Id;
            this.BlockReferenceId = br.Id;
        }
        public static Symbol GetSymbolWithPortsForTable(Document doc, ObjectId oid, List<Curve> allConnections)
        {
            var symbol = new Symbol();

            // Returns before any transaction is opened when the id is not a block reference.
            if (oid.ObjectClass.Name != "AcDbBlockReference")
            {
                return null;
            }
            using (var trans = doc.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(oid, OpenMode.ForRead) as BlockReference;
                BlockTableRecord btr = null;
                // A modified dynamic block reference can point at an anonymous BlockTableRecord,
                // so the base definition is used to get the real block name and its port layout.
                if (br.IsDynamicBlock)
                {
                    btr = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                else
                {
                    btr = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }

                symbol.Name = btr.Name.Substring(LastDoubleUnderscore(btr.Name));
                symbol.BlockName = btr.Name;
                symbol.Position = br.Position;
                symbol.Extents = br.GeometricExtents;

                symbol.BlockId = btr.Id;
                symbol.BlockReferenceId = br.Id;

                symbol.Ports = GetPortsForTable(trans, btr, br, allConnections);
            }

            return symbol;
        }
        public static Symbol GetSymbol(Document doc, ObjectId oid, List<Curve> allConnections)
        {
            var symbol = new Symbol();

            if (oid.ObjectClass.Name != "AcDbBlockReference")
            {
                return null;
            }
            using (var trans = doc.TransactionManager.StartTransaction())
            {
                var br = trans.GetObject(oid, OpenMode.ForRead) as BlockReference;
                BlockTableRecord btr = null;
                if (br.IsDynamicBlock)
                {
                    btr = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                else
                {
                    btr = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }

                symbol.Name = btr.Name.Substring(LastDoubleUnderscore(btr.Name));
                symbol.BlockName = btr.Name;
                symbol.Position = br.Position;
                symbol.Extents = br.GeometricExtents;

                symbol.BlockId = btr.Id;
                symbol.BlockReferenceId = br.Id;

   
                // True means the inner block is dynamic or no port was chosen; the read-only
                // transaction is then disposed without a commit and null is returned.
                var cancelOut = SelectPortIfRequired(trans, btr, br, allConnections, ref symbol);
                if(cancelOut)
                {
                    return null;
                }

            }

            return symbol;
        }
        /// <summary>
        /// Looks one level down. Among the block's entities, the last block reference found
        /// supplies the inner definition and its transform. Every MText in that definition that is
        /// written as &lt;NAME&gt; on layer VP becomes a port. A leading AUTO- is stripped and sets
        /// IsAutoPopulate, so &lt;auto-in1&gt; gives port IN1 with IsAutoPopulate true.
        /// </summary>
        private static List<Port> GetPortsForTable(Transaction trans, BlockTableRecord btr, BlockReference br, List<Curve> allConnections)
        {
            if (allConnections == null)
                allConnections = new List<Curve>();

            BlockTableRecord nestedBtr = null;
            BlockReference nestedBr = null;
            foreach (ObjectId oid in btr)
            {
                if (oid.ObjectClass.Name != "AcDbBlockReference")
                {
                    continue;
                }
                nestedBr = trans.GetObject(oid, OpenMode.ForRead) as BlockReference;
                if (nestedBr.IsDynamicBlock)
                {
                    return new List<Port>();  // no ports showing for the dynamic block because it is on multiple fronts.  We need to select from the dialog
                }
                nestedBtr = trans.GetObject(nestedBr.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }

            // No inner block reference means the symbol has no ports.
            if (nestedBtr == null)
                return new List<Port>();

            List<Port> ports = new List<Port>();
            foreach (ObjectId oid in nestedBtr)
            {
                if (oid.ObjectClass.Name != "AcDbMText")
                {
                    continue;
                }

                string text = "";
                Point3d pt = Point3d.Origin;
                var mtext = trans.GetObject(oid, OpenMode.ForRead) as MText;
                text = mtext.Contents;
                // Moves the text point from the inner definition into the outer block's
                // coordinates; the outer BlockTransform below then turns it into a drawing
                // position.
                pt = mtext.Location.TransformBy(nestedBr.BlockTransform);

                // The layer test ignores case, and the brackets themselves are unaffected by
                // ToUpper.
                if (text.ToUpper().StartsWith("<") && text.EndsWith(">") && mtext.Layer.ToUpper() == "VP")
                {
                    bool autoPopulate = false;
                    text = text.TrimStart('<').TrimEnd('>').ToUpper();
                    if (text.StartsWith("AUTO-"))
                    {
                        autoPopulate = true;
                        text = text.Substring("AUTO-".Length);
                    }

                    Port port = new Port()
                    {
                        Name = text,
                        Position = pt.TransformBy(br.BlockTransform),
                        ConnectedCurve = GetConnectedCurve(pt.TransformBy(br.BlockTransform), allConnections),
                        IsAutoPopulate = autoPopulate
                    };
                    // A port counts as connected when any curve in allConnections starts or ends
                    // within 0.01 of it.
                    port.HasConnection = (port.ConnectedCurve != null);

                    ports.Add(port);
                }
            }
            if (ports != null && ports.Count >= 1)
            {
                // Sorted by name so the listed ports appear in alphabetical order rather than
                // definition order.
                ports = ports.OrderBy(p => p.Name).ToList();
                return ports;
            }
            return new List<Port>();
        }
        /// <summary>
        /// Returns true to tell GetSymbol to drop the symbol. It finds the same inner block and
        /// port texts as GetPortsForTable but keeps only ports with no curve end nearby. When no
        /// free port exists, it returns false and leaves SelectedPort null and Position at the
        /// insertion point.
        /// </summary>
        private static bool SelectPortIfRequired(Transaction trans, BlockTableRecord btr, BlockReference br, List<Curve> allConnections, ref Symbol symbol)
        {
            if (allConnections == null)
                allConnections = new List<Curve>();

            BlockTableRecord nestedBtr = null;
            BlockReference nestedBr = null;
            foreach (ObjectId oid in btr)
            {
                if (oid.ObjectClass.Name != "AcDbBlockReference")
                {
                    continue;
                }
                nestedBr = trans.GetObject(oid, OpenMode.ForRead) as BlockReference;
                if (nestedBr.IsDynamicBlock)
                {
                    return true;  // no ports showing for the dynamic block because it is on multiple fronts.  We need to select from the dialog
                }
                nestedBtr = trans.GetObject(nestedBr.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }

            if (nestedBtr == null)
                return false;


            List<Port> ports = new List<Port>();
            foreach (ObjectId oid in nestedBtr)
            {
                if (oid.ObjectClass.Name != "AcDbMText")
                {
                    continue;
                }

                string text = "";
                Point3d pt = Point3d.Origin;
                var mtext = trans.GetObject(oid, OpenMode.ForRead) as MText;
                text = mtext.Contents;
                pt = mtext.Location.TransformBy(nestedBr.BlockTransform);

                if (text.ToUpper().StartsWith("<") && text.EndsWith(">") && mtext.Layer.ToUpper() == "VP")
                {
                    bool autoPopulate = false;
                    text = text.TrimStart('<').TrimEnd('>').ToUpper();
                    if (text.StartsWith("AUTO-"))
                    {
                        autoPopulate = true;
                        text = text.Substring("AUTO-".Length);
                    }
                    // Only free ports are offered, so a port already joined by a curve cannot be
                    // picked again.
                    if (GetConnectedCurve(pt.TransformBy(br.BlockTransform), allConnections) == null)
                    {
                        // Position is kept in the outer block's coordinates here and becomes a
                        // drawing point only after selection.
                        ports.Add(new Port()
                        {
                            Name = text,
                            Position = pt,
                            IsAutoPopulate = autoPopulate
                        });
                    }

                }
            }
            if (ports != null && ports.Count >= 1)
            {
                ports = ports.OrderBy(p => p.Name).ToList();
                var strings = ports.Select(item => item.Name).ToList();
                var answer = cForms.SelectItemFrom("Automation", "Select a port", strings);
                // An empty or null answer from the dialog is treated as a cancel.
                if (string.IsNullOrEmpty(answer))
                    return true;

                // Names are already uppercase, so this match effectively ignores the case of the
                // answer.
                var selectedPort = ports.Where(item => item.Name.ToUpper() == answer.ToUpper()).FirstOrDefault();
                if (selectedPort == null)
                    return true;

                // The selected port's point is transformed by the outer block's transform into
                // drawing coordinates.
                symbol.Position = selectedPort.Position.TransformBy(br.BlockTransform);
                symbol.SelectedPort = selectedPort;

            }
            return false;
        }
        /// <summary>
        /// Returns the first curve in list order whose start or end lies within 0.01 drawing units
        /// of the point; any later matches are ignored.
        /// </summary>
        private static Curve GetConnectedCurve(Point3d point, List<Curve> allConnections)
        {
            foreach (var connectedCurve in allConnections)
            {
                if (point.DistanceTo(connectedCurve.StartPoint) < .01 || point.DistanceTo(connectedCurve.EndPoint) < .01)
                    return connectedCurve;
            }
            return null;
        }
        /// <summary>
        /// Returns the index just after the last pair of underscores, for use with Substring. For
        /// ABC__DEF the pair at 3 sets lastIndex to 4 and 5 is returned, giving DEF. For A___B the
        /// overlapping pairs leave lastIndex at 3, giving B.
        /// </summary>
        private static int LastDoubleUnderscore(string text)
        {
            int lastIndex = 0;
            char[] charactersOfInput = text.ToCharArray();
            for (int i = 0; i < text.Length - 1; i++)
            {
                if (charactersOfInput[i] == '_' && charactersOfInput[i + 1] == '_')
                {
                    lastIndex = i + 1;
                }
            }
            // 0 means no pair was found; a pair at the very start still sets lastIndex to 1, so it
            // is not mistaken for this case.
            if (lastIndex == 0)
            {
                return 0;
            }
            else if (lastIndex + 1 < text.Length)
            {
                return lastIndex + 1;
            }
            else
            {
                // The pair ends the name, as in ABC__, so nothing follows it and 0 keeps the whole
                // name.
                return 0;
            }
        }
    }
}
