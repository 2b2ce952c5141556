/*
 * Builds bitmap previews of drawing files. For each subfolder of a block folder it creates or
 * empties an Images subfolder, opens each drawing there in a side database without a document, and
 * takes the model space thumbnail. It then writes that thumbnail as a .bmp named after the
 * drawing. BuildImages drives the walk, MakeImageFile reads each drawing, and ExtractImage with
 * ImageSourceToGDI turns the WPF thumbnail into a saved GDI+ image.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows.Data;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;

namespace FenlaNix
{
    public class BlockImage
    {
        public static void ExtractImage(FileInfo imageFile, BlockTableRecord btr)
        {
            // Nothing is written when the target folder is missing or the image already exists, so
            // an existing file is never overwritten.
            if (!imageFile.Directory.Exists) return;
            if (imageFile.Exists) return;
            System.Windows.Media.ImageSource ims = CMLContentSearchPreviews.GetBlockTRThumbnail(btr);
            BitmapSource bs = (ims as BitmapSource);
            using (Image resImage = ImageSourceToGDI(bs))
            {
                // Save with only a path keeps the image's own format, here the BMP it was decoded
                // from, so the contents match the .bmp name.
                resImage.Save(imageFile.FullName);
            }
        }

        private static System.Drawing.Image ImageSourceToGDI(BitmapSource src)
        {
            // The stream is left open because an Image made by FromStream reads from it for as
            // long as the image lives.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            BmpBitmapEncoder enc = new BmpBitmapEncoder();

            enc.Frames.Add(BitmapFrame.Create(src));
            enc.Save(ms);
            ms.Flush();

            return System.Drawing.Image.FromStream(ms);
        }

        public static void BuildImages(DirectoryInfo blockFolder)
        {
            foreach (DirectoryInfo brand in blockFolder.GetDirectories())
            {
                // Emptying the folder first makes each run rebuild every image, since ExtractImage
                // skips files that already exist.
                DirectoryInfo imagesFolder = MakeClearImageFolder(brand);
                foreach (FileInfo block in brand.GetFiles("*.dwg"))
                {
                    // A *.dwg search pattern also returns files whose extension only begins with
                    // .dwg, such as .dwgx, so the exact comparison drops those.
                    if (block.Extension.ToLower() != ".dwg")
                    {
                        continue;
                    }
                    MakeImageFile(block, imagesFolder);
                }
            }
        }

        /// create the Images folder, or empty it when it already exists
        private static DirectoryInfo MakeClearImageFolder(DirectoryInfo folder)
        {
            DirectoryInfo iFolder = new DirectoryInfo(Path.Combine(folder.FullName, "Images"));
            if (!iFolder.Exists) iFolder.Create();
            else ClearFolder(iFolder);

            return iFolder;
        }


        private static void MakeImageFile(FileInfo drawing, DirectoryInfo imageFolder)
        {
            //open the document
            using (Autodesk.AutoCAD.DatabaseServices.Database db = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
            {

                // Open drawing document
                try
                {
                    // The true argument allows code page conversion and the empty string is the
                    // password; any failure is reported by file name and that drawing is skipped.
                    db.ReadDwgFile(drawing.FullName, FileOpenMode.OpenForReadAndReadShare, true, "");
                }
                catch (System.Exception)
                {
                    //invalid drawing, or other error
                    System.Windows.Forms.MessageBox.Show(
                        "Could not open drawing file:\n\n" + drawing.Name, "Quavavan",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                //close file, but let Autocad keep file ready
                db.CloseInput(true);

                //open up the transaction manager
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {

                    // Open up the block table from the database
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);

                    // Open up the block table record from drawing for read   
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    // The image takes the drawing's name with a .bmp extension, e.g. Door.dwg
                    // gives Images\Door.bmp.
                    FileInfo imageFile = new FileInfo(Path.Combine(imageFolder.FullName, Path.GetFileNameWithoutExtension(drawing.Name) + ".bmp"));
                    ExtractImage(imageFile, btr);
                }
            }

            return;
        }

        private static void ClearFolder(DirectoryInfo folder)
        {
            // Files go first and each subfolder is emptied recursively before its own Delete,
            // which fails on a folder that is not empty.
            foreach (FileInfo file in folder.GetFiles()) file.Delete();
            foreach (DirectoryInfo foldr in folder.GetDirectories())
            {
                ClearFolder(foldr);
                foldr.Delete();
            }
        }
    }
}
