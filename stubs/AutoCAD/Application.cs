// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.ApplicationServices and Windows): documents, system
// variables, the file dialog, the tool-palette manager and the block thumbnail. Written from the project's
// callers; not AutoCAD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; internal set; } = new DocumentCollection();
        /// <summary>
        /// Only these names and CLAYER are known to this stub, so any other variable name throws in
        /// GetSystemVariable and SetSystemVariable, while AutoCAD knows many more system variables.
        /// </summary>
        internal static Dictionary<string, object> Variables = Defaults();
        internal static Dictionary<string, object> Defaults() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ATTREQ"] = (short)1, ["CMDECHO"] = (short)1, ["WIPEOUTFRAME"] = (short)1, ["REGENMODE"] = (short)1,
            ["ROAMABLEROOTPREFIX"] = @"C:\Users\Quavavan\AppData\Roaming\Autodesk\AutoCAD 2024\R24.3\enu\",
        };

        public static object GetSystemVariable(string name)
        {
            if (name.Equals("CLAYER", StringComparison.OrdinalIgnoreCase)) return DocumentManager.MdiActiveDocument.Database.ClayerName;
            if (!Variables.TryGetValue(name, out var value)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown variable " + name);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (name.Equals("CLAYER", StringComparison.OrdinalIgnoreCase))
            {
                var db = DocumentManager.MdiActiveDocument.Database;
                db.Clayer = db.Layers[Convert.ToString(value, CultureInfo.InvariantCulture)];
                return;
            }
            if (!Variables.TryGetValue(name, out var old)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown variable " + name);
            Variables[name] = old is short ? Convert.ToInt16(value, CultureInfo.InvariantCulture) : value;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
    }

    public class DocumentCollection
    {
        internal readonly List<Document> Documents = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        public Document CurrentDocument => MdiActiveDocument;
        public int Count => Documents.Count;

        /// <summary>Opens a drawing in the stand-in's format and makes it the active document.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            // forReadOnly is ignored and the drawing is always opened writable, whereas AutoCAD
            // opens it read-only when the flag is true.
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.Read, true, "");
            return Add(new Document(db, Path.GetFullPath(fileName)));
        }
        internal Document Add(Document doc)
        {
            Documents.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }
    }

    public class Document
    {
        private readonly string name;
        public Database Database { get; }
        public Editor Editor { get; }
        internal Document(Database db, string name) { Database = db; this.name = name; Editor = new Editor(this); }
        /// <summary>The drawing's file: where it was last saved, else where it was opened.</summary>
        public string Name => string.IsNullOrEmpty(Database.Filename) ? name : Database.Filename;
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>Queues text to run at the command line after the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Host.Queue(command);
        public void CloseAndDiscard()
        {
            var manager = Core.Application.DocumentManager;
            manager.Documents.Remove(this);
            if (manager.MdiActiveDocument == this) manager.MdiActiveDocument = manager.Documents.LastOrDefault();
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>AutoCAD's file dialog, shown here as Windows Forms' open-file dialog.</summary>
    public class OpenFileDialog
    {
        [Flags]
        public enum OpenFileDialogFlags { DefaultIsFolder = 8, ForceDefaultFolder = 16, DoNotTransferRemoteFiles = 128, AllowMultiple = 4096 }
        private readonly System.Windows.Forms.OpenFileDialog dialog;
        public OpenFileDialog(string title, string defaultName, string extension, string dialogName, OpenFileDialogFlags flags)
        {
            // dialogName and flags are not used by this stub, so AllowMultiple still gives a
            // single file, while AutoCAD honours the flags.
            dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = title, FileName = defaultName ?? "", CheckFileExists = false, CheckPathExists = false,
                Filter = $"{extension} files (*.{extension})|*.{extension}|All files (*.*)|*.*",
            };
        }
        public string Filename => dialog.FileName;
        public System.Windows.Forms.DialogResult ShowDialog() => dialog.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.Windows.ToolPalette
{
    /// <summary>Loads the tool-palette catalogs (.atc) found in its catalog folder.</summary>
    public class ToolPaletteManager
    {
        public static ToolPaletteManager Manager { get; internal set; } = new ToolPaletteManager();
        public string CatalogPath { get; set; } = "";
        /// <summary>The palettes of the loaded catalogs, each with its tools' macros.</summary>
        internal readonly Dictionary<string, List<string>> Palettes = new Dictionary<string, List<string>>();

        public void LoadCatalogs()
        {
            Palettes.Clear();
            if (!Directory.Exists(CatalogPath)) { Host.Write($"\nNo catalog folder {CatalogPath}"); return; }
            foreach (var file in Directory.GetFiles(CatalogPath, "*.atc"))
            {
                var catalog = XElement.Parse(File.ReadAllText(file));
                foreach (var palette in catalog.Descendants("Palette"))
                {
                    string href = palette.Element("Url")?.Attribute("href")?.Value;
                    string paletteName = palette.Element("Properties")?.Element("ItemName")?.Value ?? href;
                    string paletteFile = href == null ? null : Path.Combine(CatalogPath, href.Replace('\\', Path.DirectorySeparatorChar));
                    var source = paletteFile != null && File.Exists(paletteFile) ? XElement.Parse(File.ReadAllText(paletteFile)) : palette;
                    Palettes[paletteName] = source.Descendants("Macro").Select(m => m.Value).ToList();
                }
                Host.Write($"\nLoaded catalog {Path.GetFileName(file)}");
            }
        }

        internal void Show() =>
            Host.Write("\nTool palettes: " + string.Join(", ", Palettes.Select(p => $"{p.Key} ({p.Value.Count} tools)")));
    }
}

namespace Autodesk.AutoCAD.Windows.Data
{
    public static class CMLContentSearchPreviews
    {
        /// <summary>A 64 by 64 picture of the block's lines, black on white (WPF: does not run under Mono).</summary>
        public static System.Windows.Media.ImageSource GetBlockTRThumbnail(BlockTableRecord btr)
        {
            const int size = 64;
            var pixels = Enumerable.Repeat((byte)255, size * size).ToArray();
            // Only curves count, and each is drawn as the straight segment between its StartPoint
            // and EndPoint, so curved shapes are not followed and text is left out, unlike
            // AutoCAD's thumbnail, which shows the block as drawn.
            var points = btr.Entities.Where(e => !e.IsErased).SelectMany(e => e is Curve c ? new[] { c.StartPoint, c.EndPoint } : new Geometry.Point3d[0]).ToList();
            if (points.Count > 0)
            {
                double minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
                double scale = (size - 1) / Math.Max(1e-9, Math.Max(points.Max(p => p.X) - minX, points.Max(p => p.Y) - minY));
                foreach (var curve in btr.Entities.OfType<Curve>().Where(c => !c.IsErased))
                    for (int i = 0; i <= size; i++)
                    {
                        var a = curve.StartPoint; var b = curve.EndPoint;
                        int x = (int)((a.X + (b.X - a.X) * i / size - minX) * scale), y = (int)((a.Y + (b.Y - a.Y) * i / size - minY) * scale);
                        pixels[(size - 1 - y) * size + x] = 0;
                    }
            }
            return System.Windows.Media.Imaging.BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, pixels, size);
        }
    }
}
