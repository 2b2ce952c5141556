/*
 * Registers four AutoCAD commands that work on the symbols of the active document. Two serve the
 * legend: one inserts it from a Drawing filled by Symbol.GetSymbols, and the other toggles its
 * descriptions. One asks for a count of typical floors. The last groups the symbols into one
 * spreadsheet tab per tabName and writes them to a workbook at the path that the two string
 * helpers build from the document.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using SydeTiaExtension;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Export
{
    public class torlelinExport : LantaTix.Base
    {
        [CommandMethod("Quavavan_InsertLegend")]
        public static void Quavavan_InsertLegend()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Legend.InsertLegend(new Drawing() { Symbols = Symbol.GetSymbols(doc) });
        }

        [CommandMethod("Quavavan_ToggleLegendDescriptions")]
        public static void Quavavan_ToggleLegendDescriptions()
        {
            Legend.ToggleSymbolDescriptions(Application.DocumentManager.MdiActiveDocument.Database);
        }

        [CommandMethod("Quavavan_SetTypicalFloors")]
        public static void Quavavan_SetTypicalFloors()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            PromptIntegerOptions prmpt = new PromptIntegerOptions("\n Number of typical floors: ");
            PromptIntegerResult result = doc.Editor.GetInteger(prmpt);
            // A cancelled or failed prompt returns here, so the stored value and the note are left
            // as they were.
            if (result.Status != PromptStatus.OK) return;

            // The count is kept in the drawing's USERI3 header value, so it stays with the
            // drawing.
            doc.Database.Useri3 = result.Value;
            Legend.UpdateTypicalFloorNote(result.Value);
        }

        [CommandMethod("Quavavan_ExportSymbols")]
        public static void Quavavan_ExportSymbols()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            List<Symbol> symbols = Symbol.GetSymbols(doc);
            // GroupBy keeps the order in which each tabName first appears, and keeps the symbols'
            // order within a tab. For example, tabNames A, B, A give tab A with the first and
            // third symbols, then tab B. Each row holds the name, the description and the count as
            // text.
            List<Tab> tabs = symbols.GroupBy(s => s.tabName).Select(g => new Tab()
            {
                name = g.Key,
                content = g.Select(s => new List<string>() { s.Name, s.Description, s.count.ToString() }).ToList()
            }).ToList();

            WriteExcel.TabContent(doc.FullNameWithNewExt(".xlsx").AddIndexToExistingFile(), tabs);
        }
    }
}
