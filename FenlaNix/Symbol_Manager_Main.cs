/*
 * Defines AutoCAD commands that refresh a local program folder from a chosen master symbol drawing
 * and build tool palettes from it. The update command only replaces the top-level files there with
 * Legend.dwg and the text files found beside the master drawing. The build command rebuilds the
 * folder tree, copies any one-line blocks and builds their palette, opens the master drawing,
 * saves a copy to the temp folder and queues a second command. That command exports blocks,
 * reopens the drawing for each further pass, and finally builds the palette and closes the
 * drawing. Static fields carry the pass state between these queued commands.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LantaTix;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using OpenFileDialog = Autodesk.AutoCAD.Windows.OpenFileDialog;
#endregion
namespace FenlaNix
{
    public class torlelinFenlaNix : Base
    {
        /// <summary>
        /// These fields are static so their values survive across the separately queued commands;
        /// the build command resets them before the first pass.
        /// </summary>
        public static int chartIndex = 0;
        public static int symbolIndex = 0;
        public static int maxSymbolsBlockedInOneSession = 3;
        public static bool moreSymbols = false;
        public static int chartSafetyValve = 1;

        /// <summary>
        /// Fixed local locations. The palette and one-line Blocks folders sit inside the core
        /// program folder, so clearing that folder also empties them.
        /// </summary>
        public static DirectoryInfo tempFolder = new DirectoryInfo(@"c:\temp\");
        public static DirectoryInfo coreProgramFolder = new DirectoryInfo(@"C:\Quavavan_Software\");
        public static DirectoryInfo corePaletteFolder = new DirectoryInfo(Path.Combine(coreProgramFolder.FullName, "ToolPalettes"));
        public static DirectoryInfo blocksFolder = new DirectoryInfo(Path.Combine(corePaletteFolder.FullName, "Blocks"));
        public static DirectoryInfo coreOnelineFolder =
            new DirectoryInfo(Path.Combine(coreProgramFolder.FullName, "OnelinePalettes"));
        public static DirectoryInfo onelineFolder = new DirectoryInfo(Path.Combine(coreOnelineFolder.FullName, "Blocks"));

        [CommandMethod("Quavavan_UpdateEverythingElse")]
        public static void Quavavan_UpdateLegend()
        {
            try
            {
                // Any exception goes to ErrorLog instead of escaping the command.
                _Quavavan_UpdateLegend();
            }
            catch (System.Exception ex)
            {
                ErrorLog(ex, "Quavavan_UpdateEverythingElse");
            }
        }
        public static void _Quavavan_UpdateLegend()
        {
            FileInfo masterTemp = GetMasterFile();
            if (masterTemp == null)
            {
                return;
            }
            // Trimming and then adding one separator leaves the folder path with exactly one
            // trailing separator.
            DirectoryInfo directory = 
                new DirectoryInfo(masterTemp.Directory.FullName.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar);
            // The completion message appears only when every copy succeeded; on failure
            // CopyMetaFiles has already shown its own message.
            bool ok = SetFoldersEverythingElse(directory);
            if (ok)
            {
                ShowMessage("Update is completed", "");
            }
        }

        /// <summary>
        /// The Session flag runs the command in application context, which it needs in order to
        /// open another document.
        /// </summary>
        [CommandMethod("Quavavan_BuildPalette", CommandFlags.Session)]
        public static void Quavavan_SymbolBlocks()
        {
            try
            {
                _Quavavan_SymbolBlocks();
            }
            catch(Exception ex)
            {
                ErrorLog(ex, "Quavavan_BuildPalette");
            }
        }
        private static void _Quavavan_SymbolBlocks()
        {
            FileInfo masterTemp = GetMasterFile();
            if (masterTemp == null)
            {
                return;
            }
            DirectoryInfo directory = 
                new DirectoryInfo(masterTemp.Directory.FullName.TrimEnd(new char[] { '\\' }) + Path.DirectorySeparatorChar);
            if (!SetFolders(directory))
            {
                return;
            }
            // SetFolders has just emptied and recreated onelineFolder, so the copy, which does not
            // overwrite, meets no existing files.
            if (System.IO.Directory.Exists(Path.Combine(directory.FullName, "Onelines")))
            {
                DirectoryCopy(Path.Combine(directory.FullName, "Onelines"), onelineFolder.FullName, true);
                BlockImage.BuildImages(onelineFolder);
                BuildPalette.BuildOnelinePalette(coreOnelineFolder, onelineFolder);
            }
            Document masterTemplate;
            try
            {
                Application.DocumentManager.Open(masterTemp.FullName, false);
            }
            catch (Exception e)
            {
                ShowMessage("Could not open the MasterSymbolTables file\n\n" + e.Message, "");
                return;
            }
            masterTemplate = Application.DocumentManager.MdiActiveDocument;
            // Writes a copy of the opened master drawing into the temp folder.
            masterTemplate.Database.SaveAs(Path.Combine(tempFolder.FullName, "MasterSymbolTables.dwg"), DwgVersion.AC1027);

            chartIndex = 1;
            symbolIndex = 0;
            moreSymbols = false;
            // Queued strings run after the current command ends, and the trailing space acts as
            // Enter.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("QuavavanBuildPaletteSecond ", false, false, false);
        }

        [CommandMethod("QuavavanBuildPaletteSecond")]
        public static void QuavavanBuildPaletteSecond()
        {
            try
            {
                _QuavavanBuildPaletteSecond();
            }
            catch (Exception ex)
            {
                ErrorLog(ex, "QuavavanBuildPaletteSecond");
            }
        }
        public static void _QuavavanBuildPaletteSecond()
        {
            // After build blocks
            if (!moreSymbols)
            {
                // When no further pass is pending, symbol counting starts again from zero.
                symbolIndex = 0;
            }
            Application.DocumentManager.MdiActiveDocument.Editor.Command("Zoom", "Extents");
            // If the blocks folder is missing, nothing more is queued and the drawing stays open.
            if (!System.IO.Directory.Exists(blocksFolder.FullName)) // Error Check
            {
                return;
            }
            // The return value picks the next step: below zero closes the drawing, zero builds the
            // palette and then closes, and one reopens the drawing for another pass. Any other
            // value queues nothing.
            int ok = BuildBlocks.ExportBlocks(blocksFolder);
            if (ok < 0) // A problem
            {
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("QuavavanCloseThisDrawing ", false, false, false);
            }
            if (ok == 0) // No more blocks.  Finish up
            {
                BuildPalette.BuildQuavavanPalette(tempFolder, corePaletteFolder, blocksFolder);
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("QuavavanCloseThisDrawing ", false, false, false);
            }
            if (ok == 1) // More blocks so reopened this drawing and start over
            {
                Application.DocumentManager.MdiActiveDocument.SendStringToExecute("QuavavanReopenThisDrawing ", false, false, false);
            }
        }

        /// <summary>
        /// Closing without saving and then reopening the same file gives the next pass a fresh
        /// copy, and this pass's changes are discarded.
        /// </summary>
        [CommandMethod("QuavavanReopenThisDrawing", CommandFlags.Session)]
        public static void QuavavanReopenThisDrawing()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The path is read before closing because it is needed to reopen the file.
            string file = doc.Name;

            doc.CloseAndDiscard();
            Application.DocumentManager.Open(file, false);
            doc = Application.DocumentManager.MdiActiveDocument;
            // doc now refers to the reopened drawing, which runs the next pass.
            doc.SendStringToExecute("QuavavanBuildPaletteSecond ", false, false, false);
        }
        [CommandMethod("QuavavanCloseThisDrawing", CommandFlags.Session)]
        public static void QuavavanCloseThisDrawing()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.CloseAndDiscard();
            // After the close, the active document is whichever drawing remains, and it is the one
            // that opens the tool palettes.
            doc = Application.DocumentManager.MdiActiveDocument;
            // The "._" prefix calls the built-in command by its English name.
            doc.SendStringToExecute("._TOOLPALETTES ", true, false, false);
        }
        /// <summary>
        /// Returns null on cancel, on a missing file, or on any file name other than
        /// MasterSymbolTables.dwg (compared in any letter case).
        /// </summary>
        private static FileInfo GetMasterFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog(
               "Select the master symbol drawing",
               null,
               "dwg",
               "MasterSymbolFile",
               OpenFileDialog.OpenFileDialogFlags.DoNotTransferRemoteFiles
            );
            DialogResult result = openFileDialog.ShowDialog();
            if (result != DialogResult.OK)
                return null;
            if (!File.Exists(openFileDialog.Filename))
                return null;
            FileInfo masterTemp = new FileInfo(openFileDialog.Filename);
            if (masterTemp.Name.ToUpper() != "MASTERSYMBOLTABLES.DWG")
            {
                MessageBox.Show("You must select the MasterSymbolTables drawing.\nProgram Canceled", "Quavavan Automation", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            return masterTemp;
        }
        /// <summary>
        /// Only top-level files are deleted here; subfolders such as the palette folders are kept.
        /// </summary>
        private static bool SetFoldersEverythingElse(DirectoryInfo masterTemplateFolder)
        {
            if (!coreProgramFolder.Exists)
                coreProgramFolder.Create();
            foreach (FileInfo file in coreProgramFolder.GetFiles("*.*"))
            {
                file.Delete();
            }
            return CopyMetaFiles(masterTemplateFolder, coreProgramFolder);
        }
        /// <summary>
        /// Unlike the update path, this empties the whole tree and then recreates the folders the
        /// build needs.
        /// </summary>
        private static bool SetFolders(DirectoryInfo masterTemplateFolder)
        {
            if (!coreProgramFolder.Exists)
            {
                coreProgramFolder.Create();
            }
            else
            {
                ClearFolder(coreProgramFolder);
            }
            if (!tempFolder.Exists)
            {
                tempFolder.Create();
            }
            if (!blocksFolder.Exists)
            {
                blocksFolder.Create();
            }
            if (!onelineFolder.Exists)
            {
                onelineFolder.Create();
            }
            return CopyMetaFiles(masterTemplateFolder, coreProgramFolder);
        }
        private static bool CopyMetaFiles(DirectoryInfo masterTemplateFolder,DirectoryInfo coreProgramFolder)
        {
            // Legend.dwg is optional: when it is absent, nothing is copied for it and the text
            // files are still copied.
            FileInfo file = new FileInfo(Path.Combine(masterTemplateFolder.FullName, "Legend.dwg"));
            if (file.Exists)
            {
                try
                {
                    file.CopyTo(Path.Combine(coreProgramFolder.FullName, 
                        file.Name), true);
                }
                catch
                {
                    ShowMessage("Could not copy Legend.dwg from the network location.\nProgram Canceled", "");
                    return false;
                }
            }
            foreach (FileInfo file2 in masterTemplateFolder.GetFiles("*.txt"))
            {
                // A "*.txt" pattern can also match longer extensions such as ".txtx", so only
                // exact .TXT files are copied.
                if (file2.Extension.ToUpper() != ".TXT")
                { continue; }
                try
                {
                    file2.CopyTo(Path.Combine(coreProgramFolder.FullName, 
                        file2.Name), true);
                }
                catch
                {
                    ShowMessage("Could not copy " + file2.Name + " from the network location.\nProgram Canceled", "");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Files are copied without overwriting, so a same-named file already in the target throws
        /// an IOException.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }
            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, false);
            }
            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                // Subfolders are copied depth-first through recursion.
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
        private static void ClearFolder(DirectoryInfo folder)
        {
            foreach (var file in folder.GetFiles())
                file.Delete();
            foreach (var subfolder in folder.GetDirectories())
            {
                ClearFolder(subfolder);
                // Each subfolder is emptied first because DirectoryInfo.Delete() without the
                // recursive flag requires an empty folder.
                subfolder.Delete();
            }
        }
    }
}
