using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;


namespace MelleLor
{
    public class torlelinSolbelorGrayout
    {

        /// <summary>
        /// The order matters. The layer is made first to get its id. Block definitions are then set
        /// to ByBlock so their contents follow each reference. Finally model space is set to
        /// ByLayer and moved onto the gray layer, so everything except symbol blocks takes the
        /// layer's gray.
        /// </summary>
        [CommandMethod("MelleLor")]
        public static void Quavavan_Grayout()
        {
            ObjectId layerId = CreateGrayLayer();
            BtrEntitiesToByBlock();
            MsEntitiesToByLayer();
            MsEntitiesToGrayLayer(layerId);
        }

        private static void BtrEntitiesToByBlock()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(id, OpenMode.ForRead);
                    if (btr.IsLayout)
                    {
                        continue; // We do not operate on the Model/Paper space in this function.
                    }

                    string blockName = btr.Name;
                    // An anonymous record is judged by the dynamic definition of its first
                    // reference. An anonymous record with no references is left unchanged.
                    if (btr.IsAnonymous)
                    {
                        // Look for anonymous block references
                        ObjectIdCollection blkRefIds = btr.GetBlockReferenceIds(true, true);
                        if (blkRefIds == null)
                        {
                            continue;
                        }
                        if (blkRefIds.Count == 0)
                        {
                            continue;
                        }

                        // Get the first anonymous block reference
                        BlockReference anonymousBtrRef = (BlockReference)trans.GetObject(blkRefIds[0], OpenMode.ForRead);
                        BlockTableRecord anonymousBtr = (BlockTableRecord)trans.GetObject(anonymousBtrRef.DynamicBlockTableRecord, OpenMode.ForRead);
                        blockName = anonymousBtr.Name;
                    }

                    if (isSymbolBlock(blockName))
                    {
                        continue;
                    }

                    btr.UpgradeOpen();
                    foreach (ObjectId entId in btr)
                    {
                        // The last argument also opens entities on locked layers.
                        Entity ent = (Entity)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                        if (entId.ObjectClass.Name == "AcDbBlockReference")
                        {
                            BlockReference bref = (BlockReference)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                            // A nested symbol reference skips both its attributes and its own
                            // colour change, so it keeps its colours.
                            if (isSymbolBlock(GetBlockName(trans, bref)))
                            {
                                continue;
                            }
                            foreach (ObjectId attribRefId in bref.AttributeCollection)
                            {
                                AttributeReference attribRef = (AttributeReference)trans.GetObject(attribRefId, OpenMode.ForWrite, false, true);
                                // Colour index 0 with ByBlock means the attribute takes the colour
                                // of the block reference.
                                attribRef.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); // Set entities to "ByBlock"
                                attribRef.LineWeight = LineWeight.ByLayer;
                            }
                        }
                        ent.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); // Set entities to "ByBlock"
                        ent.LineWeight = LineWeight.ByLayer;
                    }
                    btr.DowngradeOpen();
                }
                trans.Commit();
            }
        }

        public static void MsEntitiesToGrayLayer(ObjectId layerId)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                btr.UpgradeOpen();

                foreach (ObjectId entId in btr)
                {
                    // Symbol references stay on their own layer. Every other entity is moved.
                    if (entId.ObjectClass.Name == "AcDbBlockReference")
                    {
                        BlockReference bref = (BlockReference)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                        if (isSymbolBlock(GetBlockName(trans, bref)))
                        {
                            continue;
                        }
                    }

                    Entity ent = (Entity)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                    ent.LayerId = layerId;
                }
                btr.DowngradeOpen();
                trans.Commit();
            }
        }

        private static ObjectId CreateGrayLayer()
        {
            ObjectId retId = ObjectId.Null;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                using (var lt = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    lt.UpgradeOpen();
                    string grayLayerName = "HBAGrayout";
                    // An existing layer is returned with its settings as they are. Returning here
                    // ends the transaction without a commit, and nothing has been changed at that
                    // point.
                    if (lt.Has(grayLayerName))
                    {
                         return lt[grayLayerName];
                    }
                    else
                    {
                         
                        //Doesn't exist, create the gray layer.
                        LayerTableRecord ltr = new LayerTableRecord();
                        ltr.Name = grayLayerName;
                        ltr.IsFrozen = false;
                        ltr.IsLocked = false;
                        ltr.IsPlottable = true;
                        ltr.LineWeight = LineWeight.LineWeight005;
                        ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, 9); // Lightest gray
                        retId = lt.Add(ltr);
                        // The new record must be registered with the transaction after lt.Add, or
                        // the commit would not keep it.
                        trans.AddNewlyCreatedDBObject(ltr, true);
                    }

                }
                trans.Commit();
            }
            return retId;
        }

        private static void MsEntitiesToByLayer()
        {
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                btr.UpgradeOpen();

                foreach (ObjectId entId in btr)
                {
                    if (entId.ObjectClass.Name == "AcDbBlockReference")
                    {
                        BlockReference bref = (BlockReference)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                        if (isSymbolBlock(GetBlockName(trans, bref)))
                        {
                            continue;
                        }
                        foreach (ObjectId attribRefId in bref.AttributeCollection)
                        {
                            AttributeReference attribRef = (AttributeReference)trans.GetObject(attribRefId, OpenMode.ForWrite, false, true);
                            attribRef.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); // Set entities to "ByBlock"
                            attribRef.LineWeight = LineWeight.ByLayer;
                        }
                    }

                    Entity ent = (Entity)trans.GetObject(entId, OpenMode.ForWrite, false, true);
                    // Index 256 is the ByLayer colour, so these entities show the gray of the
                    // layer they are moved to next.
                    ent.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); // Set entities to "ByLayer"
                    ent.LineWeight = LineWeight.ByLayer; // Set entities to "ByLayer"
                }
                btr.DowngradeOpen();
                trans.Commit();
            }
        }

        private static string GetBlockName(Transaction trans, BlockReference br)
        {
            string blockName = br.Name;
            // A dynamic reference points at an anonymous record, so the dynamic definition's name
            // is used to recognise symbol blocks.
            if (br.IsDynamicBlock)
            {
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                blockName = btr.Name;
            }
            return blockName;
        }

        private static bool isSymbolBlock(string blockName)
        {
            // "Quavavan_" matches anywhere in the name; the other prefixes match only at the
            // start. All checks are case-sensitive.
            if (blockName.Contains("Quavavan_")) return true;
            if (blockName.StartsWith("Range_")) return true;
            if (blockName.StartsWith("IR_")) return true;
            if (blockName.StartsWith("Wipeout_")) return true;
            if (blockName.StartsWith("Symbol_")) return true;
            return false;
        }

    }
}
