/*
 * Builds an in-memory description of a block reference: its definition name, attribute values,
 * constant attribute values and position. For the NXSMARTPORT group it also reads port points from
 * text inside a nested block. The reading constructor must run inside an open Transaction, because
 * each helper opens objects through it; the results are strings and points that stay usable after
 * the transaction ends. The connection lists and the label start empty here.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SymbolMan
{
    public class Symbol
    {
        public string Name { get; set; }
        public Dictionary<string,string> Attributes { get; set; }
        /// <summary>
        /// Values of the constant attribute definitions in the block definition, upper-cased; the
        /// GROUP entry sets GroupName.
        /// </summary>
        public Dictionary<string, string> ConstAttributes { get; set; }
        public Point3d Location { get; set; }
        public List<Connection> Connections { get; set; }
        public List<Connection> ConnectionsIn { get; set; }
        public List<Connection> ConnectionsOut { get; set; }
        public List<Port> Ports { get; set; }

        public string GroupName { get; set; }

        public AreaLabel Label { get; set; }

        public bool HasOnelineBeenAdded { get; set; }

        public Symbol()
        {
            this.Name = "";
            this.Attributes = new Dictionary<string, string>();
            this.ConstAttributes = new Dictionary<string, string>();
            this.Ports = new List<Port>();
            this.Location = Point3d.Origin;
            this.Connections = new List<Connection>();
            this.ConnectionsIn = new List<Connection>();
            this.ConnectionsOut = new List<Connection>();

            this.GroupName = "";
            this.Label = new AreaLabel();
            this.HasOnelineBeenAdded = false;
        }


        /// <summary>
        /// Set basic properties from the block reference and its definition
        /// </summary>
        public Symbol(Transaction trans, BlockReference br, BlockTableRecord btr)
        {
            this.Name = btr.Name;
            this.Attributes = GetAttributes(trans, br);
            this.ConstAttributes = GetConstAttributes(trans, btr);
            this.Location = br.Position;
            this.Connections = new List<Connection>();
            this.ConnectionsIn = new List<Connection>();
            this.ConnectionsOut = new List<Connection>();
            // ConstAttributes must be read before this check, and GroupName set before GetPorts,
            // because ports are only looked for when GROUP is NXSMARTPORT; a missing GROUP gives
            // "Unknown" and so no ports.
            if (ConstAttributes.ContainsKey("GROUP"))
                this.GroupName = ConstAttributes["GROUP"];
            else
                this.GroupName = "Unknown";

            this.Ports = GetPorts(trans, btr, br, GroupName);

            this.Label = new AreaLabel();
            this.HasOnelineBeenAdded = false;
        }

        /// <summary>
        /// find and gather all ports from the symbol definition
        /// </summary>
        private static List<Port> GetPorts(Transaction trans, BlockTableRecord btr, BlockReference br, string groupName)
        {
            List<Port> ports = new List<Port>();

            // Any other group, including an empty one, yields an empty list before the definition
            // is scanned.
            if (string.IsNullOrEmpty(groupName) || groupName.ToUpper() != "NXSMARTPORT") return new List<Port>();

            BlockTableRecord blockdef = null;
            BlockReference newBr = null;
            // Looks for block references nested in the definition; if several exist, only the last
            // one's definition and transform are used below, and any dynamic one ends the search
            // with no ports.
            foreach (ObjectId id in btr)
            {
                if (id.ObjectClass.Name != "AcDbBlockReference") continue;

                newBr = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                if (newBr.IsDynamicBlock)
                {
                    return new List<Port>();
                }

                blockdef = (BlockTableRecord)trans.GetObject(newBr.BlockTableRecord, OpenMode.ForRead);
            }

            if (blockdef == null) return new List<Port>();

            foreach (ObjectId id in blockdef)
            {
                //iterate & find MTEXT
                if (id.ObjectClass.Name != "AcDbMText") continue;

                {
                    string text = "";
                    Point3d textPoint = Point3d.Origin;
                    MText mtext = (MText)trans.GetObject(id, OpenMode.ForRead);

                    text = mtext.Contents;
                    // Maps the text location from the nested definition into the outer definition
                    // through the nested reference's transform, then into drawing space through
                    // the outer reference's transform, so port points land where the text appears
                    // in the drawing.
                    textPoint = mtext.Location.TransformBy(newBr.BlockTransform).TransformBy(br.BlockTransform);

                    // Contents such as "<Port1A>" qualify (the prefix is checked ignoring case,
                    // the closing bracket exactly) and become the name "PORT1A"; Number is left at
                    // 0.
                    if (text.ToUpper().StartsWith("<PORT") && text.EndsWith(">"))
                    {
                        ports.Add(new Port()
                        {
                            Name = text.TrimStart(new char[] { '<' }).TrimEnd(new char[] { '>' }).ToUpper(),
                            Point = textPoint
                        });
                        continue;
                    }
                }
            }

            if(ports == null || ports.Count < 1)
            {
                return new List<Port>();
            }

            // Sorted by name as strings, not as numbers, so "PORT10A" comes before "PORT2A".
            ports = ports.OrderBy(p => p.Name).ToList();

            return ports;

        }

        /// <summary>
        /// from the manual, force attributes to be uppercase. add to dictionary
        /// </summary>
        private static Dictionary<string, string> GetAttributes(Transaction trans, BlockReference br)
        {
            Dictionary<string,string> attributes = new Dictionary<string, string>();

            // Attributes that fail to open or are not an AttributeReference are skipped; a
            // repeated tag keeps the last value read, because the indexer overwrites it.
            foreach (ObjectId attRefId in br.AttributeCollection)
            {
                AttributeReference attRef = null;
                try
                {
                    attRef = trans.GetObject(attRefId, OpenMode.ForRead) as AttributeReference;
                }
                catch(Exception e)
                { continue; }

                if (attRef == null) continue;

                // Multi-line attributes are read from their MText contents and others from their
                // single-line text; both are upper-cased.
                if (attRef.IsMTextAttribute)
                {
                    attributes[attRef.Tag] = attRef.MTextAttribute.Contents.ToUpper();
                }
                else
                {
                    attributes[attRef.Tag] = attRef.DBText.TextString.ToUpper();
                }
            }

            return attributes;
        }

        private static Dictionary<string, string> GetConstAttributes(Transaction trans, BlockTableRecord btr)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();

            // Only constant definitions are taken, because their values are held in the definition
            // rather than on each reference; Add throws if two constant definitions share a tag.
            if (btr.HasAttributeDefinitions)
            {
                foreach (ObjectId entId in btr)
                {
                    if (entId.ObjectClass.Name != "AcDbAttributeDefinition") continue;

                    AttributeDefinition attDef = trans.GetObject(entId, OpenMode.ForRead) as AttributeDefinition;
                    if (attDef == null) continue;

                    if (attDef.Constant)
                    {
                        if (attDef.IsMTextAttributeDefinition)
                        {
                            attributes.Add(attDef.Tag, attDef.MTextAttributeDefinition.Contents.ToUpper());
                        }
                        else
                        {
                            attributes.Add(attDef.Tag, attDef.DBText.TextString.ToUpper());
                        }
                    }
                }
            }

            return attributes;
        }


    }
}
