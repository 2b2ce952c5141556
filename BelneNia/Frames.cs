/*
 * Turns the frame of dynamic block references on or off by editing their "vRange" property, either
 * for a given selection or for every reference of every dynamic block in the active drawing. Both
 * entry points open each reference for read inside one transaction and pass it to frame, which
 * upgrades it only long enough to write the new value. AllFrames also records the on/off choice
 * through Nod in the same transaction, so the stored setting and the block changes commit
 * together.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace BelneNia
{
    class Frames
    {
        public static void SelectedFrames(SelectionSet ss, bool On)
        {
            ObjectId[] oids = ss.GetObjectIds();
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // Loop through the object IDs and check the object type
                foreach (ObjectId id in oids)
                {
                    // Only block references are passed on; any other selected objects are ignored.
                    if (id.ObjectClass.DxfName == "INSERT")
                    {
                        BlockReference bbref = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                        frame(bbref, On);
                    }
                }
                trans.Commit();
            }
        }
        public static void AllFrames(bool On)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                if(On) Nod.FrameOn(trans, db);
                else Nod.FrameOff(trans, db);
                foreach (ObjectId btrId in blockTable)
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                    // Non-dynamic definitions have no dynamic properties to change, so their
                    // references are skipped.
                    if (!btr.IsDynamicBlock) continue;
                    ObjectIdCollection dynBlockRefs = Wax.GetDynBlkRefIds(btr, trans);
                    // Access all the references to that particular dynamic block
                    // and change their visibility by changing the visibility parameter
                    foreach (ObjectId id in dynBlockRefs)
                    {
                        BlockReference br = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                        frame(br, On);
                    }
                }
                trans.Commit();
            }
        }

        public static void frame(BlockReference blkRef, bool On)
        {
            DynamicBlockReferencePropertyCollection pc = blkRef.DynamicBlockReferencePropertyCollection;
            foreach (DynamicBlockReferenceProperty prop in pc)
            {
                // The name match is case-sensitive, so references without a property spelled
                // exactly like this are left unchanged.
                if (prop.PropertyName == "vRange")
                {
                    string cvrange = (string)prop.Value;
                    // TrimEnd removes any trailing 'N' or 'w' characters, so toggling can be
                    // repeated without stacking suffixes: "A" turned off becomes "ANw", "ANw"
                    // turned off stays "ANw", and "ANw" turned on returns to "A".
                    if (On) cvrange = cvrange.TrimEnd("Nw".ToCharArray());
                    else cvrange = cvrange.TrimEnd("Nw".ToCharArray()) + "Nw";
                    // The reference was opened for read, so writing the property needs an upgrade;
                    // it is downgraded again before the next property is examined.
                    blkRef.UpgradeOpen();
                    prop.Value = cvrange;
                    blkRef.DowngradeOpen();
                }
            }
        }
    }
}
