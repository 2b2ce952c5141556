/*
 * Scales qualifying blocks in the working drawing up or down by a step of 1.2, or back to unscaled
 * size, and keeps the running scale in the drawing's Userr3 variable. ChangeScale picks two
 * reciprocal factors, then walks the block table in one transaction. For each non-layout
 * definition that QuavavanBlock accepts, ScaleRange applies one factor to the plain nested
 * references inside the definition, and ScaleReferences applies the other to every direct
 * reference of that definition. Because the factors cancel for nested references, those keep about
 * their drawn size while their placement follows the outer scale.
 */
using System;

using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace Scaling
{
    public class Scale
    {


        /// <summary>
        /// Direction of a ChangeScale call: Up and Down step the stored scale by 1.2 or its
        /// reciprocal, and Original returns it to 1.
        /// </summary>
        public enum ScaleType
        {
            Up,
            Down,
            Original
        }

   
        public static void ChangeScale(ScaleType scType)
        {
            Database db = HostApplicationServices.WorkingDatabase;
            // Userr3 holds the cumulative scale left by earlier calls, so each step multiplies
            // from where the last one stopped.
            double dimScale = db.Userr3;
            // Just in case it's not initialized
            if (dimScale == 0)
            {
                dimScale = 1;
            }
            double scFactor = 1;
            double scFactor2 = 1;
            if (scType == ScaleType.Up)
            {
                dimScale = dimScale * 1.2;
                scFactor2 = 1.2;
                scFactor = .83333333;
            }
            else if (scType == ScaleType.Original)
            {
                // Undoes the whole history in one step. With a stored 1.44 (two Up steps from 1),
                // references get 1/1.44 ≈ 0.694, nested contents get 1.44, and the stored scale
                // resets to 1.
                scFactor2 = 1 / dimScale;
                scFactor = dimScale / 1;
                dimScale = 1;
            }
            else if (scType == ScaleType.Down)
            {
                dimScale = dimScale * .83333333;
                scFactor2 = .83333333;
                scFactor = 1.2;
            }

            // Start a transaction   
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable BT = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                //Be sure to check if object is a block that we want to scale
                foreach (ObjectId id in BT)
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(id, OpenMode.ForRead);

                    // Model space and paper space records are skipped, so only block definitions
                    // are considered.
                    if (btr.IsLayout)
                    {
                        continue;
                     
                    }
                    if (!QuavavanBlock(trans, btr))
                    {
                        continue;
                    }

                    // Nested contents get scFactor and the definition's references get scFactor2.
                    // For Up, 0.8333 times 1.2 leaves nested references near their old size.
                    ScaleRange(trans, btr, db, scFactor, dimScale);
                    ScaleReferences(trans, btr, scFactor2);
               
                }
                // Save changes
                trans.Commit();
            }

            // Written after the commit, so the next call multiplies from this value and Original
            // can divide it out.
            db.Userr3 = dimScale;




        }
     
        /// <summary>
        /// Scales each nested block reference about its own insertion point. Dynamic references and
        /// those whose name starts with Symbol_ are left unchanged.
        /// </summary>
        public static void ScaleRange(Transaction trans, BlockTableRecord btr, Database db, double scaleFactor, double scale)
        {
            foreach (ObjectId id in btr)
            {
                if (id.ObjectClass.Name == "AcDbBlockReference")
                {

                    BlockReference blkRef = (BlockReference)trans.GetObject(id, OpenMode.ForRead);



                    // Skip any references that are dynamic blocks
                    if (blkRef.IsDynamicBlock)
                    {
                        continue;
                    }

                    // Skip any reference that begins with "Symbol_"
                    if (blkRef.Name.StartsWith("Symbol_"))
                    {
                        continue;
                    }


                    // Scale the blkRef uniformly in each direction
                    Matrix3d mat = Matrix3d.Scaling(scaleFactor, blkRef.Position);
                    // The reference was opened for read, so it is upgraded to write for the
                    // transform and downgraded afterwards.
                    blkRef.UpgradeOpen();
                    blkRef.TransformBy(mat);
                    blkRef.DowngradeOpen();



                }
            }

        }
        public static void ScaleReferences(Transaction trans,BlockTableRecord btr, double scaleFactor)
        {
            // Only direct references are returned. Each is scaled about its insertion point, so it
            // grows or shrinks in place.
            foreach (ObjectId id in btr.GetBlockReferenceIds(true,true))
            {
                BlockReference blkRef = (BlockReference)trans.GetObject(id, OpenMode.ForRead);

                Matrix3d mat = Matrix3d.Scaling(scaleFactor, blkRef.Position);
                blkRef.UpgradeOpen();
                blkRef.TransformBy(mat);
                blkRef.DowngradeOpen();
            }
        }

        static bool QuavavanBlock(Transaction trans, BlockTableRecord btr)
        {
           

            // Anonymous definitions, such as those behind dynamic block instances, have generated
            // names. The decision is therefore taken from their first reference, and a definition
            // with no references is rejected.
            if (btr.IsAnonymous)
            {
                ObjectIdCollection anonymousBlks = btr.GetBlockReferenceIds(true, true);

                if (anonymousBlks.Count < 1)
                    return false;


                BlockReference blkRefAnon = (BlockReference)trans.GetObject(anonymousBlks[0], OpenMode.ForRead);
                return QuavavanBlock(trans, blkRefAnon);
            }
            else
            {
                if(btr.Name.Contains("Quavavan__"))return true;

                return false;
            }
             
        }

        



        public static bool QuavavanBlock(Transaction trans, BlockReference br)
        {
            BlockTableRecord btr = null;
            // A dynamic reference's own record may be an anonymous copy, so the name is read from
            // the dynamic parent definition.
            if (br.IsDynamicBlock )
                btr = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
            else
                btr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);


            if (btr.Name.Contains("Quavavan__"))
                return true;

         
                return false;
        }


        /// <summary>
        /// Checks only the first nested block reference whose name does not start with Symbol_.
        /// Returns true when its X scale is not exactly 1, and false when no such reference exists.
        /// </summary>
        public static bool BtrHasBeenScaled(Transaction trans, BlockTableRecord btr)
        {
        
         
            foreach (ObjectId id in btr)
            {
                if (id.ObjectClass.Name != "AcDbBlockReference")
                {
                    continue;
                }

                BlockReference blkRef = (BlockReference)trans.GetObject(id, OpenMode.ForRead);

                if (blkRef.Name.StartsWith("Symbol_"))
                {
                    continue;
                }

                if (blkRef.ScaleFactors.X == 1)
                    return false;
                else
                    return true;



            }
           
          

            return false;
        }

    

    }




}
