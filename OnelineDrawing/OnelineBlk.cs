/*
 * Inserts the block drawing named by a symbol into an AutoCAD database and describes the inserted
 * reference. AddToDwg reads the symbol's ONELINEBLOCK constant attribute, finds a matching .dwg
 * under OnelineBlockFolder with FindFileRecursive and inserts it through WriteToDwg.InsertDrawing.
 * It then fills an OnelineBlk from the new reference: its visibility states, its 2D extents and
 * the ports marked by tagged text in the block definition. SetVisibility later switches the state
 * of that reference through BrId. Each helper opens its own transaction on the database it is
 * given.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LantaTix;
using SymbolMan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OnelineDrawing
{
    public class OnelineBlk
    {
        /// <summary>
        /// Root folder that AddToDwg searches, subfolders included, for block drawings.
        /// </summary>
        internal static string OnelineBlockFolder = @"C:\Quavavan_Software\OnelinePalettes\Blocks\";
        public Symbol SymbolDevice { get; set; }
        public ObjectId BrId { get; set; }
        public Point3d Location { get; set; }
        public List<string> VisibilityStates { get; set; }
        public List<Port> Ports { get; set; }
        /// <summary>
        /// Holds only X and Y of the reference's geometric extents, as read after insertion.
        /// </summary>
        public Extents2d Extents { get; set; }

        public OnelineBlk()
        {
            VisibilityStates = new List<string>();
            Ports = new List<Port>();
            Extents = new Extents2d();
        }


        public void SetVisibility(Database side, string visibilityState)
        {
            using (Transaction tr = side.TransactionManager.StartTransaction())
            {
                using (var br = (BlockReference)tr.GetObject(BrId, OpenMode.ForWrite))
                {
                    // Returning here disposes the transaction without a commit, so nothing is
                    // written for a reference that is not dynamic.
                    if (br == null || !br.IsDynamicBlock || br.DynamicBlockReferencePropertyCollection.Count < 1) { return; }
                    foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection)
                    {
                        // Only properties with type code 5 are considered. Every such property
                        // whose allowed values contain the state is set, so several properties can
                        // change at once.
                        if (prop.PropertyTypeCode != 5) { continue; }
                        if (prop.GetAllowedValues().Contains(visibilityState))
                        { prop.Value = visibilityState; }
                    }
                }
                tr.Commit();
            }

        }


        public static OnelineBlk AddToDwg(Database side, Point3d insertPoint, Symbol symbol)
        {
            // Symbols without this constant attribute get no block and the method returns null.
            if (!symbol.ConstAttributes.ContainsKey("ONELINEBLOCK"))
            { return null; }
            string filename = symbol.ConstAttributes["ONELINEBLOCK"];
            // FindFileRecursive returns an empty string when nothing matches, and File.Exists then
            // fails, so a missing file ends in the warning.
            string path = FindFileRecursive(OnelineBlockFolder, filename);
            if (!File.Exists(path))
            {
                Base.ShowWarning("Could not find " + filename, "");
                return null;
            }
            FileInfo fi = new FileInfo(path);
            ObjectId objId = WriteToDwg.InsertDrawing(side, fi, insertPoint);
            if (objId.IsNull)
                return null;

            List<string> visibilityStates = GetVisibilityStates(side, objId);
            if (visibilityStates == null)
                return null;
            // Only the attribute whose tag is literally "*" is copied to the block, and only to
            // attributes with that same tag.
            if (symbol.Attributes.ContainsKey("*"))
            {
                var attvals = new Dictionary<string, string>();
                attvals.Add("*", symbol.Attributes["*"]);
                SetStartAttribute(side, objId, attvals);
            }
            OnelineBlk olb = new OnelineBlk()
            {
                BrId = objId,
                Location = insertPoint,
                SymbolDevice = symbol,
                VisibilityStates = visibilityStates,
                Ports = new List<Port>(),
                Extents = GetExtents(side, objId)
            };

            // If no ports are found, the empty list set in the initializer remains.
            List<Port> connectionPoints = GetConnectionPoints(side, objId);
            if (connectionPoints != null)
            {
                olb.Ports = connectionPoints;
            }
            // Marks the symbol as placed once the block and its data have been read.
            olb.SymbolDevice.HasOnelineBeenAdded = true;
            return olb;
        }



        private static void SetStartAttribute(Database db, ObjectId brId, Dictionary<string, string> values)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (var br = (BlockReference)tr.GetObject(brId, OpenMode.ForWrite))
                {
                    // Returns without committing when the block has no attributes. Otherwise,
                    // attributes whose tag is not a key in values keep their text.
                    if (br.AttributeCollection == null || br.AttributeCollection.Count < 1) { return; }
                    foreach (ObjectId objId in br.AttributeCollection)
                    {
                        using (var ar = (AttributeReference)tr.GetObject(objId, OpenMode.ForWrite))
                        {
                            if (values.ContainsKey(ar.Tag))
                            {
                                ar.TextString = values[ar.Tag];
                            }
                        }
                    }
                }
                tr.Commit();
            }
        }



        /// <summary>
        /// Reads the reference's world extents and drops Z. A null reference yields a default
        /// Extents2d.
        /// </summary>
        private static Extents2d GetExtents(Database db, ObjectId brId)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockReference br = (BlockReference)tr.GetObject(brId, OpenMode.ForRead);
                if (br == null) { return new Extents2d(); }
                return new Extents2d(
                new Point2d(br.GeometricExtents.MinPoint.X, br.GeometricExtents.MinPoint.Y),
                new Point2d(br.GeometricExtents.MaxPoint.X, br.GeometricExtents.MaxPoint.Y));
            }
        }

        /// <summary>
        /// Depth-first search: files in rootPath are checked before any subfolder, and the first
        /// match wins. A missing folder returns an empty string.
        /// </summary>
        internal static string FindFileRecursive(string rootPath, string filename)
        {
            DirectoryInfo di = new DirectoryInfo(rootPath);
            if (!di.Exists) { return ""; }
            FileInfo[] fis = di.GetFiles("*.dwg");
            foreach (FileInfo fi in fis)
            {
                if (fi.Extension.ToUpper() != ".DWG") { continue; }
                string fn = Path.GetFileNameWithoutExtension(fi.Name);
                // Names shorter than four characters are skipped, so they never match, even
                // exactly.
                if (fn.Length < 4) { continue; }
                char[] chars = fn.ToCharArray();
                // A name with two leading digits and an underscore is also compared without that
                // prefix. For example, "03_Breaker.dwg" matches the filename "breaker". Both
                // comparisons ignore case.
                if (char.IsNumber(chars[0]) && char.IsNumber(chars[1]) && chars[2] == '_')
                {
                    if (fn.Substring(3).ToUpper() == filename.ToUpper())
                    {
                        // The path is rebuilt with a lowercase ".dwg" extension, not taken from
                        // fi.FullName.
                        return Path.Combine(rootPath, fn + ".dwg");
                    }
                }
                if (fn.ToUpper() == filename.ToUpper())
                {
                    return Path.Combine(rootPath, fn + ".dwg");
                }
            }
            string[] fns = Directory.GetDirectories(rootPath);
            foreach (string fn in fns)
            {
                string result = FindFileRecursive(fn, filename);
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }
            return "";
        }

        /// <summary>
        /// Collects the allowed values of every property with type code 5 into one list. A
        /// reference that is not dynamic, or has no properties, gives an empty list.
        /// </summary>
        internal static List<string> GetVisibilityStates(Database side, ObjectId brId)
        {
            List<string> values = new List<string>();
            using (Transaction tr = side.TransactionManager.StartTransaction())
            {
                BlockReference br = (BlockReference)tr.GetObject(brId, OpenMode.ForRead);
                if (br == null || !br.IsDynamicBlock || br.DynamicBlockReferencePropertyCollection.Count < 1)
                { return new List<string>(); }
                foreach (DynamicBlockReferenceProperty prop in br.DynamicBlockReferencePropertyCollection)
                {
                    if (prop.PropertyTypeCode != 5) { continue; }
                    foreach (object obj in prop.GetAllowedValues())
                    {
                        values.Add(obj.ToString());
                    }
                }
            }
            return values;
        }





        /// <summary>
        /// Scans the block definition for DBText and MText entities whose text marks a port. For a
        /// dynamic block, the dynamic definition is read, not an anonymous copy. Marker positions
        /// are in block space and are moved into world space with the reference's BlockTransform.
        /// </summary>
        internal static List<Port> GetConnectionPoints(Database db, ObjectId brId)
        {
            List<Port> ports = new List<Port>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var br = (BlockReference)tr.GetObject(brId, OpenMode.ForRead);
                BlockTableRecord btr = null;
                if (br.IsDynamicBlock)
                {
                    btr = (BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                }
                else
                {
                    btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                }
                foreach (ObjectId objId in btr)
                {
                    if (objId.ObjectClass.Name != "AcDbText" && objId.ObjectClass.Name != "AcDbMText") { continue; }
                    string value = "";
                    Point3d location = Point3d.Origin;
                    if (objId.ObjectClass.Name == "AcDbText")
                    {
                        var text = (DBText)tr.GetObject(objId, OpenMode.ForRead);
                        value = text.TextString;
                        location = text.Position;
                    }
                    else
                    {
                        var mtext = (MText)tr.GetObject(objId, OpenMode.ForRead);
                        value = mtext.Contents;
                        location = mtext.Location;
                    }



                    if (value.ToUpper().StartsWith("<PORT") && value.EndsWith(">"))
                    {
                        // "<PORT2A>" becomes the name "PORT2A". The number comes from the
                        // second-to-last character, "2", and is parsed by ToInt. A port name
                        // already in the list, ignoring case, keeps its first position.
                        string nameStr = value.TrimStart('<').TrimEnd('>').ToUpper();
                        string numStr = nameStr.Substring(nameStr.Length - 2, 1);
                        int number = numStr.ToInt();
                        if (!ports.Any(p => p.Name.ToUpper() == nameStr.ToUpper()))
                            ports.Add(new Port(nameStr, number, location.TransformBy(br.BlockTransform)));
                    }
                    else if (value.ToUpper().StartsWith("<CON") && value.EndsWith(">"))
                    {
                        // A bare "<CON>" becomes port "0" with number 0, unless any port, PORT
                        // markers included, already has number 0.
                        if (value.Length == "<CON>".Length)
                        {
                            if (!ports.Any(p => p.Number == 0))
                                ports.Add(new Port("0", 0, location.TransformBy(br.BlockTransform)));
                        }
                        else
                        {
                            // "<CON3>" gives slot "3", which becomes port "3" with number 3. An
                            // index of 0 is skipped, and a name already present keeps its first
                            // position.
                            string slot = value.Substring("<CON".Length).TrimEnd('>');
                            int index = slot.ToInt();
                            if (index == 0) { continue; }
                            if (!ports.Any(p => p.Name == index.ToString()))
                                ports.Add(new Port(index.ToString(), index, location.TransformBy(br.BlockTransform)));
                        }
                    }
                }
            }
            return ports;
        }
    }
}
