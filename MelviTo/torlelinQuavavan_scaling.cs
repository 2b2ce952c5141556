/*
 * AutoCAD commands that step a scale up, down or back to its original value through
 * Scale.ChangeScale, then regenerate the drawing. A LISP function rescales the most recently
 * created entity when it is a block reference accepted by Scale.QuavavanBlock. The factor comes
 * from the database's Userr3 value. If the block definition has already been scaled, only that
 * reference is scaled. Otherwise the Scale helpers handle both the definition and its references.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Scaling;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MelviTo
{
    public class torlelinMelviTo
    {
        [CommandMethod("Quavavan_Increase")]
        public static void Quavavan_Increase()
        {
            Scale.ChangeScale(Scale.ScaleType.Up);
            Application.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
        }

        [CommandMethod("Quavavan_Decrease")]
        public static void Quavavan_Decrease()
        {
            Scale.ChangeScale(Scale.ScaleType.Down);
            Application.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
        }
        [CommandMethod("Quavavan_Original")]
        public static void Quavavan_Original()
        {
            Scale.ChangeScale(Scale.ScaleType.Original);
            Application.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
        }

        [LispFunction("Quavavan_ScaleLast")]
        public static void Solbelor_ScaleLast(ResultBuffer args)
        {
            // Get the current document
            Document acDoc = Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;

            // Userr3 holds the scale factor. An unset value of zero is treated as 1, and a factor
            // of 1 means there is nothing to scale.
            double factor = acCurDb.Userr3;
            if (factor == 0)
                factor = 1;

            if (factor == 1)
                return;

            PromptSelectionResult LastEntity = acDoc.Editor.SelectLast();
            if (LastEntity.Status != PromptStatus.OK || LastEntity.Value == null || LastEntity.Value.Count == 0)
                return;

            // Any other kind of last entity is ignored.
            if (LastEntity.Value[0].ObjectId.ObjectClass.Name != "AcDbBlockReference")
                return;

            // For example, a factor of 2 gives Increase 2 and Decrease 0.5.
            double Increase = factor / 1;
            double Decrease = 1 / factor;

            using (Transaction acTrans = acCurDb.TransactionManager.StartTransaction())
            {
                BlockReference block = (BlockReference)acTrans.GetObject(LastEntity.Value[0].ObjectId, OpenMode.ForRead);

                // Returning here disposes the transaction without committing it, so nothing is
                // changed.
                if (!Scale.QuavavanBlock(acTrans, block))
                    return;

                BlockTableRecord bt_record = (BlockTableRecord)acTrans.GetObject(block.BlockTableRecord, OpenMode.ForRead);

                // For an already-scaled definition, the reference is scaled about its insertion
                // point. The read-only open is upgraded just for the transform.
                if (Scale.BtrHasBeenScaled(acTrans, bt_record))
                {
                    Autodesk.AutoCAD.Geometry.Matrix3d matrix = Autodesk.AutoCAD.Geometry.Matrix3d.Scaling(Increase, block.Position);

                    block.UpgradeOpen();
                    block.TransformBy(matrix);
                    block.DowngradeOpen();
                }
                else
                {
                    // ScaleRange receives the inverse factor together with the raw factor, and
                    // ScaleReferences then receives the forward factor.
                    Scale.ScaleRange(acTrans, bt_record, acCurDb, Decrease, factor);
                    Scale.ScaleReferences(acTrans, bt_record, Increase);
                }
                acTrans.Commit();
            }
            // The Regen runs only on the path that committed.
            Application.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
        }
    }
}
