/*
 * Registers the AutoCAD commands and LISP functions of the plug-in: draw order, frame and range
 * toggles, symbol insertion, attribute-prompt settings and tool palette loading. Symbol insertion
 * takes two steps. Quavavan_PaletteCommand collects a symbol path, may swap it for a jacketed
 * symbol built from the mounting-height rules, and switches the layer. It then queues a LISP call
 * to Quavavan_InsertBlock, which runs INSERT and post-processes the new reference through
 * Quavavan_SetFrameAndRange and scaling. The static fields clayer and jackets carry state between
 * these calls. Attribute prompting depends on two text files in the user temp folder, whose
 * existence and contents decide ATTREQ.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;

namespace BelneNia
{
    public class torlelinFensanorAutomation
    {
        public static bool IsIr { get; set; }
        public static bool IsOutside { get; set; }
        /// <summary>
        /// Holds the current layer saved by Quavavan_PaletteCommand before it switches layers;
        /// Quavavan_InsertBlock restores it. Because the field is static, it is shared by every
        /// document in the session.
        /// </summary>
        private static object clayer;
        /// <summary>
        /// The parsed rule list is cached for the session and reloaded only when it is null or
        /// empty.
        /// </summary>
        private static List<Jacket> jackets;

        /// <summary>
        /// Selects every block reference in model space. Those whose definition name contains
        /// "quavavan", or whose reference name contains "symbol_legend" (both compared in lower
        /// case), are moved to the top of model space's draw order.
        /// </summary>
        [CommandMethod("Quavavan_BringToFront")]
        public static void Quavavan_BringToFront()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            TypedValue[] tvs = new TypedValue[2] { new TypedValue((int)DxfCode.Start, "INSERT"), new TypedValue((int)DxfCode.LayoutName, "Model") };
            SelectionFilter selectionFilter = new SelectionFilter(tvs);
            PromptSelectionResult promptSelectionResult = doc.Editor.SelectAll(selectionFilter);
            if (promptSelectionResult.Status != PromptStatus.OK || promptSelectionResult.Value == null) return;
            if (promptSelectionResult.Value.Count < 1) return;
            SelectionSet ss = promptSelectionResult.Value;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                ObjectIdCollection ids = new ObjectIdCollection();
                foreach (SelectedObject so in ss)
                {
                    BlockReference br = (BlockReference)trans.GetObject(so.ObjectId, OpenMode.ForRead);
                    BlockTableRecord tbr;
                    // A dynamic block reference can point at an anonymous copy of its block, so
                    // the name is read from the dynamic definition instead.
                    if (br.IsDynamicBlock) tbr = (BlockTableRecord)trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                    else tbr = (BlockTableRecord)trans.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    if (tbr.Name.ToLower().Contains("quavavan") || br.Name.ToLower().Contains("symbol_legend")) ids.Add(so.ObjectId);
                }
                // When nothing matches, the draw order is left untouched, but the transaction
                // still commits.
                if (ids.Count > 0)
                {
                    BlockTable blocktable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ModelSpace = (BlockTableRecord)trans.GetObject(blocktable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    DrawOrderTable acDrwOrdTb = trans.GetObject(ModelSpace.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;
                    acDrwOrdTb.MoveToTop(ids);
                    acDrwOrdTb.DowngradeOpen();
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Acts on every dynamic block reference in the drawing, not on a selection.
        /// </summary>
        [CommandMethod("Quavavan_FrameOn")]
        public void Quavavan_FrameOn()
        {
            Frames.AllFrames(true);
        }
        [CommandMethod("Quavavan_FrameOff")]
        public void Quavavan_FrameOff()
        {
            Frames.AllFrames(false);
        }
        [CommandMethod("Quavavan_WaxOff")]
        public void Quavavan_WaxOff()
        {
            Wax.Off();
        }
        /// <summary>
        /// Reads the stored default-range flag and writes the opposite value in one transaction.
        /// The variable b keeps the old value, so true means the range has just been switched off.
        /// </summary>
        [CommandMethod("Quavavan_DefaultOnOff")]
        public void Quavavan_DefaultOffOn()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            bool b = false;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                b = Nod.DefaultRange(trans, db);
                if (b) Nod.DefaultRangeOff(trans, db);
                else Nod.DefaultRangeOn(trans, db);
                trans.Commit();
            }
            if (b)
            {
                doc.Editor.WriteMessage("\n Default Range OFF");
            }
            else
            {
                doc.Editor.WriteMessage("\n Default Range ON");
            }
        }
        [CommandMethod("Quavavan_WaxOnAll")]
        public static void Quavavan_WaxOnAll()
        {
            Wax.OnAll();
        }
        [CommandMethod("Quavavan_WaxOnSelect")]
        public void Quavavan_WaxOnSelect()
        {
            Wax.OnSelect();
        }
        [CommandMethod("Quavavan_WaxIR")]
        public void Quavavan_WaxIR()
        {
            Wax.Toggle();
        }

        /// <summary>
        /// Prompts for five strings in a row. Escape, or any other result that is not OK at any
        /// prompt, ends the command before anything is changed.
        /// </summary>
        [CommandMethod("Quavavan_PaletteCommand")]
        public static void Quavavan_PaletteCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;

            PromptStringOptions option = new PromptStringOptions("\nSymbol: ");
            option.AllowSpaces = true;
            PromptResult stro = doc.Editor.GetString(option);
            if (stro.Status != PromptStatus.OK) return;
            string symbol = stro.StringResult;

            option = new PromptStringOptions("\nOption1: ");
            option.AllowSpaces = true;
            stro = doc.Editor.GetString(option);
            if (stro.Status != PromptStatus.OK) return;
            string option1 = stro.StringResult;

            option = new PromptStringOptions("\nOption2: ");
            option.AllowSpaces = true;
            stro = doc.Editor.GetString(option);
            if (stro.Status != PromptStatus.OK) return;
            string option2 = stro.StringResult;

            option = new PromptStringOptions("\nOption3: ");
            option.AllowSpaces = true;
            stro = doc.Editor.GetString(option);
            if (stro.Status != PromptStatus.OK) return;
            string option3 = stro.StringResult;

            option = new PromptStringOptions("\nOption4: ");
            option.AllowSpaces = true;
            stro = doc.Editor.GetString(option);
            if (stro.Status != PromptStatus.OK) return;
            string option4 = stro.StringResult;

            string contType = "";
            string rulesFile = Path.Combine("C:\\Quavavan_Software\\", "MountingHeightPartsRules.txt");
            // The jacket path is taken only when the symbol names an existing file and the rules
            // file exists; otherwise the symbol text is inserted exactly as typed.
            if (!string.IsNullOrEmpty(symbol) && File.Exists(symbol) && File.Exists(rulesFile))
            {
                // The rules file is read at most once per session unless the earlier read produced
                // no jackets.
                if (jackets == null || jackets.Count < 1) jackets = Jacket.GetJackets(rulesFile);
                Jacket jacket = Jacket.GetJacket(symbol, jackets);
                if (jacket != null)
                {
                    // The height string is passed unparsed to Yellow.CreateYellowJacket, and the
                    // symbol name it returns replaces the original path.
                    string height = UserInput.InputBox("BelneNia", "Mounting height in feet: ");
                    string sym = Yellow.CreateYellowJacket(jacket, symbol, height);
                    contType = sym;
                }
                else contType = symbol;
            }
            else contType = symbol;
            // CMDECHO 0 stops the queued LISP call and the INSERT it runs from being echoed.
            // WIPEOUTFRAME 0 hides wipeout frames.
            Application.SetSystemVariable("CMDECHO", 0);
            Application.SetSystemVariable("WIPEOUTFRAME", 0);
            // The layer is saved before Styles.Styles.SetLayer changes it, so Quavavan_InsertBlock
            // can put it back.
            clayer = Application.GetSystemVariable("CLAYER");
            Styles.Styles.SetLayer("HBA", 1);
            // Insertion is queued to the command line as a LISP expression, so it starts after
            // this command ends. Backslashes and quotes are escaped to keep a valid LISP string,
            // so C:\Sym\x.dwg is sent as "C:\\Sym\\x.dwg".
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("(Quavavan_InsertBlock \"" + (contType ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\") ", false, false, false);
        }

        /// <summary>
        /// LISP entry point. It sets ATTREQ through Quavavan_SetAttPromptSystemVariable, runs
        /// INSERT with a user-picked point, scale 1 and rotation 0, and post-processes the result
        /// only if a new entity appeared.
        /// </summary>
        [LispFunction("Quavavan_InsertBlock")]
        public static void Quavavan_InsertBlock(ResultBuffer args)
        {
            string symbol = "";
            if (args == null) return;
            foreach (TypedValue value in args)
            {
                // If several text arguments are passed, the last one is used.
                if (value.TypeCode == (int)LispDataType.Text) symbol = (value.Value).ToString();
            }
            if (!string.IsNullOrEmpty(symbol))
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Quavavan_SetAttPromptSystemVariable(args);
                // The last entity is captured before and after INSERT. If the user cancels, the
                // last entity stays the same and no post-processing runs. If the drawing had no
                // last entity beforehand, any OK result afterwards counts as new.
                PromptSelectionResult before = doc.Editor.SelectLast();
                // The "\\" argument pauses INSERT so the user picks the insertion point.
                doc.Editor.Command("_.insert", symbol, "\\", "1", "1", "0");
                PromptSelectionResult after = doc.Editor.SelectLast();
                if (after.Status == PromptStatus.OK && (before.Status != PromptStatus.OK || after.Value[0].ObjectId != before.Value[0].ObjectId))
                {
                    Quavavan_SetFrameAndRange(null);
                    MelviTo.torlelinMelviTo.Solbelor_ScaleLast(null);
                }
            }
            // The layer and ATTREQ 1 are restored even when no symbol was given, undoing the
            // changes made by the palette command and the attribute check.
            if (clayer != null) Application.SetSystemVariable("CLAYER", clayer);
            Application.SetSystemVariable("ATTREQ", 1);
        }

        /// <summary>
        /// Toggles by the existence of the default-prompt file. Deleting the file reports display
        /// ON; creating it with the single line "All" reports OFF.
        /// Quavavan_SetAttPromptSystemVariable only checks whether this file exists, not what it
        /// contains.
        /// </summary>
        [CommandMethod("Quavavan_AttDefaultOnOff")]
        public static void Quavavan_AttDefaultToggle()
        {
            Document doc = Application.DocumentManager.CurrentDocument;
            string FName = FileDefaultPrompt();
            if (File.Exists(FName))
            {
                File.Delete(FName);
                doc.Editor.WriteMessage("\n Att Default Display ON");
            }
            else
            {
                StreamWriter sw = new StreamWriter(FName);
                sw.WriteLine("All");
                sw.Close();
                doc.Editor.WriteMessage("\n Att Default Display OFF");
            }
        }

        /// <summary>
        /// Removes the selected symbol's block name from the prompt list, so that symbol goes back
        /// to following the default setting.
        /// </summary>
        [CommandMethod("Quavavan_UseDefault")]
        public static void Quavavan_UseDefault()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            string bName = BrName(doc);
            if (string.IsNullOrEmpty(bName)) return;
            string FName = FilePrompt();
            RemoveFromFile(FName, bName);
        }

        /// <summary>
        /// Adds the selected block name to the prompt list; AppendToFile skips names that are
        /// already listed.
        /// </summary>
        [CommandMethod("Quavavan_AttOn")]
        public static void Quavavan_AttOn()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            string bName = BrName(doc);
            if (string.IsNullOrEmpty(bName)) return;
            string FName = FilePrompt();
            AppendToFile(FName, bName);
        }

        [CommandMethod("Quavavan_ClearAttSetting")]
        public static void Quavavan_ClearAttSetting()
        {
            DeleteAllPromptFiles();
        }

        /// <summary>
        /// Sets ATTREQ to 0 only when the argument names an existing file, the file's base name is
        /// not in the prompt list, and the default-prompt file exists; in every other case ATTREQ
        /// is left as it is. For a path ending in Panel.dwg, the name checked is "Panel".
        /// </summary>
        [LispFunction("Quavavan_SetAttSystemVariable")]
        public static void Quavavan_SetAttPromptSystemVariable(ResultBuffer args)
        {
            string fullName = "";
            if (args == null) return;

            foreach (TypedValue value in args)
            {
                if (value.TypeCode == (int)LispDataType.Text) //String
                {
                    fullName = (value.Value).ToString();
                }
            }
            if (string.IsNullOrEmpty(fullName)) return;
            if (!File.Exists(fullName)) return;

            string bName = Path.GetFileNameWithoutExtension(fullName);
            string FName = FilePrompt();
            if (InFile(FName, bName)) return;
            string FName1 = FileDefaultPrompt();
            if (File.Exists(FName1))
            {
                Application.SetSystemVariable("ATTREQ", 0);
            }
            return;
        }

        private static void DeleteAllPromptFiles()
        {
            List<string> tFiles = new List<string>();
            tFiles.Add(FilePrompt());
            tFiles.Add(FileDefaultPrompt());
            foreach (string file in tFiles)
            {
                if (File.Exists(file)) File.Delete(file);
            }
        }
        /// <summary>
        /// The writer opens in append mode, so existing names are kept. Duplicates are detected
        /// case-insensitively by InFile.
        /// </summary>
        private static void AppendToFile(string fileName, string blockName)
        {
            if (!InFile(fileName, blockName))
            {
                StreamWriter sw = new StreamWriter(fileName, true);
                sw.WriteLine(blockName);
                sw.Close();
            }
        }

        /// <summary>
        /// When the file has only one line, that line must be the matching name, so the file is
        /// deleted instead of being rewritten empty.
        /// </summary>
        private static void RemoveFromFile(string fileName, string blockName)
        {
            if (!File.Exists(fileName)) return;
            if (InFile(fileName, blockName))
            {
                string[] lines = File.ReadAllLines(fileName);
                if (lines == null || lines.Count() < 1) return;
                if (lines.Count() == 1)
                {
                    File.Delete(fileName);
                }
                else
                {
                    // Rewrites the whole file, leaving out every line equal to the name regardless
                    // of case, so repeated entries are removed as well.
                    StreamWriter sw = new StreamWriter(fileName);
                    foreach (string line in lines)
                    {
                        if (blockName.ToUpper() == line.ToUpper()) continue;
                        sw.WriteLine(line);
                    }
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Uses a case-insensitive whole-line match. A file of more than 1000 lines is deleted and
        /// treated as not containing the name, which limits how large the list can grow.
        /// </summary>
        private static bool InFile(string fileName, string blockName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            else if (!File.Exists(fileName)) return false;
            string[] lines = File.ReadAllLines(fileName);
            if (lines == null || lines.Count() < 1) return false;
            else if (lines.Count() > 1000)
            {
                File.Delete(fileName);
                return false;
            }
            foreach (string line in lines)
            {
                if (blockName.ToUpper() == line.ToUpper()) return true;
            }
            return false;
        }
        private static string FilePrompt()
        {
            return FolderTemp() + "Prompt.txt";
        }
        private static string FileDefaultPrompt()
        {
            return FolderTemp() + "DefaultPrompt.txt";
        }

        /// <summary>
        /// Returns the temp path with exactly one trailing backslash, so the file names above can
        /// be appended directly.
        /// </summary>
        private static string FolderTemp()
        {
            return Path.GetTempPath().TrimEnd('\\') + "\\";
        }

        /// <summary>
        /// Asks the user to pick one block reference and returns its definition name, using the
        /// dynamic definition for dynamic blocks. It returns an empty string on cancel or when the
        /// selection does not hold exactly one object.
        /// </summary>
        private static string BrName(Document doc)
        {
            TypedValue[] tvs = new TypedValue[1] { new TypedValue((int)DxfCode.Start, "INSERT") };
            SelectionFilter selectionFilter = new SelectionFilter(tvs);
            PromptSelectionOptions op1 = new PromptSelectionOptions();
            op1.MessageForAdding = "\n Select Symbol: ";
            op1.SingleOnly = true;
            PromptSelectionResult selectionResult = doc.Editor.GetSelection(op1, selectionFilter);
            if (selectionResult.Status != PromptStatus.OK || selectionResult.Value.Count != 1) return "";

            string name = "";
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                BlockReference br = trans.GetObject(selectionResult.Value[0].ObjectId, OpenMode.ForRead) as BlockReference;
                BlockTableRecord tbr = null;
                if (br.IsDynamicBlock)
                {
                    tbr = trans.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                else
                {
                    tbr = trans.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                }
                try
                {
                    name = tbr.Name;
                }
                catch
                {
                    return "";
                }
            }
            return name;
        }

        /// <summary>
        /// Reads two flags through Nod in a transaction that is never committed, since it only
        /// reads. The last entity is then changed only for a flag that is off: frames off calls
        /// Frames.SelectedFrames with false, and range off calls Wax.OffGiven. Both flags default
        /// to true.
        /// </summary>
        [LispFunction("Quavavan_SetFrameAndRange")]
        public static void Quavavan_SetFrameAndRange(ResultBuffer args)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            
            bool isFrameOn = true;
            bool isRangeOn = true;
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                isFrameOn = Nod.Frame(trans, db);
                isRangeOn = Nod.DefaultRange(trans, db);
            }
            if (!isFrameOn)
            {
                PromptSelectionResult r = doc.Editor.SelectLast();
                // A failed check here returns from the whole method, so the range step is skipped
                // as well.
                if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return;
                if (r.Value[0].ObjectId.ObjectClass.Name != "AcDbBlockReference") return;
                Frames.SelectedFrames(r.Value, isFrameOn);
            }
            if (!isRangeOn)
            {
                PromptSelectionResult r = doc.Editor.SelectLast();
                if (r.Status != PromptStatus.OK || r.Value == null || r.Value.Count == 0) return;
                if (r.Value[0].ObjectId.ObjectClass.Name != "AcDbBlockReference") return;
                Wax.OffGiven(r.Value[0].ObjectId);
            }
        }

        /// <summary>
        /// Points the palette catalog at a fixed folder, reloads the catalogs, then queues
        /// TOOLPALETTES so the palette window opens with them.
        /// </summary>
        [CommandMethod("Quavavan_ToolPalette")]
        public static void Quavavan_ToolPalette()
        {
            ToolPaletteManager.Manager.CatalogPath = Path.Combine("C:\\Quavavan_Software\\", "ToolPalettes");
            ToolPaletteManager.Manager.LoadCatalogs();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute("._TOOLPALETTES ", true, false, false);
        }
        [CommandMethod("Quavavan_ShowOnelinePalette")]
        public static void Quavavan_ShowOnelinePalette()
        {
            ToolPaletteManager.Manager.CatalogPath = Path.Combine("C:\\Quavavan_Software\\", "OnelinePalettes");
            ToolPaletteManager.Manager.LoadCatalogs();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute("._TOOLPALETTES ", true, false, false);
        }

        [CommandMethod("Quavavan_ShowStandardPalette")]
        public void Quavavan_ShowStandardPalette()
        {
            // Uses the user's roamable support folder instead of a fixed path, loading the
            // catalogs stored under its Support\ToolPalette folder.
            string apath = Application.GetSystemVariable("ROAMABLEROOTPREFIX") as string;
            apath = Path.Combine(apath.TrimEnd('\\'), "Support\\ToolPalette");
            ToolPaletteManager.Manager.CatalogPath = apath;
            ToolPaletteManager.Manager.LoadCatalogs();
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.SendStringToExecute("._TOOLPALETTES ", true, false, false);
        }
    }

}
