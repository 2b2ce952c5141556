/*
 * Writes a list of tabs to a new workbook with the Open XML SDK, one worksheet per tab and one row
 * per inner list. TabContent creates the workbook, a single shared string table and the sheet
 * list, then calls AddTab for each tab in order and saves the workbook. Text cells are stored in
 * the shared table and point to it by position. That position is tracked in a static counter,
 * which is reset at the start of each workbook.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Export
{
    class WriteExcel
    {
        /// <summary>
        /// The next free position in the shared string table. It must equal the number of items
        /// appended so far, because text cells store this number as their value.
        /// </summary>
        static private int SharedStringIndex;

        /// <summary>
        /// Returns true whenever no exception is thrown; every tab shares the one shared string
        /// part created here.
        /// </summary>
        public static bool TabContent(FileInfo file, List<Tab> tabs)
        {
            SharedStringIndex = 0;

            using (SpreadsheetDocument ssDocument = SpreadsheetDocument.Create(file.FullName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                WorkbookPart workbookpart = ssDocument.AddWorkbookPart();
                workbookpart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();
                SharedStringTablePart ShareStringPart = ssDocument.WorkbookPart.AddNewPart<SharedStringTablePart>();
                ShareStringPart.SharedStringTable = new SharedStringTable();
                Sheets sheets = ssDocument.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());

                for (int i=0; i< tabs.Count ; i++)
                {
                    Tab tab = tabs[i];
                    string TabName = tab.name;
                    List<List<string>> theList = tab.content;
                    AddTab(ssDocument, workbookpart, ShareStringPart, sheets, TabName, theList);
                }
                workbookpart.Workbook.Save();
                ssDocument.Close();
            }
            return true;
        }

        public static void AddTab(SpreadsheetDocument ssDoc, WorkbookPart wbPart, SharedStringTablePart shareStringPart, Sheets sheets, string TabName, List<List<string>> theList)
        {
            WorksheetPart wsp1 = wbPart.AddNewPart<WorksheetPart>();
            wsp1.Worksheet = new Worksheet(new SheetData());

            // To avoid duplicate ID
            uint id = 1;
            // Example: if sheets 1 and 2 are already listed, the new sheet gets 3; the first sheet
            // gets 1.
            if (sheets.Elements<Sheet>().Count() > 0)
            {
                id = sheets.Elements<Sheet>().Select(s => s.SheetId.Value).Max() + 1;
            }

            Sheet newSheet = new Sheet();
            // The relationship id links the sheet entry to its worksheet part.
            newSheet.Id = ssDoc.WorkbookPart.GetIdOfPart(wsp1);
            newSheet.SheetId = id;
            newSheet.Name = TabName;
            sheets.Append(newSheet);

            
            Cell newCell = null;
            Row newRow = null;

            SheetData sheetData = wsp1.Worksheet.GetFirstChild<SheetData>();


            uint rowIndex = 1;
            uint ColIndex = 1;
            foreach (List<string> listLine in theList)
            {
                ColIndex = 1;
                newRow = new Row();
                newRow.RowIndex = rowIndex;
                sheetData.Append(newRow);

                foreach (string theLine in listLine)
                {
                    
                    int numericValue;
                    // Text that parses as an int becomes a numeric cell; anything else, including
                    // "1.5" or empty text, goes to the shared string table.
                    if (int.TryParse(theLine, out numericValue))
                    {
                        newCell = new Cell();
                        newCell.CellReference = ColumnNameFromIndex(ColIndex) + rowIndex.ToString();
                        // Inserting before null appends the cell, so cells stay in column order.
                        newRow.InsertBefore(newCell, null);
                        newCell.CellValue = new CellValue(theLine);
                        newCell.DataType = new EnumValue<CellValues>(CellValues.Number);
                    }
                    else
                    {
                        // Each text cell appends a new item even if the same text already exists,
                        // so its index is simply the counter's current value.
                        shareStringPart.SharedStringTable.AppendChild(new SharedStringItem(new Text(theLine)));
                        newCell = new Cell();
                        newCell.CellReference = ColumnNameFromIndex(ColIndex) + rowIndex.ToString();
                        newRow.InsertBefore(newCell, null);
                        newCell.CellValue = new CellValue(SharedStringIndex.ToString());
                        newCell.DataType = new EnumValue<CellValues>(CellValues.SharedString);
                        SharedStringIndex++;
                    }
                    ColIndex++;
                }

                rowIndex++;
            }
            shareStringPart.SharedStringTable.Save();
            wsp1.Worksheet.Save();
        }

        /// <summary>
        /// Converts a 1-based column number to letters. For 28, 27 % 26 = 1 gives "B", then (28 -
        /// 1) / 26 = 1 gives "A", so the result is "AB". 26 gives "Z", and 0 gives an empty string.
        /// </summary>
        public static string ColumnNameFromIndex(uint columnIndex)
        {
            uint dividend = 0;
            string columnName = "";
            while (columnIndex != 0)
            {
                dividend = (columnIndex - 1) % 26;
                columnName = ( System.Convert.ToChar(65 + dividend)).ToString() + columnName;
                columnIndex = (columnIndex - dividend) / 26;
            }

            return columnName;
        }
    }
}
