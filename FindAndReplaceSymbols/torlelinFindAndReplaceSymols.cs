/*
 * Defines an AutoCAD command that replaces block references in the drawing with references to a
 * chosen source block, keeping where each old one stood. The user picks a source reference and a
 * destination reference. Then either every reference whose definition shares the destination's
 * base name is gathered, or the user picks them by hand. Each gathered reference is snapshotted
 * into a SelectedBlock and erased. A new reference to the source definition is then inserted with
 * the old position, rotation, matching attribute text and visibility, and scaled from the
 * drawing's USERR3 value, all inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace FindAndReplaceSymbols
{
    /// <summary>
    /// Holds the command entry point and the static helpers it calls in a fixed order: gather
    /// targets, snapshot and erase them, then rebuild them from the source definition.
    /// </summary>
    public class torlelinFindAndReplaceSymols
    {
        /// <summary>
        /// Runs the whole replacement; any return inside the transaction's using block ends without
        /// Commit, so nothing done in it is kept.
        /// </summary>
        [CommandMethod("Quavavan_FindReplaceSymbol")]
        public void Quavavan_FindReplaceSymbol()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // 2 Blocks should be selected,

            TypedValue[] typedValues = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            // Restricts both picks to block references (DXF entity type INSERT).
            SelectionFilter filter = new SelectionFilter(typedValues);

            PromptSelectionOptions selOptions = new PromptSelectionOptions();
            selOptions.MessageForAdding = $"\n Select source object: ";
            selOptions.SingleOnly = true;
            PromptSelectionResult per = doc.Editor.GetSelection(selOptions, filter);
            // A cancelled prompt or a count other than one stops the command before any
            // transaction is opened.
            if ((per.Status != PromptStatus.OK) || (per.Value.Count != 1)) return;

            ObjectId sourceBlkId = per.Value[0].ObjectId;

            selOptions.MessageForAdding = $"\n Select destination object(s): ";
            per = doc.Editor.GetSelection(selOptions, filter);
            if ((per.Status != PromptStatus.OK) || (per.Value.Count != 1)) return;

            // The destination pick serves only as a template for finding the targets; it is itself
            // erased later if it is among them.
            ObjectId destinationBlockId = per.Value[0].ObjectId;


            Database db = doc.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = trans.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                ms.UpgradeOpen();
                BlockReference sblk = trans.GetObject(sourceBlkId, OpenMode.ForRead) as BlockReference;
                BlockReference dblk = trans.GetObject(destinationBlockId, OpenMode.ForRead) as BlockReference;

                // Both snapshots are taken without collecting reference ids, since the targets are
                // gathered separately below.
                SelectedBlock sourceBlock = new SelectedBlock(trans, sblk, false);
                SelectedBlock destinationBlock = new SelectedBlock(trans, dblk, false);

                // Attribute text is later copied only by matching tag, so unequal counts mean some
                // values have no place in the new reference.
                if (sourceBlock.Attributes.Count != destinationBlock.Attributes.Count)
                {
                    if (!AskQuestion("Selected blocks do not have the same number of attributes. Some information maybe lost. \n\nDo you want to continue?"))
                    {
                        return;
                    }
                }

                string question = "Replace ALL the blocks in the drawing?\n\nNo will allow you to SELECT blocks to replace";
                DialogResult dialogResult = MessageBox.Show(question, "Automation", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dialogResult == DialogResult.Cancel) return;

                ObjectIdCollection destinationIds = new ObjectIdCollection();
                // Yes gathers references through the base-name lookup; No lets the user pick;
                // Cancel has already returned.
                if (dialogResult == DialogResult.Yes)
                {
                    destinationIds = GetAllBlocksWithTheSameBaseName(doc, trans, destinationBlock.BrId);
                }
                else if (dialogResult == DialogResult.No)
                {
                    destinationIds = SelectDestinationReferences(doc, trans, destinationBlock);
                }

                // Snapshots must be taken before erasing, because the new references are built
                // only from the saved position, rotation, owner and attribute values.
                List<SelectedBlock> destinationBlocks = DeleteDestinationReferences(trans, destinationIds);
                AddBlockReferences(trans, db, ms, sourceBlock, destinationBlocks);


                ms.DowngradeOpen();
                trans.Commit();
            }
            // Regenerates the display after commit so the inserted references and their changed
            // properties show.
            doc.Editor.Command("Regen");
        }
        /// <summary>
        /// Collects the ids of every reference, including those through anonymous dynamic-block
        /// definitions, to any definition whose base name matches the given reference's definition,
        /// compared without case.
        /// </summary>
        private ObjectIdCollection GetAllBlocksWithTheSameBaseName(Document doc, Transaction trans, ObjectId brId)
        {
            ObjectIdCollection idCollection = new ObjectIdCollection();
            BlockReference br = trans.GetObject(brId, OpenMode.ForRead) as BlockReference;
            if (br == null) return idCollection;

            // For a dynamic block the base definition is used, so its name is the user-facing one
            // and not an anonymous one.
            BlockTableRecord curBlk = null;
            //this gets the current block from which all the others will be compared
            if (br.IsDynamicBlock) curBlk = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            else curBlk = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            if (curBlk == null) return idCollection;

            string baseName = GetBaseName(curBlk.Name);
            // A definition without a base name is matched only by itself, not by name against the
            // whole block table.
            if (baseName == "") return GetReferencesOf(trans, curBlk);
            List<ObjectIdCollection> blockIdCollections = new List<ObjectIdCollection>();
            BlockTable blkTable = trans.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
            ///get all the blocks who have baseName
            foreach (ObjectId id in blkTable)
            {
                BlockTableRecord blk = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (GetBaseName(blk.Name).ToUpper() == baseName.ToUpper())
                {
                    blockIdCollections.Add(GetReferencesOf(trans, blk));
                }
            }
            foreach (ObjectIdCollection collect in blockIdCollections)
            {
                if (collect == null) continue;
                foreach (ObjectId id in collect)
                {
                    idCollection.Add(id);
                }
            }
            return idCollection;
        }
        /// <summary>
        /// Returns the text after the last "__", for example "Pump__Valve" gives "Valve". It
        /// returns an empty string when there is no "__" (index -1) or when it starts the name
        /// (index 0, as in "__Valve").
        /// </summary>
        private static string GetBaseName(string blockName)
        {
            int indexOfFirst = blockName.LastIndexOf("__");
            if (indexOfFirst < 1) return "";
            return blockName.Substring(indexOfFirst + 2);
        }

        /// <summary>
        /// Lets the user pick many references and keeps only those whose definition name equals the
        /// destination's, or whose non-empty base name equals it. It returns null on cancel or an
        /// empty pick, which DeleteDestinationReferences treats as nothing to replace.
        /// </summary>
        private static ObjectIdCollection SelectDestinationReferences(Document doc, Transaction trans, SelectedBlock sDestBlock)
        {
            TypedValue[] typedValues = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter filter = new SelectionFilter(typedValues);
            PromptSelectionOptions selOptions = new PromptSelectionOptions();
            selOptions.MessageForAdding = $"\n Select source object: ";
            selOptions.MessageForRemoval = $"\n Select source objec: ";
            selOptions.SingleOnly = false;
            PromptSelectionResult per = doc.Editor.GetSelection(selOptions, filter);
            if (per.Status != PromptStatus.OK || per.Value.Count < 1) return null;

            ObjectIdCollection idCollection = new ObjectIdCollection();

            foreach (SelectedObject sObj in per.Value)
            {
                BlockReference br = trans.GetObject(sObj.ObjectId, OpenMode.ForRead) as BlockReference;
                SelectedBlock sBlock = new SelectedBlock(trans, br, false);
                // This comparison is case-sensitive, unlike the block-table comparison in
                // GetAllBlocksWithTheSameBaseName.
                if (sDestBlock.Name == sBlock.Name)
                {
                    idCollection.Add(br.Id);
                }
                else if (GetBaseName(sDestBlock.Name) != "" && GetBaseName(sDestBlock.Name) == GetBaseName(sBlock.Name))
                {
                    idCollection.Add(br.Id);
                }
            }
            return idCollection;
        }
        /// <summary>
        /// Gathers references to a definition plus references to each of its anonymous copies,
        /// which AutoCAD creates when a dynamic block instance's properties differ from the
        /// definition.
        /// </summary>
        internal static ObjectIdCollection GetReferencesOf(Transaction trans, BlockTableRecord btr)
        {
            ObjectIdCollection refIds = btr.GetBlockReferenceIds(true, true);
            ObjectIdCollection anonIds = btr.GetAnonymousBlockIds();
            foreach (ObjectId id in anonIds)
            {
                BlockTableRecord blk = (BlockTableRecord)trans.GetObject(id, OpenMode.ForRead);
                ObjectIdCollection blkRefIds = blk.GetBlockReferenceIds(true, true);
                foreach (ObjectId objr in blkRefIds) refIds.Add(objr);
            }
            return refIds;
        }
        /// <summary>
        /// Snapshots and erases each target reference and returns the snapshots in id order. A null
        /// or empty collection yields an empty list, so the command then commits without changes.
        /// </summary>
        private static List<SelectedBlock> DeleteDestinationReferences(Transaction trans, ObjectIdCollection destinationIds)
        {
            List<SelectedBlock> deletedBlocks = new List<SelectedBlock>();
            if (destinationIds == null || destinationIds.Count < 1) return deletedBlocks;

            foreach (ObjectId objBr in destinationIds)
            {
                BlockReference br = trans.GetObject(objBr, OpenMode.ForRead) as BlockReference;
                deletedBlocks.Add(new SelectedBlock(trans, br, false));

                // Erase needs write access, so the read-opened reference is upgraded first.
                br.UpgradeOpen();
                br.Erase();
            }
            return deletedBlocks;
        }
        /// <summary>
        /// Builds one new reference to the source definition for each snapshot. Position and
        /// rotation come from the old reference; scale is not copied and is left to ScaleSymbol.
        /// </summary>
        private static void AddBlockReferences(Transaction trans, Database db, BlockTableRecord ms, SelectedBlock sourceBlock, List<SelectedBlock> destBlocks)
        {
            foreach (SelectedBlock destinationBlock in destBlocks)
            {
                BlockReference newBlkRef = new BlockReference(destinationBlock.Position, sourceBlock.BtrId);
                newBlkRef.Rotation = destinationBlock.Rotation;
                // The new reference goes into the old one's owner, so a target found in another
                // space or layout stays there and is not moved into the current space.
                BlockTableRecord owner = trans.GetObject(destinationBlock.OwnerId, OpenMode.ForWrite) as BlockTableRecord;
                owner.AppendEntity(newBlkRef);
                trans.AddNewlyCreatedDBObject(newBlkRef, true);

                //Get attributes from Source Block
                BlockTableRecord tmpBlk = trans.GetObject(sourceBlock.BtrId, OpenMode.ForRead) as BlockTableRecord;
                // Attribute references are created from the source definition's non-constant
                // attribute definitions, because a new BlockReference carries none of its own.
                foreach (ObjectId objId in tmpBlk)
                {
                    DBObject obj = objId.GetObject(OpenMode.ForRead);
                    AttributeDefinition attDef = obj as AttributeDefinition;
                    if (attDef != null && !attDef.Constant)
                    {
                        using (AttributeReference attRef = new AttributeReference())
                        {
                            attRef.SetAttributeFromBlock(attDef, newBlkRef.BlockTransform);
                            // Attributes take the source reference's layer, not the destination's.
                            attRef.LayerId = sourceBlock.LayerId;
                            // Tags are compared in upper case, matching how SelectedBlock stored
                            // them; an unmatched tag keeps the definition's default text.
                            if (destinationBlock.Attributes.ContainsKey(attRef.Tag.ToUpper()))
                            {
                                attRef.TextString = destinationBlock.Attributes[attRef.Tag.ToUpper()];
                            }
                            newBlkRef.AttributeCollection.AppendAttribute(attRef);
                            trans.AddNewlyCreatedDBObject(attRef, true);
                        }
                    }
                }
                //finalize destical block values
                SetVisibility(newBlkRef, sourceBlock.visibilityState);
                // Scaling runs after attributes are attached, so they are transformed along with
                // the reference.
                ScaleSymbol(trans, db, newBlkRef);
            }
        }
        /// <summary>
        /// Sets the "vRange" dynamic property to the source's saved state when that value is among
        /// the allowed values, and otherwise to "Symbol".
        /// </summary>
        private static void SetVisibility(BlockReference br, string value)
        {
            //no state has been selected. Leave destination as "Symbol"
            if (string.IsNullOrEmpty(value)) return;

            DynamicBlockReferencePropertyCollection dbrpc = br.DynamicBlockReferencePropertyCollection;
            if (dbrpc.Count < 1) return; //destination block doesn't have a dynamic layer, SKIP!

            foreach (DynamicBlockReferenceProperty property in dbrpc)
            {
                // Only a property named "vRange" is handled; any other dynamic property is left as
                // it is.
                if (property.PropertyName != "vRange") continue;

                object matchedValue = null;
                //A Switch is in the destination block
                for (int i = 0; i < property.GetAllowedValues().Count(); i++)
                {
                    if (property.GetAllowedValues()[i].ToString() == value)
                    {
                        matchedValue = property.GetAllowedValues()[i];
                        break;
                    }
                }
                string destinationVisibilityState = "Symbol";
                if (matchedValue != null)
                {
                    destinationVisibilityState = matchedValue.ToString();
                }
                br.DowngradeOpen();
                property.Value = destinationVisibilityState;
                br.UpgradeOpen();
            }
        }
        private static bool AskQuestion(string question)
        {
            DialogResult dialogResult = MessageBox.Show(question, "Automation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (dialogResult == DialogResult.Yes) return true;
            return false;

        }
        /// <summary>
        /// Reads the drawing's USERR3 value as a target scale. Zero is treated as 1, and 1 means no
        /// scaling is needed. For example, 4 gives doubleScale 4 and deScale 0.25.
        /// </summary>
        private static void ScaleSymbol(Transaction trans, Database db, BlockReference br)
        {

            double destinationScale = db.Userr3;
            if (destinationScale == 0) destinationScale = 1;
            if (destinationScale == 1) return;

            double doubleScale = destinationScale / 1;
            double deScale = 1 / destinationScale;

            // Later steps run only if this Scaling call reports success.
            bool success = Scaling.Scale.QuavavanBlock(trans, br);
            if (!success) return;

            BlockTableRecord btr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);

            bool hasBeenScaled = Scaling.Scale.BtrHasBeenScaled(trans, btr);
            if (hasBeenScaled)
            {
                // The scaling matrix is centred on the insertion point, so the reference grows or
                // shrinks in place without moving.
                Matrix3d tmpMatrix = Matrix3d.Scaling(doubleScale, br.Position);
                br.UpgradeOpen();
                br.TransformBy(tmpMatrix);
                br.DowngradeOpen();
            }
            else
            {
                //have not been scalled
                Scaling.Scale.ScaleRange(trans, btr, db, deScale, destinationScale);
                Scaling.Scale.ScaleReferences(trans, btr, doubleScale);
            }
        }
    }
    /// <summary>
    /// Snapshot of a block reference taken while it is still readable. It keeps its definition id
    /// and name, owner, placement, layer, attribute text by upper-case tag, and "vRange" state, so
    /// the reference can be erased and rebuilt later.
    /// </summary>
    class SelectedBlock
    {
        public string Name { get; set; }
        public ObjectId BtrId { get; set; }
        public ObjectId BrId { get; set; }
        public ObjectId OwnerId { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId LayerId { get; set; }
        public ObjectIdCollection RefBlockIds { get; set; }
        public string visibilityState { get; set; }

        /// <summary>
        /// getRefIds true also fills RefBlockIds with every reference to the same definition;
        /// otherwise RefBlockIds stays null.
        /// </summary>
        public SelectedBlock(Transaction trans, BlockReference br, bool getRefIds)
        {
            Attributes = new Dictionary<string, string>();
            BrId = br.Id;
            OwnerId = br.OwnerId;
            Position = br.Position;
            Rotation = br.Rotation;
            BlockTableRecord btr = null;
            if (br.IsDynamicBlock)
            {
                btr = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }
            else
            {
                btr = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            }


            if (getRefIds) RefBlockIds = torlelinFindAndReplaceSymols.GetReferencesOf(trans, btr);
            // For dynamic blocks, Name and BtrId refer to the base dynamic definition, so an
            // anonymous copy reports the same name as its original.
            Name = btr.Name;
            BtrId = btr.Id;

            foreach (ObjectId objId in br.AttributeCollection)
            {
                AttributeReference attRef = trans.GetObject(objId, OpenMode.ForRead) as AttributeReference;
                // Tags are upper-cased as keys; with duplicate tags the last one read wins.
                Attributes[attRef.Tag.ToUpper()] = attRef.TextString;
            }

            LayerId = br.LayerId;


            visibilityState = GetVisibility(br);

        }
        /// <summary>
        /// Returns the current "vRange" value. It returns "Symbol" when the reference has no
        /// dynamic properties, no "vRange" property, or fewer than two allowed values.
        /// </summary>
        private static string GetVisibility(BlockReference br)
        {
            DynamicBlockReferencePropertyCollection dbrpc = br.DynamicBlockReferencePropertyCollection;
            string visibilityState = "Symbol";
            if (dbrpc.Count < 1) return visibilityState;  // destination block doesn't have a dynamic layer, SKIP!

            foreach (DynamicBlockReferenceProperty property in dbrpc)
            {
                //A Switch is in the source block
                if (property.PropertyName != "vRange") continue;

                if (property.GetAllowedValues().Count() < 2) return visibilityState;

                // The value is cast directly to string, so this expects "vRange" to hold text
                // values.
                string value = (string)property.Value;
                visibilityState = value;
                break;
            }
            return visibilityState;
        }

    }
}
