/*
 * Switches the "vRange" visibility state of dynamic block references in the active drawing. Each
 * public entry point picks a set of references and a target state (All, Symbol, Ir or Range),
 * opens one transaction, and passes each reference to SetVisibility, which keeps a trailing "Nw"
 * variant of the current state. Toggle also flips the shared flag torlelinFensanorAutomation.IsIr,
 * so successive calls alternate between Ir and Range.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using AC = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelneNia
{
    class Wax
    {
        /// <summary>
        /// Sets every block reference in the drawing to All; a reference without vRange, or without
        /// a matching allowed value, is left as is.
        /// </summary>
        public static void OnAll()
        {
            var doc = AC.DocumentManager.MdiActiveDocument;
            PromptSelectionResult res = doc.Editor.SelectAll(GetSelectionFilter());

            // Returns without opening a transaction when the selection fails or finds nothing.
            if (res.Status != PromptStatus.OK || res.Value == null || res.Value.Count < 1) return;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject soRef in res.Value)
                {
                    BlockReference dBlockRef = (BlockReference)trans.GetObject(soRef.ObjectId, OpenMode.ForRead);
                    SetVisibility(dBlockRef, "All");
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// The state applied comes from the flag before it is flipped: when IsIr is true it writes
        /// Range and clears the flag, otherwise it writes Ir and sets the flag.
        /// </summary>
        public static void Toggle()
        {
            var doc = AC.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            string val = "";
            if (torlelinFensanorAutomation.IsIr)
            {
                val = "Range";
                torlelinFensanorAutomation.IsIr = false;
            }
            else
            {
                val = "Ir";
                torlelinFensanorAutomation.IsIr = true;
            }

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                    // Only dynamic block definitions are visited; their references, including
                    // those made through anonymous variants, are gathered by GetDynBlkRefIds.
                    if (!btr.IsDynamicBlock)
                    {
                        continue;
                    }
                    ObjectIdCollection dBlockRefIds = GetDynBlkRefIds(btr, trans);
                    if (dBlockRefIds == null || dBlockRefIds.Count < 1)
                    {
                        continue;
                    }
                    // Definitions that have an attribute definition tagged RADIO, in any letter
                    // case, are skipped entirely.
                    if (IsRadio(trans, btr))
                    {
                        continue;
                    }
                    foreach (ObjectId objId in dBlockRefIds)
                    {
                        BlockReference blkRef = (BlockReference)trans.GetObject(objId, OpenMode.ForRead);
                        // The first reference without attributes ends the loop for this
                        // definition, so later references of the same definition are not changed.
                        if (blkRef.AttributeCollection == null || blkRef.AttributeCollection.Count < 1)
                        {
                            break;
                        }
                        SetVisibility(blkRef, val);
                    }
                }
                trans.Commit();
            }

        }
        /// <summary>
        /// Scans the definition's entities by class name, so only attribute definitions are opened.
        /// </summary>
        private static bool IsRadio(Transaction trans, BlockTableRecord btr)
        {
            foreach (ObjectId objId in btr)
            {
                if (objId.ObjectClass.Name != "AcDbAttributeDefinition") continue;
                AttributeDefinition attDef = (AttributeDefinition)trans.GetObject(objId, OpenMode.ForRead);
                if (attDef.Tag.ToUpper() == "RADIO") return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the current vRange value, or "" when the reference has no such property.
        /// </summary>
        private static string CurrentVisibility(BlockReference blkRef)
        {
            DynamicBlockReferencePropertyCollection dbrProperties = blkRef.DynamicBlockReferencePropertyCollection;

            foreach (DynamicBlockReferenceProperty dbrProperty in dbrProperties)
            {
                if (dbrProperty.PropertyName != "vRange") continue;
                return (string)dbrProperty.Value;

            }
            return "";
        }
        /// <summary>
        /// Sets one given reference to Symbol in its own committed transaction.
        /// </summary>
        public static void OffGiven(ObjectId brId)
        {
            var doc = AC.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockReference dBlockRef = (BlockReference)trans.GetObject(brId, OpenMode.ForRead);
                SetVisibility(dBlockRef, "Symbol");
                trans.Commit();
            }
        }
        /// <summary>
        /// Lets the user pick objects and sets each picked block reference to All; a cancelled
        /// selection changes nothing.
        /// </summary>
        public static void OnSelect()
        {
            var ed = AC.DocumentManager.MdiActiveDocument.Editor;
            PromptSelectionOptions opts = new PromptSelectionOptions();
            opts.MessageForAdding = "\nSelect Symbols: ";
            PromptSelectionResult selRes = ed.GetSelection(opts);

            if (selRes.Status != PromptStatus.OK) return;

            ObjectId[] objIds = selRes.Value.GetObjectIds();
            var db = AC.DocumentManager.MdiActiveDocument.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId objId in objIds)
                {
                    // The prompt applies no filter, so objects that are not block references are
                    // skipped by checking for the DXF name INSERT before opening them.
                    if (objId.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference dBlockRef = (BlockReference)trans.GetObject(objId, OpenMode.ForRead);
                        SetVisibility(dBlockRef, "All");

                    }
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Works like OnAll but sets every block reference to Symbol.
        /// </summary>
        public static void Off()
        {
            var doc = AC.DocumentManager.MdiActiveDocument;
            PromptSelectionResult res = doc.Editor.SelectAll(GetSelectionFilter());

            if (res.Status != PromptStatus.OK || res.Value == null || res.Value.Count < 1) return;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject soRef in res.Value)
                {
                    BlockReference dBlockRef = (BlockReference)trans.GetObject(soRef.ObjectId, OpenMode.ForRead);
                    SetVisibility(dBlockRef, "Symbol");
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Collects direct references of the definition itself and of each anonymous definition
        /// made from it, because references whose dynamic properties differ from the defaults point
        /// at an anonymous copy of the definition.
        /// </summary>
        public static ObjectIdCollection GetDynBlkRefIds(BlockTableRecord btr, Transaction trans)
        {
            ObjectIdCollection brIds = btr.GetBlockReferenceIds(true, true);
            ObjectIdCollection annIds = btr.GetAnonymousBlockIds();
            foreach (ObjectId annId in annIds)
            {
                BlockTableRecord annBtr = (BlockTableRecord)trans.GetObject(annId, OpenMode.ForRead);
                ObjectIdCollection annBrIds = annBtr.GetBlockReferenceIds(true, true);
                foreach (ObjectId annBrId in annBrIds)
                    brIds.Add(annBrId);
            }
            return brIds;
        }
        /// <summary>
        /// Matches only block references, by entity type INSERT.
        /// </summary>
        private static SelectionFilter GetSelectionFilter()
        {
            TypedValue[] filterList = new TypedValue[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT")
            };

            SelectionFilter selectionFilter = new SelectionFilter(filterList);
            return selectionFilter;
        }

        /// <summary>
        /// An anonymous definition counts when the name of its first reference's dynamic or own
        /// definition contains "Quavavan__"; one with no references returns false. A named
        /// definition is checked by its own name.
        /// </summary>
        private static bool QuavavanBlock(Transaction trans, BlockTableRecord btr)
        {
            if (btr.IsAnonymous)
            {
                ObjectIdCollection blkRefIds = btr.GetBlockReferenceIds(true, true);
                if (blkRefIds.Count < 1) return false;
                BlockReference blkRef = (BlockReference)trans.GetObject(blkRefIds[0], OpenMode.ForRead);
                BlockTableRecord dBtr = null;
                if (blkRef.IsDynamicBlock) dBtr = (BlockTableRecord)trans.GetObject(blkRef.DynamicBlockTableRecord, OpenMode.ForRead);
                else dBtr = (BlockTableRecord)trans.GetObject(blkRef.BlockTableRecord, OpenMode.ForRead);

                if (!dBtr.Name.Contains("Quavavan__")) return false;
            }
            else
            {
                if (!btr.Name.Contains("Quavavan__")) return false;
            }
            return true;
        }
        /// <summary>
        /// For example, a current state of "RangeNw" with a value of "Ir" looks for "IrNw", while a
        /// current state without the suffix looks for plain "Ir".
        /// </summary>
        public static void SetVisibility(BlockReference blkRef, string value)
        {
            DynamicBlockReferencePropertyCollection dbrProperties = blkRef.DynamicBlockReferencePropertyCollection;
            if (dbrProperties == null || dbrProperties.Count < 1) return;
            foreach (DynamicBlockReferenceProperty dbrProperty in dbrProperties)
            {
                if (dbrProperty.PropertyName != "vRange") continue;
                string curRange = (string)dbrProperty.Value;
                string suffix = "";
                if (curRange.EndsWith("Nw")) suffix = "Nw";
                else suffix = "";
                object val = null;
                // When no value matches, val holds the last allowed value after the search, which
                // is why the match is tested again below.
                for (int i = 0; i < dbrProperty.GetAllowedValues().Count(); i++)
                {
                    val = dbrProperty.GetAllowedValues()[i];
                    if (val.ToString() == value + suffix)
                    {
                        break;
                    }
                }
                if (val != null && val.ToString() == value + suffix)
                {
                    // The reference is opened for write only to set the property and is then
                    // returned to read mode, so callers may pass references opened for read.
                    blkRef.UpgradeOpen();
                    dbrProperty.Value = val;
                    blkRef.DowngradeOpen();
                }

            }

        }

    }
}
