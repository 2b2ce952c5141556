/*
 * Two AutoCAD commands move a tool palette folder into and out of a zip archive. The first asks
 * for a zip whose name starts with ToolPalettes, empties the fixed local software folder, and
 * extracts the archive there. If that yields a ToolPalettes subfolder, it points the palette
 * manager at it, reloads the catalogs and opens the palettes window. The second asks for the
 * MasterSymbolTables drawing, zips the local folder into a dated file in a temp folder, and copies
 * that file next to the drawing. Both file pickers return null to cancel the command.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using OpenFileDialog = Autodesk.AutoCAD.Windows.OpenFileDialog;

namespace ZipLibrary
{
    public class torlelinZenviVo
    {
        [CommandMethod("Quavavan_UpdatePaletteFromZipFile")]
        public static void Quavavan_UnZipMasterLibrary()
        {
            // Get the zip file
            FileInfo masterZip = GetMasterZipFile();
            // Null covers a cancelled dialog, a missing file, or a wrong extension or name, so the
            // local folder is left untouched.
            if (masterZip == null) return;
            // Get the directory
            var directoryToHoldThePaletteFilesInfo = new DirectoryInfo(@"c:\Quavavan_Software\");
            // Clear the directory
            if(directoryToHoldThePaletteFilesInfo.Exists)ClearFolder(directoryToHoldThePaletteFilesInfo);
            // Extract to the directory
            ZipFile.ExtractToDirectory(masterZip.FullName,directoryToHoldThePaletteFilesInfo.FullName);
            // Show the new palette
            var toolpaletteCatalogInfo = new DirectoryInfo(Path.Combine(@"c:\Quavavan_Software\", "ToolPalettes"));
            // The archive must hold a ToolPalettes folder at its root, or the catalogs are not
            // reloaded.
            if (!Directory.Exists(toolpaletteCatalogInfo.FullName))
            {
                ShowMessage("Something went wrong");
            }
            else
            {
                // The catalog path is set before LoadCatalogs so the reload reads the freshly
                // extracted folder.
                ToolPaletteManager.Manager.CatalogPath = toolpaletteCatalogInfo.FullName;
                ToolPaletteManager.Manager.LoadCatalogs();
                Document doc = Application.DocumentManager.MdiActiveDocument;                
                doc.Editor.Command("_.TOOLPALETTES");
            }
        }
        [CommandMethod("Quavavan_ZipCurrentLibrary")]
        public static void Quavavan_ZipCurrentLibrary()
        {
            // Get the masterSymbolTables.dwg location
            FileInfo masterDwgFile = GetMasterDwgFile();
            // Null covers a cancelled dialog, a missing file, or any file not named
            // MasterSymbolTables.dwg.
            if (masterDwgFile == null) return;
            // Get the directory with the current settings
            var directoryToHoldThePaletteFilesInfo = new DirectoryInfo(@"c:\Quavavan_Software\");
            // Verify its there
            if (!directoryToHoldThePaletteFilesInfo.Exists) return;

            // The temp directory for the new zip file
            var tempFolderInfo = new DirectoryInfo(@"c:\ProgramData\SydeTia\Quavavan\Temp\");
            // Create does nothing when the folder already exists.
            tempFolderInfo.Create();
            // Make the filename
            DateTime today = DateTime.Now;
            // The stamp is the year's last two digits, then the month and day padded to two
            // digits, so month 3, day 7 ends in 0307.
            string tempDateTimeString = string.Format("{0}{1}{2}", today.Year.ToString().Substring(2), today.Month.ToString("00"), today.Day.ToString("00"));
            var fileInQuestionInfo =
                new FileInfo(Path.Combine(tempFolderInfo.FullName, $"ToolPalettes{tempDateTimeString}.zip"));
            // delete it if it already exists
            if (fileInQuestionInfo.Exists) fileInQuestionInfo.Delete();
            // Make the zip file
            ZipFile.CreateFromDirectory(directoryToHoldThePaletteFilesInfo.FullName,fileInQuestionInfo.FullName);
            // Move the zip file to the external file location
            var targetFileInfo = new FileInfo(Path.Combine(masterDwgFile.Directory.FullName.TrimEnd('\\'), fileInQuestionInfo.Name));
            // Removing an existing target lets File.Copy, which is called without overwrite,
            // succeed; a second run on the same day replaces the earlier zip.
            if(targetFileInfo.Exists) targetFileInfo.Delete();
            File.Copy(fileInQuestionInfo.FullName,targetFileInfo.FullName);
            // The result is judged only by whether the copied file is now present.
            if (File.Exists(targetFileInfo.FullName))
            {
                ShowMessage("The current plugin settings have been zipped to the master folder");
            }
            else
            {
                ShowMessage("Something went wrong");
            }
        }
        /// <summary>
        /// The dialog suggests the zip extension and a ToolPalettes default name; the name and
        /// extension checks ignore case.
        /// </summary>
        private static FileInfo GetMasterZipFile()
        {
            var selectDrawingDialog = new OpenFileDialog("Select the master symbol drawing", null, "zip",
                "ToolPalettes",
                OpenFileDialog.OpenFileDialogFlags.DoNotTransferRemoteFiles);
            var dialogResult = selectDrawingDialog.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK) return null;
            // Make sure the file exists
            if (!File.Exists(selectDrawingDialog.Filename)) return null;
            var selectedFileInfo = new FileInfo(selectDrawingDialog.Filename);
            // Make sure its a zip file
            if (selectedFileInfo.Extension.ToUpper() != ".ZIP")
            {
                // Only the extension and name rejections tell the user why; a cancel or a missing
                // file returns null silently.
                ShowExclamationMessage("You must select a ZIP file.\nProgram Canceled");
                return null;
            }
            // Check the filename
            if (!selectedFileInfo.Name.ToUpper().StartsWith("TOOLPALETTES"))
            {
                ShowExclamationMessage("You must select a ToolPalettes file.\nProgram Canceled");
                return null;
            }
            return selectedFileInfo;
        }
        /// <summary>
        /// Only an exact file name match, ignoring case, is accepted, whatever folder it lives in;
        /// that folder becomes the copy destination.
        /// </summary>
        private static FileInfo GetMasterDwgFile()
        {
            var selectDrawingDialog = new OpenFileDialog("Select the master symbol drawing", null, "dwg",
                "MasterSymbolFile",
                OpenFileDialog.OpenFileDialogFlags.DoNotTransferRemoteFiles);
            var dialogResult = selectDrawingDialog.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK) return null;
            // Make sure the file exists
            if (!File.Exists(selectDrawingDialog.Filename)) return null;
            var selectedFileInfo = new FileInfo(selectDrawingDialog.Filename);
            // Check the name first
            if (selectedFileInfo.Name.ToUpper() != "MASTERSYMBOLTABLES.DWG")
            {
                ShowExclamationMessage("You must select the MasterSymbolTables drawing.\nProgram Canceled");
                return null;
            }
            return selectedFileInfo;
        }
        /// <summary>
        /// Deletes depth first, so each subfolder is empty before its own Delete, while the folder
        /// passed in is kept.
        /// </summary>
        private static void ClearFolder(DirectoryInfo folder)
        {
            foreach (FileInfo fi in folder.GetFiles())
                fi.Delete();

            foreach (DirectoryInfo di in folder.GetDirectories())
            {
                ClearFolder(di);
                di.Delete();
            }
        }
        /// <summary>
        /// Used for rejected selections; it differs from ShowMessage only in its icon.
        /// </summary>
        internal static void ShowExclamationMessage(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg,"Automation",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
        }
        /// <summary>
        /// Used to report the outcome of a command, with the same Automation caption.
        /// </summary>
        internal static void ShowMessage(string msg)
        {
            System.Windows.Forms.MessageBox.Show(msg, "Automation", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }
}
