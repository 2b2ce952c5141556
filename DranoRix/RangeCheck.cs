/*
 * Provides two AutoCAD commands for radio blocks, which are dynamic blocks carrying a RADIO
 * attribute definition. The first command switches the "vRange" visibility of every such reference
 * between two states, using a static flag that persists between calls. The second command reads
 * inside and outside radii from each reference's RADIO attribute default text and marks every
 * reference whose circles overlap another's. It then replaces each reference with one whose block
 * name ends in "_Outside", "_Outside_Inside" or neither, copying and recolouring a definition the
 * first time a name is needed. After that transaction commits, the replaced references are passed
 * to the Scaling.Scale helpers when USERR3 is not 1.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Collections.Generic;

namespace DranoRix
{
    public class torlelinDranoRix
    {
        /// <summary>
        /// Records which state the last toggle applied. It starts false, so the first toggle
        /// applies "OutsideRadio". Being static, it is shared by every open document for the whole
        /// session.
        /// </summary>
        private static bool IsOutside = false;

        [CommandMethod("Quavavan_ToggleRadioInnerOuter")]
        public static void Quavavan_ToggleRadioInnerOuter()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // The flag flips before any block is touched, so the next call picks the other state
            // even if no reference was changed.
            string value = "";
            if (IsOutside)
            {
                value = "InsideRadio";
                IsOutside = false;
            }
            else
            {
                value = "OutsideRadio";
                IsOutside = true;
            }

            using (Transaction tran = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tran.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId oid in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)tran.GetObject(oid, OpenMode.ForRead);
                    // Only dynamic definitions can carry the "vRange" property that SetVisibility
                    // looks for.
                    if (!btr.IsDynamicBlock)
                    {
                        continue;
                    }
                    // The collection includes references to the anonymous copies of the
                    // definition, which is where a reference ends up once its dynamic properties
                    // have been edited.
                    ObjectIdCollection brIds = GetDynBlkRefIds(tran, btr);
                    if (brIds == null || brIds.Count < 1)
                    {
                        continue;
                    }
                    // IsRadio needs an exact RADIO tag, unlike GetRangeValues, which accepts any
                    // tag containing RADIO.
                    if (!IsRadio(tran, btr))
                    {
                        continue;
                    }
                    foreach (ObjectId brId in brIds)
                    {
                        BlockReference br = (BlockReference)tran.GetObject(brId, OpenMode.ForRead);
                        // References without attribute instances are left unchanged, even when
                        // their definition carries a RADIO definition.
                        if (br.AttributeCollection == null || br.AttributeCollection.Count < 1)
                        {
                            continue;
                        }
                        SetVisibility(br, value);
                    }
                }
                tran.Commit();
            }
        }

        [CommandMethod("Quavavan_CheckRadioConnection")]
        public static void Quavavan_CheckRadioConnection()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            ObjectIdCollection changedIds = new ObjectIdCollection();

            using (Transaction tran = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tran.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tran.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                List<RangeInfo> ranges = GetRadioDevices(tran, bt);
                if (ranges == null || ranges.Count < 1)
                {
                    ShowMessage("No radio ranges found.");
                    return;
                }
                // This must run before ChangeColors, because the in-range flags it sets choose
                // each reference's target block name.
                SetInRange(ref ranges);

                // Model space is held open for write only while references are being erased and
                // re-created.
                ms.UpgradeOpen();
                changedIds = ChangeColors(tran,db, bt, ms, ranges);
                ms.DowngradeOpen();
                tran.Commit();
            }
            // Scaling uses its own transaction after the commit, so it sees the new references as
            // stored in the database. The regen then redraws them.
            if (changedIds != null && changedIds.Count > 0)
            {
                ScaleRanges(doc, changedIds);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
            }
        }

        /// <summary>
        /// Returns true when any attribute definition's tag, upper-cased, equals exactly "RADIO". A
        /// tag such as "RADIO_RANGE" does not count here.
        /// </summary>
        private static bool IsRadio(Transaction trans, BlockTableRecord btr)
        {
            foreach (ObjectId oid in btr)
            {
                if (oid.ObjectClass.Name != "AcDbAttributeDefinition")
                {
                    continue;
                }
                AttributeDefinition ad = (AttributeDefinition)trans.GetObject(oid, OpenMode.ForRead);
                if (ad.Tag.ToUpper() == "RADIO")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a target name for each range and returns the ids of the references that were
        /// actually replaced. The inside flag wins over the outside flag, and a reference with
        /// neither flag reverts to the bare name. For example, "Dev" with only the outside flag
        /// becomes "Dev_Outside". "Dev_Outside" with neither flag becomes "Dev".
        /// </summary>
        private static ObjectIdCollection ChangeColors(Transaction trans,Database db, BlockTable bt, 
            BlockTableRecord ms, List<RangeInfo> ranges)
        {
            ObjectIdCollection newOids = new ObjectIdCollection();

            foreach (RangeInfo range in ranges)
            {
                // For a dynamic reference, the named dynamic definition is used rather than its
                // anonymous copy, so any new definition is copied from the named one.
                BlockReference br = (BlockReference)trans.GetObject(range.Oid, OpenMode.ForRead);
                BlockTableRecord btr = null; 
                if(br.IsDynamicBlock)
                    btr = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                else
                    btr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);

                ObjectId nbrId = ObjectId.Null;
                if (range.IsInsideInRange)
                {
                    nbrId = ChangeBlock(trans, db, bt, ms, btr, range.Oid, range.Name, range.NameInsideOn);
                }
                else if (range.IsOutsideInRange)
                {
                    nbrId = ChangeBlock(trans, db, bt, ms, btr, range.Oid, range.Name, range.NameOutsideOn);
                }
                else
                {
                    nbrId = ChangeBlock(trans, db, bt, ms, btr, range.Oid, range.Name, range.StrictName);
                }
                // ChangeBlock returns Null when the name is already correct, so unchanged
                // references are left out of the scaling step.
                if (nbrId != ObjectId.Null)
                    newOids.Add(nbrId);
            }
            return newOids;
        }

        /// <summary>
        /// Replaces one reference with a reference to newBlockName at the same position, rotation,
        /// layer and owner. Attribute text (matched by tag) and the vRange state are carried over,
        /// and the old reference is erased. Returns the new id, or Null when no change is needed.
        /// </summary>
        private static ObjectId ChangeBlock(Transaction trans, Database db, BlockTable bt, BlockTableRecord ms, 
            BlockTableRecord btr, ObjectId oldBrId, string blockName, string newBlockName)
        {
            ObjectId newbId = ObjectId.Null;
            if (blockName == newBlockName)
                return newbId;
            ObjectId btrId = ObjectId.Null;

            // An existing definition of that name is reused. Otherwise the source definition is
            // copied and recoloured under the new name.
            if (bt.Has(newBlockName))
            {
                btrId = bt[newBlockName];
            }
            else
            {
                btrId = MakeNewBlockTableRecord(trans, db, btr.Id, newBlockName);
            }
            Point3d location = Point3d.Origin;
            Dictionary<string, string> attValues = new Dictionary<string, string>();
            // Kept as "All" when the old reference has no vRange property.
            string vis = "All";
            ObjectId ownerId = ObjectId.Null;
            ObjectId layerId = ObjectId.Null;
            double rotation = 0.0;
            using (BlockReference br = (BlockReference)trans.GetObject(oldBrId, OpenMode.ForWrite))
            {
                ownerId = br.OwnerId;
                layerId = br.LayerId;
                rotation = br.Rotation;
                location = br.Position;
                // Attribute values and visibility are read before Erase, while the old reference
                // is still intact.
                attValues = GetAttributeValues(trans, br);
                vis = GetVisibilityState(br);
                br.Erase();
            }
            using (BlockReference newbr = new BlockReference(location, btrId))
            {
                newbr.LayerId = layerId;
                newbr.Rotation = rotation;
                // The new reference goes into the old reference's owner, which need not be model
                // space.
                newbId = ((BlockTableRecord)trans.GetObject(ownerId, OpenMode.ForWrite)).AppendEntity(newbr);
                // The reference is added to the database and transaction before its attributes are
                // built, and values and visibility are applied only once those attributes exist.
                trans.AddNewlyCreatedDBObject(newbr, true);
                AddAttributeReferences(trans, btrId, newbr);
                SetAttributeValues(trans, newbr, attValues);
                SetVisibility(newbr, vis);
            }
            return newbId;
        }

        /// <summary>
        /// Overwrites each attribute whose tag appears in the dictionary. Tags that are not found
        /// keep the default text copied from the definition.
        /// </summary>
        private static void SetAttributeValues(Transaction trans, BlockReference br, Dictionary<string, string> values)
        {
            if (br.AttributeCollection == null || br.AttributeCollection.Count < 1)
                return;

            foreach (ObjectId oid in br.AttributeCollection)
            {
                using (AttributeReference ar = (AttributeReference)trans.GetObject(oid, OpenMode.ForWrite))
                {
                    if(values.ContainsKey(ar.Tag))
                        ar.TextString = values[ar.Tag];
                }
            }
        }

        /// <summary>
        /// Returns the current value of the "vRange" property, or "All" when the reference has no
        /// dynamic properties or no such property.
        /// </summary>
        private static string GetVisibilityState(BlockReference br)
        {
            string vis = "All";
            DynamicBlockReferencePropertyCollection dbrpc = br.DynamicBlockReferencePropertyCollection;
            if (dbrpc == null || dbrpc.Count < 1)
                return vis;
            foreach (DynamicBlockReferenceProperty prop in dbrpc)
            {
                if (prop.PropertyName != "vRange")
                {
                    continue;
                }
                vis = (string)prop.Value;
                break;
            }

            return vis;
        }

        /// <summary>
        /// Sets "vRange" only to an allowed value whose text equals the given value. For example,
        /// with allowed values {InsideRadio, OutsideRadio} and the value "OutsideRadio", the loop
        /// stops at index 1. With no match, nothing changes.
        /// </summary>
        public static void SetVisibility(BlockReference blkRef, string value)
        {
            DynamicBlockReferencePropertyCollection dbrpc = blkRef.DynamicBlockReferencePropertyCollection;
            if (dbrpc == null || dbrpc.Count < 1)
                return;

            foreach (DynamicBlockReferenceProperty prop in dbrpc)
            {
                if (prop.PropertyName != "vRange")
                {
                    continue;
                }

                object data = null;

                for (int i = 0; i < prop.GetAllowedValues().Count(); i++)
                {
                    data = prop.GetAllowedValues()[i];
                    if (data.ToString() == value)
                    {
                        break;
                    }
                }

                // If no value matches, the loop leaves data at the last allowed value, so the
                // match is tested again here before assigning.
                if (data != null && data.ToString() == value)
                {
                    blkRef.UpgradeOpen();
                    prop.Value = data;
                    blkRef.DowngradeOpen();
                }
            }
        }

        /// <summary>
        /// Maps each attribute tag to its text. Two attributes sharing a tag make Dictionary.Add
        /// throw, which stops the whole command.
        /// </summary>
        private static Dictionary<string, string> GetAttributeValues(Transaction trans, BlockReference br)
        {
            Dictionary<string, string> attValues = new Dictionary<string, string>();
            if (br.AttributeCollection == null || br.AttributeCollection.Count < 1)
                return attValues;

            foreach (ObjectId oid in br.AttributeCollection)
            {
                AttributeReference ar = (AttributeReference)trans.GetObject(oid, OpenMode.ForRead);
                attValues.Add(ar.Tag, ar.TextString);

            }
            return attValues;
        }

        /// <summary>
        /// Writes the old definition out to a temporary database with Wblock and inserts it under
        /// the new name, then recolours its nested blocks. For example, "Dev_Outside_Inside" sets
        /// both flags, "Dev_Outside" sets only the outer flag, and "Dev" sets neither, which turns
        /// both rings red.
        /// </summary>
        private static ObjectId MakeNewBlockTableRecord(Transaction trans, Database db, ObjectId oldBtrId, string newBlockName)
        {
            bool isOutsideGreen = (newBlockName.EndsWith("_Outside")||newBlockName.EndsWith("_Inside"));
            bool isInsideGreen = (newBlockName.EndsWith("_Inside"));

            ObjectId btrId = ObjectId.Null;
            using (Database source = db.Wblock(oldBtrId))
            {
                btrId = db.Insert(newBlockName, source, true);
            }
            ChangeColor(trans, btrId, isOutsideGreen, isInsideGreen);
            return btrId;
        }

        /// <summary>
        /// Creates one attribute reference for each non-constant definition in the block. Each is
        /// transformed by the reference's block transform and starts with the definition's default
        /// text.
        /// </summary>
        private static void AddAttributeReferences(Transaction trans, ObjectId btrId, BlockReference br)
        {
            BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
            foreach (ObjectId oid in btr)
            {
                DBObject obj = trans.GetObject(oid, OpenMode.ForRead);
                if (obj is AttributeDefinition)
                {
                    AttributeDefinition ad = obj as AttributeDefinition;
                    if (ad.Constant)
                    {
                        continue;
                    }
                    AttributeReference ar = new AttributeReference();
                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                    ar.Position = ad.Position.TransformBy(br.BlockTransform);
                    ar.TextString = ad.TextString;
                    br.AttributeCollection.AppendAttribute(ar);
                    trans.AddNewlyCreatedDBObject(ar, true);
                }
            }
        }

        /// <summary>
        /// Inside the copied definition, colours nested non-dynamic references whose name contains
        /// OUTRADIO or INRADIO. ACI 3 (green) is used when the matching flag is set and ACI 1 (red)
        /// otherwise. "OUTRADIO" does not contain "INRADIO", so the two tests never hit the same
        /// block.
        /// </summary>
        private static void ChangeColor(Transaction trans, ObjectId btrId, bool isOutsideGreen, bool isInsideGreen)
        {
            using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForWrite))
            {
                foreach (ObjectId oid in btr)
                {
                    if (oid.ObjectClass.Name != "AcDbBlockReference")
                    {
                        continue;
                    }
                    BlockReference br = (BlockReference)trans.GetObject(oid, OpenMode.ForRead);
                    if (br.IsDynamicBlock)
                    {
                        continue;
                    }

                    // The reference is opened for read first and upgraded only after the
                    // dynamic-block filter has passed.
                    br.UpgradeOpen();

                    if (br.Name.ToUpper().Contains("OUTRADIO"))
                    {
                        if(isOutsideGreen)
                            br.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
                        else
                            br.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);

                    }
                    if (br.Name.ToUpper().Contains("INRADIO"))
                    {
                        if (isInsideGreen)
                            br.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
                        else
                            br.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                    }
                    br.DowngradeOpen();
                }
            }
        }

        /// <summary>
        /// Compares every pair of ranges. Two ranges are in range when the distance between their
        /// centres is less than the sum of their radii. Both radii 10/30 and centres 45 apart give
        /// 45 &lt; 60, so the outside flag is set, but 45 &lt; 20 is false, so the inside flag is
        /// not.
        /// </summary>
        private static void SetInRange(ref List<RangeInfo> ranges)
        {
            foreach (RangeInfo ri1 in ranges)
            {
                foreach (RangeInfo ri2 in ranges)
                {
                    double dist = ri1.CenterPoint.DistanceTo(ri2.CenterPoint);
                    // Skips the comparison of a range with itself, and also any two references
                    // whose centres are closer than 0.125.
                    if (dist < 0.125) continue;
                    double dist1 = ri1.OutsideRadius + ri2.OutsideRadius;
                    double dist2 = ri1.InsideRadius + ri2.InsideRadius;
                    // Only ri1 is flagged here, but distance and radius sums are symmetric, so ri2
                    // gets the same flag when the loop reaches it. Flags are only ever set to
                    // true.
                    if (dist < dist1)
                        ri1.IsOutsideInRange = true;
                    if (dist < dist2)
                        ri1.IsInsideInRange = true;
                }
            }
        }

        /// <summary>
        /// Builds one RangeInfo for each reference of each dynamic definition with readable radius
        /// values. Each RangeInfo takes the named definition's name, even when the reference points
        /// to an anonymous copy.
        /// </summary>
        private static List<RangeInfo> GetRadioDevices(Transaction trans, BlockTable bt)
        {
            List<RangeInfo> ranges = new List<RangeInfo>();
            foreach (ObjectId oid in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(oid, OpenMode.ForRead);
                if (!btr.IsDynamicBlock)
                {
                    continue;
                }
                List<double> values = GetRangeValues(trans, btr);
                if (values == null || values.Count < 1)
                {
                    continue;
                }

                ObjectIdCollection brIds = GetDynBlkRefIds(trans, btr);
                if (brIds == null || brIds.Count < 1)
                {
                    continue;
                }

                foreach (ObjectId brid in brIds)
                {
                    BlockReference br = (BlockReference)trans.GetObject(brid, OpenMode.ForRead);
                    // The first value is the inside radius and the second is the outside radius.
                    // When there is only one value, the outside radius is 0.
                    RangeInfo range = new RangeInfo(btr.Name)
                    {
                        InsideRadius = values[0],
                        OutsideRadius = values.Count > 1 ? values[1] : 0.0,
                        CenterPoint = br.Position,
                        Oid = brid
                    };
                    ranges.Add(range);
                }
            }
            return ranges;
        }

        /// <summary>
        /// Splits the default text of each attribute definition whose tag contains RADIO on ';'.
        /// "10;30" gives [10, 30], ";30" gives [0, 30], and "x;30" gives null, which makes the
        /// caller skip the whole block. Conversion uses the current culture. More matching
        /// definitions append further values, but callers read only the first two.
        /// </summary>
        private static List<double> GetRangeValues(Transaction trans, BlockTableRecord btr)
        {
            List<double> values = new List<double>();
            foreach (ObjectId oid in btr)
            {
                if (oid.ObjectClass.Name != "AcDbAttributeDefinition")
                {
                    continue;
                }
                AttributeDefinition ad = (AttributeDefinition)trans.GetObject(oid, OpenMode.ForRead);
                if (ad.Tag.ToUpper().Contains("RADIO"))
                {
                    string[] v = ad.TextString.Split(';');
                    if (v.Count() < 1) return null;

                    if (!string.IsNullOrEmpty(v[0]))
                    {
                        try
                        {
                            values.Add(Convert.ToDouble(v[0]));
                        }
                        catch
                        {
                            return null;
                        }
                    }
                    else
                    {
                        values.Add(0.0);
                    }
                    if (v.Count() > 1)
                    {
                        if (!string.IsNullOrEmpty(v[1]))
                        {
                            try
                            {
                                values.Add(Convert.ToDouble(v[1]));
                            }
                            catch
                            {
                                return null;
                            }
                        }
                        else
                        {
                            values.Add(0.0);
                        }
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Collects references to the named dynamic definition plus references to every anonymous
        /// definition created from it.
        /// </summary>
        public static ObjectIdCollection GetDynBlkRefIds(Transaction trans, BlockTableRecord btr)
        {
            // Get the references to this dynamic block:
            ObjectIdCollection ids = btr.GetBlockReferenceIds(true, true);

            // Get the ID of any anonymous block
            // associated with this dynamic block
            ObjectIdCollection anonBlocks = btr.GetAnonymousBlockIds();

            // Loop through this collection
            foreach (ObjectId blkId in anonBlocks)
            {
                // Open the anonymous block
                BlockTableRecord anonBlk = (BlockTableRecord)trans.GetObject(blkId, OpenMode.ForRead);

                // Get the references to this block
                ObjectIdCollection anonBrefIds = anonBlk.GetBlockReferenceIds(true, true);

                // Loop through and add to the collection
                // to be returned 
                foreach (ObjectId id in anonBrefIds)
                    ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Uses USERR3 as a scale factor, with 0 treated as 1. A factor of 1 needs no work. For
        /// example, USERR3 = 2 gives a ratio of 2 and an inverse of 0.5.
        /// </summary>
        private static void ScaleRanges(Document doc, ObjectIdCollection oids)
        {
            double scaleUserr3 = doc.Database.Userr3;
            if (scaleUserr3 == 0.0) scaleUserr3 = 1.0;
            if (scaleUserr3 == 1.0) return;

            double ratio = scaleUserr3 / 1.0;
            double inverseuserr3 = 1.0 / scaleUserr3;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId boid in oids)
                {
                    using (BlockReference br = (BlockReference)trans.GetObject(boid, OpenMode.ForWrite))
                    {
                        // Returning here skips Commit, so disposing the transaction discards the
                        // scaling already applied to earlier references in this loop.
                        if (!Scaling.Scale.QuavavanBlock(trans, br))
                            return;
                        BlockTableRecord btr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        if (Scaling.Scale.BtrHasBeenScaled(trans, btr))
                        {
                            // When the definition is already scaled, only this reference is
                            // scaled, about its insertion point.
                            Matrix3d mat1 = Matrix3d.Scaling(ratio, br.Position);
                            br.UpgradeOpen();
                            br.TransformBy(mat1);
                            br.DowngradeOpen();
                            continue;
                        }
                        Scaling.Scale.ScaleRange(trans, btr,doc.Database, inverseuserr3,scaleUserr3);
                        Scaling.Scale.ScaleReferences(trans, btr, ratio);
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Shows a modal OK box with the title "Automation".
        /// </summary>
        internal static void ShowMessage(string msg)
        {
            System.Windows.Forms.MessageBox.Show(
                msg, "Automation",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Asterisk);
        }

    }

    /// <summary>
    /// Holds one radio reference's radii, centre, id and overlap flags, together with the three
    /// block names it can switch between.
    /// </summary>
    class RangeInfo
    {
        public double InsideRadius { get; set; }
        public double OutsideRadius { get; set; }
        public Point3d CenterPoint { get; set; }
        public ObjectId Oid { get; set; }
        public bool IsInsideInRange { get; set; }
        public bool IsOutsideInRange { get; set; }
        public string Name { get; set; }
        public string StrictName { get; set; }
        public string NameOutsideOn { get; set; }
        public string NameInsideOn { get; set; }
        public RangeInfo(string name)
        {
            Name = name;
            StrictName = Name;
            // The longer suffix is removed first, so "Dev_Outside_Inside" becomes "Dev" instead of
            // "Dev_Outside". Either way, NameOutsideOn is "Dev_Outside" and NameInsideOn is
            // "Dev_Outside_Inside".
            if (StrictName.EndsWith("_Outside_Inside"))
            {
                StrictName = StrictName.Substring(0, StrictName.Length - "_Outside_Inside".Length);
            }
            if (StrictName.EndsWith("_Outside"))
            {
                StrictName = StrictName.Substring(0, StrictName.Length - "_Outside".Length);
            }
            NameOutsideOn = StrictName + "_Outside";
            NameInsideOn = NameOutsideOn + "_Inside";
            Oid = ObjectId.Null; CenterPoint = Point3d.Origin;
            InsideRadius = 0.0; OutsideRadius = 0.0;
            IsInsideInRange = false; IsOutsideInRange = false;
        }
    }
}
