/*
 * Inserts a drawing file as a block named after the file and a scale multiplier, and scales the
 * first non-dynamic nested reference whose name starts with IR_. The multiplier comes from the
 * jacket's range rules applied to a length given in feet, so the same file used with different
 * lengths can produce several blocks.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using AC = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelneNia
{
    class Yellow
    {
        public static string CreateYellowJacket(Jacket jacket, string strDwgFile, string feet)
        {
            double scaleFactor = GetMultiplier(jacket, feet);


            // The name carries the multiplier, so "jacket.dwg" at 2 gives "jacket_m2", and an
            // existing block of that name is returned without reading the file again.
            string blockName = System.IO.Path.GetFileNameWithoutExtension(strDwgFile) + "_m" + scaleFactor.ToString();

            var doc = AC.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(blockName)) return blockName;

                ObjectId blkBtrYj = ObjectId.Null;
                using (Database db2 = new Database(true, false))
                {
                    db2.ReadDwgFile(strDwgFile,
                                    System.IO.FileShare.Read,
                                    true,
                                    "");
                    // Copies the file's model space into the current drawing as a new block
                    // definition.
                    blkBtrYj = db.Insert(blockName, db2, true);
                }

                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(blkBtrYj, OpenMode.ForRead))
                {
                    btr.UpgradeOpen();
                    foreach (ObjectId objId in btr)
                    {
                        if (objId.ObjectClass.Name != "AcDbBlockReference") continue;
                        using (BlockReference blkRef = (BlockReference)trans.GetObject(objId, OpenMode.ForRead))
                        {
                            if (blkRef.IsDynamicBlock)
                            {
                                continue;
                            }
                            if (blkRef.Name.ToUpper().StartsWith("IR_"))
                            {
                                blkRef.UpgradeOpen();
                                blkRef.ScaleFactors = new Scale3d(scaleFactor);
                                // Only the first matching reference is scaled.
                                break;
                            }
                        }
                    }
                }
                trans.Commit();

            }


            return blockName;
        }
        /// <summary>
        /// A non-numeric length returns DefaultRatio as the multiplier. Otherwise the first rule
        /// with Min ≤ feet &lt; Max supplies the ratio, and a ratio of 1 returns 1 directly. For
        /// example, feet 8 with ratio 0.5 gives a diameter of 0.5 × 8 × 12 × 2 = 96, which is then
        /// divided by BaseDiameter.
        /// </summary>
        private static double GetMultiplier(Jacket jacket, string strFeet)
        {
            double feet = 0;
            bool isFeet = double.TryParse(strFeet, out feet);
            if (!isFeet) return jacket.DefaultRatio;
            double ratio = jacket.DefaultRatio;
            foreach (JRule r in jacket.Rules)
            {
                if (feet >= r.Min && feet < r.Max)
                {
                    ratio = r.Ratio;
                    break;
                }
            }
            if (ratio == 1) return 1;
            
            double Diameter = ratio * feet * 12 * 2;

            double multiplier = Diameter / jacket.BaseDiameter;
            return multiplier;
        }
    }
}
