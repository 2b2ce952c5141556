/*
 * Builds a tool palette from the folder tree written by the block export. Each chart subfolder
 * becomes a tab, and each .dwg file in it becomes a tool whose image comes from the folder's
 * Images subfolder. BuildOnelinePalette only writes the palette, while BuildQuavavanPalette also
 * points the palette manager at a temporary catalog folder, loads it, writes the palette, and then
 * points the manager back at the core folder and loads again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using winMedia = System.Windows.Media;
// Need to add reference to PresentationCore
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace FenlaNix
{
    class BuildPalette
    {
        public static void BuildOnelinePalette(DirectoryInfo corePaletteFolder, DirectoryInfo blockFolder)
        {
            List<Tab> tabs = BuildTabs.CreateTabs(blockFolder, true);
            ToolPalette palette = new ToolPalette();
            palette.Name = "Quavavan";
            palette.Tabs = tabs;
            palette.Write(corePaletteFolder);
        }
        /// <summary>
        /// The steps must stay in this order: load the catalogs from the temp folder, write the
        /// palette into the core folder, then switch back to the core folder and reload.
        /// </summary>
        public static void BuildQuavavanPalette(DirectoryInfo tempFolder, DirectoryInfo corePaletteFolder, DirectoryInfo blockFolder)
        {
            Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager.Manager.CatalogPath = tempFolder.FullName;
            Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager.Manager.LoadCatalogs();
            List<Tab> tabs = BuildTabs.CreateTabs(blockFolder);
            ToolPalette palette = new ToolPalette();
            palette.Name = "Quavavan";
            palette.Tabs = tabs;
            palette.Write(corePaletteFolder);
            Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager.Manager.CatalogPath = corePaletteFolder.FullName;
            Autodesk.AutoCAD.Windows.ToolPalette.ToolPaletteManager.Manager.LoadCatalogs();
        }
    }

    class BuildTabs
    {
        /// <summary>
        /// A missing block folder is created empty, which yields no tabs. Each tab name drops the
        /// first three characters, so "07_Valves" becomes "Valves", and every call assigns new
        /// GUIDs.
        /// </summary>
        public static List<Tab> CreateTabs(DirectoryInfo blockFolder, bool isOneline=false)
        {
            List<Tab> tabs = new List<Tab>();
            if (!blockFolder.Exists)
            {
                blockFolder.Create();
            }

            Tab tab;
            foreach (DirectoryInfo folder in blockFolder.GetDirectories())
            {
                string tabName = folder.Name.Substring(3);
                tab = new Tab();
                tab.Name = tabName;
                tab.TabGuid = Guid.NewGuid();
                if(isOneline)
                {
                    tab.tools = GetOnelineTools(folder);
                }
                else
                {
                    tab.tools = GetTools(folder);
                }


                tabs.Add(tab);
            }
            return tabs;
        }

        /// <summary>
        /// Returns null when the folder has no Images subfolder. The tool name is the text after
        /// the first underscore, so "ab_cd" gives "cd", and the image is the full file name plus
        /// ".bmp".
        /// </summary>
        static List<Tool> GetOnelineTools(DirectoryInfo folder)
        {
            Tool tool = new Tool();
            List<Tool> tools = new List<Tool>();
            DirectoryInfo imageFolder = new DirectoryInfo(Path.Combine(folder.FullName, "Images"));
            if (!imageFolder.Exists)
            {
                return null;
            }

            foreach (FileInfo file in folder.GetFiles("*.dwg"))
            {
                // GetFiles with "*.dwg" can also match longer extensions that start with ".dwg",
                // so the end of the name is checked again.
                if (!file.FullName.ToLower().EndsWith(".dwg"))
                    continue;

                string fileName = Path.GetFileNameWithoutExtension(file.Name);
                string name = "";
                int firstUnderscore = fileName.IndexOf("_");
                if (firstUnderscore > 0)
                {
                    name = fileName.Substring(firstUnderscore + 1);
                }
                else
                {
                    name = fileName;
                }
                string image = fileName + ".bmp";
                tool = new Tool();
                tool.Name = name;
                tool.DwgFile = file.FullName;
                tool.Description = "Insert Symbol";
                tool.ImageFile16 = Path.Combine(imageFolder.FullName, image);
                tool.ImageFile32 = Path.Combine(imageFolder.FullName, image);
                tool.ImageFile64 = Path.Combine(imageFolder.FullName, image);
                tool.Option1 = "Empty";
                tool.Option2 = "Empty";
                tool.Option3 = "Empty";
                tool.Option4 = "Empty";
                tools.Add(tool);
            }
            return tools;
        }

        /// <summary>
        /// Returns null when the folder has no Images subfolder. Files marked with "_YJM", tested
        /// the same way as in GetMultiplier, are skipped. The tool name is the text after the last
        /// "__", so "03-Quavavan__Chart__Valve" gives "Valve".
        /// </summary>
        static List<Tool> GetTools(DirectoryInfo folder)
        {
            Tool tool = new Tool();
            List<Tool> tools = new List<Tool>();
            DirectoryInfo imageFolder = new DirectoryInfo(Path.Combine(folder.FullName, "Images"));
            if (!imageFolder.Exists)
            {
                return null;
            }

            foreach (FileInfo file in folder.GetFiles("*.dwg"))
            {
                if (!file.FullName.ToLower().EndsWith(".dwg"))
                    continue;

                string fileName = Path.GetFileNameWithoutExtension(file.Name);                
                if (fileName.Length >= 7 && fileName.Substring(fileName.Length - 7, 4).ToUpper() == "_YJM")
                    continue;

                string name = fileName;
                int doubleUnderscore = name.LastIndexOf("__");
                if(doubleUnderscore > 0)
                {
                    name = name.Substring(doubleUnderscore + 2);
                }
                // Dropping the first three characters strips the "NN-" prefix, which matches the
                // bitmap that the export saved under the bare symbol name.
                string image = fileName.Substring(Math.Min(3, fileName.Length)) + ".bmp";
                tool = new Tool();
                tool.Name = name;
                tool.DwgFile = file.FullName;
                tool.Description = "Insert Symbol";
                tool.ImageFile16 = Path.Combine(imageFolder.FullName, image);
                tool.ImageFile32 = Path.Combine(imageFolder.FullName, image);
                tool.ImageFile64 = Path.Combine(imageFolder.FullName, image);
                tool.Option1 = "Empty";
                tool.Option2 = "Empty";
                tool.Option3 = "Empty";
                // Names that start with "WSP" or contain "-WSP", compared case-insensitively, get
                // a distinct Option4 value, and every other tool gets "Empty".
                if (name.ToUpper().StartsWith("WSP") || name.ToUpper().Contains("-WSP"))
                {
                    tool.Option4 = "YellowJacket";
                }
                else
                {
                    tool.Option4 = "Empty";
                }

                tools.Add(tool);
            }
            return tools;
        }
    }
}
