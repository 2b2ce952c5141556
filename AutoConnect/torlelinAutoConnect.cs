/*
 * Adds AutoCAD commands that draw connection arcs between picked block symbols, trace the chain of
 * symbols joined to each port of a device, and number and export module blocks. Each command
 * wrapper calls a worker that takes the active document and runs PreCheck, which creates the
 * shared connection folder. Connections need a linetype and a layer, which come from files in that
 * folder, one .lin and one .txt of layer and colour for each type, and the arc is then drawn into
 * model space. DefaultConnections.txt stores a chosen linetype for each ordered pair of symbol
 * names so later picks skip the selector. A counter stored in the drawing under one key connects
 * the next-number command to the Lisp numbering function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

using SydeTiaExtension;
using SydeTia = SydeTiaExtension;

using CAD_APP = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

using Hubbell;
using static LantaTix.Base;

namespace AutoConnect
{
    /// <summary>
    /// Holds only static members, so all state lives in the drawing, the connection folder on disk,
    /// or the Symbol objects passed between calls.
    /// </summary>
    public class torlelinAutoConnect : LantaTix.Base
    {
        /// <summary>
        /// Shared folder for the connection type files (NAME.lin and NAME.txt) and for
        /// DefaultConnections.txt; PreCheck creates it when it is missing.
        /// </summary>
        internal static String ConnectionFolder = @"C:\ProgramData\SydeTia\HubbellSoftware\Connections\";
        /// <summary>
        /// Field separator in DefaultConnections.txt lines and in the rows fed to SetTabs.
        /// Regex.Split is used on it, and it contains no regex metacharacters, so it splits as
        /// plain text.
        /// </summary>
        internal static String Delimiter = "<----<>---->";

        #region Connection Commands
        /// <summary>
        /// The six standard-connection commands differ only in the linetype name and the colour
        /// index string they pass on. Each catches any exception and logs it under its own command
        /// name, so a failure ends the command without an unhandled error reaching AutoCAD.
        /// </summary>
        [CommandMethod("Hubbell_StandardConnection_LNV")]
        public static void Hubbell_StandardConnection_LNV()
        {
            try
            {
                // The colour string is later parsed as a colour index, both for the arc and for
                // the layer if the layer has to be created.
                _Hubbell_StandardConnection("LNV", "1");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_LNV");
            }
        }

        [CommandMethod("Hubbell_StandardConnection_LVLNV")]
        public static void Hubbell_StandardConnection_LVLNV()
        {
            try
            {
                _Hubbell_StandardConnection("LV-LNV", "5");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_LVLNV");
            }
        }

        [CommandMethod("Hubbell_StandardConnection_FXBUS")]
        public static void Hubbell_StandardConnection_FXBUS()
        {
            try
            {
                _Hubbell_StandardConnection("FX BUS", "5");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_FXBUS");
            }
        }

        [CommandMethod("Hubbell_StandardConnection_NXNetwork")]
        public static void Hubbell_StandardConnection_NXNetwork()
        {
            try
            {
                _Hubbell_StandardConnection("NX Network", "6");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_NXNetwork");
            }
        }

        [CommandMethod("Hubbell_StandardConnection_LV")]
        public static void Hubbell_StandardConnection_LV()
        {
            try
            {
                _Hubbell_StandardConnection("LV", "4");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_LV");
            }
        }

        [CommandMethod("Hubbell_StandardConnection_CAT5")]
        public static void Hubbell_StandardConnection_CAT5()
        {
            try
            {
                _Hubbell_StandardConnection("CAT5", "3");
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_StandardConnection_CAT5");
            }
        }

        /// <summary>
        /// Lets the user pick symbols one after another and joins each new pick to the one before
        /// it, until a pick is cancelled or a connection fails. Curves are gathered once before the
        /// loop, so arcs drawn during this run are not in the list given to the symbol lookup.
        /// </summary>
        public static void _Hubbell_StandardConnection(string connectionType, string color)
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            if (!PreCheck(doc)) { return; }

            List<Curve> allCurves = GetAllCurves(doc.Database);
            // The first pick only sets the start of the chain; nothing is drawn until a second
            // symbol is picked.
            Symbol SymbolOne = SelectSymbol(doc, allCurves);
            int symbolIndex = 1;

            while (SymbolOne != null)
            {
                Symbol SymbolTwo = SelectSymbol(doc, allCurves);

                if (SymbolTwo == null) { break; }

                // All standard connections go on the MileZo layer, the same layer GetAllCurves
                // filters on. symbolIndex is post-incremented, so the first connection passes 1,
                // the second 2, and so on; it becomes the two-digit prefix written by
                // UpdateSymbolWithPortInfo.
                bool isSuccessful = MakeStandardConnection(doc, SymbolOne, SymbolTwo, connectionType, color, "MileZo", symbolIndex++);
                if (!isSuccessful) break;

                // Reusing the same object keeps the PreviousSymbol links set in
                // MakeStandardConnection, and GetPortSymbol walks those links back to the symbol
                // that carries the port.
                SymbolOne = SymbolTwo;
            }
        }
        #endregion


        [CommandMethod("Hubbell_AutoConnect")]
        public static void Hubbell_AutoConnect()
        {
            try
            {
                _Hubbell_AutoConnect();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_AutoConnect");
            }
        }

        /// <summary>
        /// Same pick-and-chain loop as the standard command, but the linetype is found by
        /// MakeConnection from stored defaults or the selector dialog, and no curve list is passed
        /// to SelectSymbol.
        /// </summary>
        public static void _Hubbell_AutoConnect()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            if (!PreCheck(doc)) { return; }

            Symbol SymbolOne = SelectSymbol(doc);

            while (SymbolOne != null)
            {
                Symbol SymbolTwo = SelectSymbol(doc);

                if (SymbolTwo == null) { break; }

                bool isSuccessful = MakeConnection(doc, SymbolOne, SymbolTwo);
                if (!isSuccessful) break;

                SymbolOne = SymbolTwo;
            }
        }

        [CommandMethod("Hubbell_ConnectionManager")]
        public static void Hubbell_ConnectionManager()
        {
            try
            {
                _Hubbell_ConnectionManager();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_ConnectionManager");
            }
        }

        /// <summary>
        /// Opens the connection manager dialog, which calls itself again after each add or delete
        /// action.
        /// </summary>
        public static void _Hubbell_ConnectionManager()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            if (!PreCheck(doc)) { return; }


            ConnectionManager(doc);
        }

        [CommandMethod("Hubbell_DeviceTable")]
        public static void Hubbell_DeviceTable()
        {
            try
            {
                _Hubbell_DeviceTable();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_DeviceTable");
            }
        }

        /// <summary>
        /// Builds a CSV that lists, for each port of a picked device, every symbol reached by
        /// following connection curves away from that port.
        /// </summary>
        public static void _Hubbell_DeviceTable()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            if (!PreCheck(doc)) { return; }

            List<Curve> allCurves = GetAllCurves(doc.Database);
            Symbol SymbolWithPorts = SelectSymbolForTable(doc, allCurves);

            if (SymbolWithPorts == null) return;
            // A symbol without ports cannot give a table, so the user is asked again until a
            // symbol with at least one port is picked or the prompt is cancelled.
            while (SymbolWithPorts.Ports.Count < 1)
            {
                SymbolWithPorts = SelectSymbolForTable(doc, allCurves);

                if (SymbolWithPorts == null) return;
            }

            if (SymbolWithPorts == null) return;
            if (!SymbolWithPorts.Ports.Any(p => p.HasConnection)) { ShowMessage("No connection line found"); return; }

            // Candidate symbols are only block references in the current space whose definition
            // name contains the fixed marker checked in GetAllSymbols.
            List<Symbol> allSymbols = GetAllSymbols(doc.Database);
            foreach (Port port in SymbolWithPorts.Ports)
            {
                if (!port.HasConnection) { continue; }

                // The first symbol is one whose extents contain either end of the port's curve.
                // The picked device is skipped, so the far end of the curve is what matches.
                Symbol symbol = FindConnectedSymbol(port, SymbolWithPorts, allSymbols);
                if (symbol == null) { continue; }
                port.ConnectSymbols.Add(symbol);

                //need to check if devices are connected
                Tuple<Symbol, Curve> nextSymbol = FindNextConnectedSymbol(port.ConnectedCurve, symbol, allCurves, allSymbols);
                // If following the curve leads straight back to the picked device, the flow is
                // treated as invalid and the whole command stops without writing a file.
                if (nextSymbol != null && nextSymbol.Item1.IsSame(SymbolWithPorts)) { ShowWarning("Bad connection flow"); return; }

                // Each step hops from the last found symbol over another curve touching its
                // extents to the next symbol. The chain ends when no further curve or symbol is
                // found, and any return to the picked device aborts the command.
                while (nextSymbol != null)
                {
                    port.ConnectSymbols.Add(nextSymbol.Item1);
                    nextSymbol = FindNextConnectedSymbol(nextSymbol.Item2, nextSymbol.Item1, allCurves, allSymbols);
                    if (nextSymbol != null && nextSymbol.Item1.IsSame(SymbolWithPorts)) { ShowWarning("Bad connection flow"); return; }
                }
            }

            if (!SymbolWithPorts.Ports.Any(p => p.ConnectSymbols.Count > 0)) { ShowMessage("No connection symbols found"); return; }

            List<String> csvLines = new List<string>();
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (Port port in SymbolWithPorts.Ports)
                {
                    // A port with no name gives an empty first column instead of the text "null".
                    String portLine = port.Name == null ? "" : port.Name;
                    foreach (Symbol symbol in port.ConnectSymbols)
                    {
                        BlockReference blkRef = trans.GetObject(symbol.BlockReferenceId, OpenMode.ForRead) as BlockReference;
                        // Reads the attribute tagged "*", the same tag UpdateSymbolWithPortInfo
                        // writes as "NN : port name".
                        string value = blkRef.AttGetValue(trans, "*");

                        // Example row: port "P1" reaching symbols A then B, with values v1 and v2,
                        // becomes "P1,A : v1,B : v2"; ports without connections give a row holding
                        // just the name.
                        portLine += "," + symbol.Name + " : " + value;
                    }

                    csvLines.Add(portLine);
                }

                trans.Commit();
            }

            // The output path comes from the drawing's file through two helpers; the second is
            // used so an existing CSV is not simply reused.
            FileInfo excelFile = doc.FullNameWithNewExt(".csv");
            excelFile = excelFile.AddIndexToExistingFile();
            File.WriteAllLines(excelFile.FullName, csvLines);
            OpenExcelFile(excelFile);

        }

        #region Set First Number
        [CommandMethod("Hubbell_SetNextAutoNumber")]
        public static void Hubbell_SetNextAutoNumber()
        {
            try
            {
                _Hubbell_SetNextAutoNumber();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_SetNextAutoNumber");
            }

        }

        /// <summary>
        /// Name under which the last used module number is stored in the drawing database. It is
        /// written by the next-number command and by Hubbell_AutoNumberLast, and read by
        /// Hubbell_AutoNumberLast.
        /// </summary>
        private static readonly string key = "HubbleLastValueForModule";
        /// <summary>
        /// Stores one less than the number entered, because Hubbell_AutoNumberLast increments
        /// before writing. Entering 100 stores 99, so the next numbered block gets 100.
        /// </summary>
        public static void _Hubbell_SetNextAutoNumber()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;

            PromptIntegerOptions prmpt = new PromptIntegerOptions("");
            prmpt.Message = "\n Enter Next Number: ";
            // Zero and negatives are refused at the prompt, so value is always at least 1 here.
            prmpt.AllowZero = false;
            prmpt.AllowNegative = false;

            var result = doc.Editor.GetInteger(prmpt);
            if (result.Status != PromptStatus.OK) return;

            var value = result.Value;
            if (value > 0) value--;

            doc.Database.AddNodValue(key, value);

        }
        #endregion

        #region Reset Module Sequence
        [CommandMethod("Hubbell_ResetSequence")]
        public static void Hubbell_ResetSequence()
        {
            try
            {
                _Hubbell_ResetSequence();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_ResetSequence");
            }
        }

        /// <summary>
        /// Renumbers every module in the current space into a gapless run that starts at the
        /// smallest existing Number. Example: modules numbered 5, 9 and 7 are sorted to 5, 7, 9 and
        /// rewritten as 5, 6, 7.
        /// </summary>
        public static void _Hubbell_ResetSequence()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            List<Module> allModules = GetAllModules(db);
            // With no modules there is nothing to renumber and no message is shown.
            if (allModules.Count < 1) return;

            int currentNumber = allModules.First().Number;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                foreach (Module module in allModules)
                {
                    BlockReference blkRef = trans.GetObject(module.BlockReferenceId, OpenMode.ForRead) as BlockReference;

                    blkRef.AttUpdate(trans, "AUTONUMBER_MODULE_NUMBER", (currentNumber++).ToString());
                }
                trans.Commit();
            }

            // The regen refreshes the drawing so the changed attribute text shows at once.
            doc.Editor.Command("Regen");
            ShowMessage("All Done");
        }
        #endregion

        #region Export Modules
        [CommandMethod("Hubbell_ExportModules")]
        public static void Hubbell_ExportModules()
        {
            try
            {
                _Hubbell_ExportModules();
            }
            catch (Exception ex)
            {
                LantaTix.Base.ErrorLog(ex, "Hubbell_ExportModules");
            }
        }

        /// <summary>
        /// Writes one CSV row per module, "ModuleNumber,Location,SerialNumber", in the order
        /// GetAllModules sorts them. With no modules an empty file is still written and offered for
        /// opening.
        /// </summary>
        public static void _Hubbell_ExportModules()
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            List<Module> allModules = GetAllModules(db);

            List<string> csvFormat = new List<string>();
            foreach (Module module in allModules)
            {
                csvFormat.Add($"{module.ModuleNumber},{module.Location},{module.SerialNumber}");
            }

            FileInfo excelFile = doc.FullNameWithNewExt(".csv");
            excelFile = excelFile.AddIndexToExistingFile();
            File.WriteAllLines(excelFile.FullName, csvFormat);
            OpenExcelFile(excelFile);
        }
        #endregion

        #region List Methods
        /// <summary>
        /// Collects block references in the current space whose name contains the fixed marker and
        /// reads their number, location and serial attributes into Module objects. The transaction
        /// is only read from.
        /// </summary>
        private static List<Module> GetAllModules(Database db)
        {
            List<Module> modules = new List<Module>();

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord layout = trans.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;

                foreach (ObjectId objId in layout)
                {
                    // Checking the class name on the ObjectId first avoids opening every entity in
                    // the space.
                    if (objId.ObjectClass.Name != "AcDbBlockReference") { continue; }
                    BlockReference blkRef = trans.GetObject(objId, OpenMode.ForRead) as BlockReference;
                    if (!blkRef.Name.Contains("Hubbell__")) { continue; }

                    Module module = new Module();
                    module.BlockReferenceId = blkRef.Id;
                    module.ModuleNumber = blkRef.AttGetValue(trans, "AUTONUMBER_MODULE_NUMBER");
                    module.Location = blkRef.AttGetValue(trans, "LOCATION");
                    module.SerialNumber = blkRef.AttGetValue(trans, "SERIAL_NUMBER");

                    modules.Add(module);
                }
            }

            // The sort key is Module.Number, so both the renumbering and the export follow that
            // order, not drawing order.
            modules = modules.OrderBy(m => m.Number).ToList();
            return modules;
        }
        #endregion

        #region Lisp Functions
        /// <summary>
        /// Lisp-callable numbering step for the most recently created entity. It writes the next
        /// counter value into attributes whose tag starts with AUTONUMBER and then saves that value
        /// as the new counter.
        /// </summary>
        [LispFunction("Hubbell_AutoNumberLast")]
        public static void Hubbell_AutoNumberLast(ResultBuffer args)
        {
            Document doc = CAD_APP.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;

            // Counter read before any check. The early returns below leave it unchanged, so a
            // value is used up only when a matching block is numbered.
            int value = db.GetIntNodValue(key);

            PromptSelectionResult res = doc.Editor.SelectLast();
            if (res.Status != PromptStatus.OK) return;
            if (res.Value == null || res.Value.Count == 0) return;
            if (res.Value[0].ObjectId.ObjectClass.Name != "AcDbBlockReference") return;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockReference blkRef = (BlockReference)trans.GetObject(res.Value[0].ObjectId, OpenMode.ForRead);
                // Leaving here skips the save at the end, so the stored counter does not advance
                // for blocks without the marker in their name.
                if (!blkRef.Name.Contains("Hubbell__")) return;

                // Pre-increment: a stored 99 writes "100", and 100 is then saved for the next
                // call.
                blkRef.AttUpdateStartsWith(trans, "AUTONUMBER", (++value).ToString());

                trans.Commit();
            }

            db.AddNodValue(key, value);

            CAD_APP.DocumentManager.MdiActiveDocument.Editor.Command("Regen");
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Inserts the block definition named by blockId on layer 0 through the INSERT command. The
        /// previous current layer is always restored in finally, and errors from the command are
        /// swallowed.
        /// </summary>
        public static void InsertTable(Document doc, ObjectId blockId)
        {
            if (!blockId.IsValid && !blockId.IsErased) return;
            string blockName = "";
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                blockName = (trans.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord).Name;
            }

            ObjectId layerId = ObjectId.Null;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                LayerTable lt = trans.GetObject(doc.Database.LayerTableId, OpenMode.ForRead) as LayerTable;
                layerId = lt["0"];
            }

            ObjectId layerPrev = doc.Database.Clayer;
            try
            {
                doc.Database.Clayer = layerId;

                // "\\" pauses for the user to pick the insertion point; the two "1" answers and
                // the final empty string answer the prompts that follow.
                doc.Editor.Command("_.insert", blockName, "\\", "1", "1", "");
            }
            catch { }
            finally
            {
                doc.Database.Clayer = layerPrev;
            }
        }

        /// <summary>
        /// Finds the curve leaving currentSymbol other than the one just followed, and the symbol
        /// at its other end. The curve just followed is skipped only when its start and end points
        /// both lie within 0.1875 of currentCurve's in the same direction. Among several matching
        /// curves, the last one in the list wins.
        /// </summary>
        private static Tuple<Symbol, Curve> FindNextConnectedSymbol(Curve currentCurve, Symbol currentSymbol, List<Curve> allConnections, List<Symbol> allSymbols)
        {
            Curve nextCurve = null;
            foreach (Curve connection in allConnections)
            {
                if (connection.StartPoint.IsClose(currentCurve.StartPoint, 0.1875) && connection.EndPoint.IsClose(currentCurve.EndPoint, 0.1875)) { continue; }

                if (IsPointInsideExtents(connection.StartPoint, currentSymbol.Extents) || IsPointInsideExtents(connection.EndPoint, currentSymbol.Extents))
                {
                    nextCurve = connection;
                }
            }
            if (nextCurve == null) return null;

            // The first symbol, other than the current one, whose extents contain either end of
            // the chosen curve is returned together with that curve, so the caller can continue
            // from both.
            foreach (Symbol symbol in allSymbols)
            {
                if (currentSymbol.IsSame(symbol)) { continue; }

                if (IsPointInsideExtents(nextCurve.StartPoint, symbol.Extents) || IsPointInsideExtents(nextCurve.EndPoint, symbol.Extents))
                {
                    return new Tuple<Symbol, Curve>(symbol, nextCurve);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first symbol other than the device whose extents contain either end of the
        /// port's connected curve, or null when none does.
        /// </summary>
        private static Symbol FindConnectedSymbol(Port port, Symbol symbolWithPorts, List<Symbol> allSymbols)
        {
            foreach (Symbol symbol in allSymbols)
            {
                if (symbolWithPorts.IsSame(symbol)) { continue; }

                if (IsPointInsideExtents(port.ConnectedCurve.StartPoint, symbol.Extents) || IsPointInsideExtents(port.ConnectedCurve.EndPoint, symbol.Extents))
                {
                    return symbol;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a table with a Port column of width 10 followed by one Device column of width 20
        /// per slot, with as many slots as the port with the most connected symbols. ports must not
        /// be empty, since Max throws on an empty sequence.
        /// </summary>
        private static SydeTiaTable.GTable GetTable(Database db, string deviceName, List<Port> ports)
        {
            SydeTiaTable.GTable table = new SydeTiaTable.GTable();

            // Example: ports with 2 and 3 connected symbols give maxConnections 3, so the table
            // has 4 columns.
            int maxConnections = ports.Max(p => p.ConnectSymbols.Count);

            SydeTiaTable.GSettings settings = new SydeTiaTable.GSettings(db);
            settings.BlockName = deviceName == null ? "" : deviceName;
            settings.TextHeight = 1;

            settings.ShowHeaderRow = true;
            settings.HeaderOnTop = true;

            settings.ShowTitleRow = true;
            settings.TitleOnTop = true;

            settings.BorderLineColor = 2;
            settings.DataLineColor = 3;
            table.Settings = settings;

            //column 0 wid:10 - centered
            TextHorizontalMode centered = TextHorizontalMode.TextMid;
            table.Columns.Add(new SydeTiaTable.GColumn(10, centered));

            //columns 1 -> total device count
            for (int i = 0; i < maxConnections; i++)
            {
                table.Columns.Add(new SydeTiaTable.GColumn(20, centered));
            }

            //Add header row
            SydeTiaTable.GRow header = new SydeTiaTable.GRow(2);
            header.ColorIndex = 3;
            header.IsMText = true;
            header.Cells.Add(new SydeTiaTable.GCell(@"Port"));
            for (int i = 0; i < maxConnections; i++) //add cells for each device
            {
                header.Cells.Add(new SydeTiaTable.GCell(@"Device"));
            }

            table.HeaderRow = header;


            //Add Data Rows
            foreach (Port device in ports)
            {
                SydeTiaTable.GRow dataRow = new SydeTiaTable.GRow(1.5);
                dataRow.ColorIndex = 3;
                dataRow.Cells.Add(new SydeTiaTable.GCell(device.Name));
                for (int i = 0; i < maxConnections; i++)
                {
                    // Shorter ports are padded with "-" so every data row has the same cell count
                    // as the header; in the example above the first port's last cell is "-".
                    if (device.ConnectSymbols.Count > i)
                        dataRow.Cells.Add(new SydeTiaTable.GCell(device.ConnectSymbols[i].Name));
                    else
                        dataRow.Cells.Add(new SydeTiaTable.GCell(@"-"));
                }

                table.DataRows.Add(dataRow);
            }

            //add title row
            SydeTiaTable.GRow title = new SydeTiaTable.GRow(2);
            title.ColorIndex = 3;
            title.Cells.Add(new SydeTiaTable.GCell(deviceName == null ? "" : deviceName));
            for (int i = 0; i < maxConnections; i++) //add cells for each device
            {
                title.Cells.Add(new SydeTiaTable.GCell(true));
            }

            table.TitleRow = title;

            return table;
        }
        #endregion

        #region Connection Manager
        /// <summary>
        /// Shows the manager dialog and acts on its reply, which is a command word optionally
        /// followed by ';'-separated fields. After each action it calls itself to show the dialog
        /// again. A reply matching none of the command words ends the loop.
        /// </summary>
        public static void ConnectionManager(Document doc)
        {
            List<String> types = ConnectionTypes_GetAllWithMeta();
            List<string> defaults = DefaultConnection_GetAll();


            string response = FormController.ConnectionManagerDialog(types, defaults);
            // Replies are matched by upper-cased prefix, so field values after the command word
            // may be in any case.
            if (response.ToUpper().StartsWith("ADD_LINETYPE_TO_CONNECTION_MANAGER"))
            {
                string add_connection_response = FormController.AddConnectionToConnectionManager();
                if (add_connection_response.ToUpper().StartsWith("BACK_TO_CONNECTION_MANAGER"))
                {
                    ConnectionManager(doc);
                }
                else if (add_connection_response.ToUpper().StartsWith("ADD_CONNECTION_TO_CONNECTION_MANAGER"))
                {
                    // Expected layout: command word;name;layer;colour. Fewer than four fields
                    // cannot create a type.
                    string[] values = add_connection_response.Split(';');
                    if (values == null || values.Count() < 4)
                    {
                        ShowWarning("Could not create connection type");
                        ConnectionManager(doc);
                        return;
                    }

                    // Creates the .lin and .txt files if missing; the dialog returns only when the
                    // .lin file really exists on disk.
                    string makeFile = ConnectionTypes_GetMakeFiles(values[1], values[2], values[3]);
                    if (String.IsNullOrEmpty(makeFile)) { ConnectionManager(doc); return; }
                    if (!File.Exists(makeFile)) { ConnectionManager(doc); return; }

                    // Loads the new linetype into the drawing now so it can be used at once; a
                    // Null id means the load failed.
                    ObjectId lineTypeId = GetConnectionLineId(doc, values[1]);
                    if (lineTypeId == ObjectId.Null) { ShowWarning("Could not load custom line file"); ConnectionManager(doc); return; }

                    ConnectionManager(doc);
                }

            }
            else if (response.ToUpper().StartsWith("DELETE_LINETYPE_FROM_CONNECTION_MANAGER"))
            {
                string[] values = response.Split(';');
                if (values == null || values.Count() < 2) { ShowMessage("Could not delete select linetype"); ConnectionManager(doc); return; }

                if (String.IsNullOrEmpty(values[1])) { ConnectionManager(doc); return; }

                // The selected row is in the padded, tab-separated layout SetTabs builds, so the
                // type name is the text before the first tab with trailing padding removed.
                string name = values[1].Split('\t')[0].TrimEnd(' ');
                ConnectionTypes_Delete(name);

                ConnectionManager(doc);
            }
            else if (response.ToUpper().StartsWith("DELETE_DEFAULT_CONNECTION_FROM_CONNECTION_MANAGER"))
            {
                string[] values = response.Split(';');
                if (values == null || values.Count() < 2) { ShowMessage("Could not delete select linetype"); ConnectionManager(doc); return; }

                if (String.IsNullOrEmpty(values[1])) { ConnectionManager(doc); return; }

                string name = values[1].Split('\t')[0].TrimEnd(' ');
                // The whole tab-separated row is passed, and DefaultConnections_Delete splits it
                // back into its three fields.
                DefaultConnections_Delete(values[1]);

                ConnectionManager(doc);
            }
        }
        #endregion

        #region Connections

        #region Standard Connection
        /// <summary>
        /// Draws one standard connection and links the two symbols. When the port-carrying symbol
        /// earlier in the chain has an auto-populating port, it writes the numbered port name onto
        /// symbolTwo. Returns false, ending the caller's loop, if the linetype or the layer cannot
        /// be obtained.
        /// </summary>
        private static bool MakeStandardConnection(Document doc, Symbol symbolOne, Symbol symbolTwo, string connectionType, string colorStr, string layerName, int symbolIndex)
        {
            // layerName and colour are passed so that, if the linetype files have to be created,
            // the .txt file records this layer and colour.
            ObjectId lineTypeId = GetConnectionLineId(doc, connectionType, layerName, colorStr);
            if (lineTypeId == ObjectId.Null) { return false; }

            ObjectId layerId = GetConnectionLayerId(doc, layerName, colorStr);
            if (layerId == ObjectId.Null) { return false; }

            ConnectSymbols(doc.Database, symbolOne.Position, symbolTwo.Position, lineTypeId, layerId, colorStr);

            symbolOne.NextSymbol = symbolTwo;
            symbolTwo.PreviousSymbol = symbolOne;

            // Uses symbolTwo itself if it has a selected port, otherwise the nearest earlier
            // symbol in the chain that has one.
            Symbol portSymbol = GetPortSymbol(symbolTwo);
            if (portSymbol != null && portSymbol.SelectedPort.IsAutoPopulate)
            {
                UpdateSymbolWithPortInfo(doc.Database, portSymbol, symbolTwo, symbolIndex);
            }
            return true;
        }

        /// <summary>
        /// Walks the PreviousSymbol links toward the start of the chain and returns the first
        /// symbol with a SelectedPort, or null if the start is reached without one.
        /// </summary>
        private static Symbol GetPortSymbol(Symbol symbol)
        {
            if (symbol.SelectedPort != null ) return symbol;
            if(symbol.PreviousSymbol != null) return GetPortSymbol(symbol.PreviousSymbol);

            return null;
        }

        /// <summary>
        /// Writes "NN : port symbol name" into every attribute whose tag is "*" on the given block;
        /// symbolIndex 3 gives "03 : " followed by the name. Each attribute is opened for read and
        /// upgraded only when its tag matches.
        /// </summary>
        private static void UpdateSymbolWithPortInfo(Database db, Symbol portSymbol, Symbol symbol, int symbolIndex)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                using (BlockReference blockRef = trans.GetObject(symbol.BlockReferenceId, OpenMode.ForWrite) as BlockReference)
                {
                    foreach (ObjectId attId in blockRef.AttributeCollection)
                    {
                        DBObject obj = trans.GetObject(attId, OpenMode.ForRead);
                        AttributeReference attRef = obj as AttributeReference;
                        if (attRef != null)
                        {
                            if (attRef.Tag.ToUpper() == "*")
                            {
                                attRef.UpgradeOpen();
                                attRef.TextString = symbolIndex.ToString("00") + " : " + portSymbol.Name;
                                attRef.DowngradeOpen();
                            }
                        }
                    }
                }

                trans.Commit();
            }
        }
        #endregion

        #region Normal Connection
        /// <summary>
        /// Draws a connection using a stored default for the ordered pair of symbol names, or asks
        /// the user through the selector dialog and can save the answer as a new default. Returns
        /// false when the user cancels or no usable linetype is found.
        /// </summary>
        private static bool MakeConnection(Document doc, Symbol symbolOne, Symbol symbolTwo)
        {
            String connectionType = DefaultConnection_Get(symbolOne.Name, symbolTwo.Name);
            bool setAsDefault = false;

            if (String.IsNullOrEmpty(connectionType))
            {
                string resp = FormController.ConnectionSelector(symbolOne.Name, symbolTwo.Name, ConnectionTypes_GetAll());
                if (String.IsNullOrEmpty(resp))
                {
                    return false;
                }

                // This reply sends the user to the connection manager, for example to add a type,
                // and then re-shows the selector with the refreshed type list, until a real choice
                // or a cancel.
                while (resp.ToUpper() == "RESTART_CONNECTION_SELECTOR")
                {
                    ConnectionManager(doc);
                    resp = FormController.ConnectionSelector(symbolOne.Name, symbolTwo.Name, ConnectionTypes_GetAll());
                    if (String.IsNullOrEmpty(resp))
                    {
                        return false;
                    }
                }


                // The selector reply is "linetype;TRUE|FALSE", the second field meaning the choice
                // should be saved as a default for this pair.
                string[] values = resp.Split(';');
                if (values == null || values.Count() < 2) { ShowMessage("Could not add connection"); return false; }
                connectionType = values[0];
                setAsDefault = values[1].ToUpper() == "TRUE";
            }

            if (String.IsNullOrEmpty(connectionType))
            {
                return false;
            }

            ObjectId lineTypeId = GetConnectionLineId(doc, connectionType);
            // Layer and colour come from the type's .txt file, or "Current" and "ByLayer" when it
            // is missing or too short.
            List<string> metaData = ConnectionTypes_GetMeta(connectionType);

            string layername = metaData[0];
            string colorName = metaData[1];

            ObjectId layerId = GetConnectionLayerId(doc, layername, colorName);

            if (lineTypeId == ObjectId.Null) { return false; }

            ConnectSymbols(doc.Database, symbolOne.Position, symbolTwo.Position, lineTypeId, layerId, colorName);

            if (setAsDefault)
            {
                // Saved after the arc is drawn, so a default is stored only for a connection that
                // was actually made.
                DefaultConnections_Add(symbolOne, symbolTwo, connectionType);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Adds one arc between the two insertion points to model space. "BYLAYER", or any colour
        /// text that does not parse as an integer, becomes index 256.
        /// </summary>
        private static void ConnectSymbols(Database db, Point3d pnt1, Point3d pnt2, ObjectId linetypeId, ObjectId layerId, string colorStr)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead); //Open block table for read
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead); //Open default block for read

                btr.UpgradeOpen(); //Open block for write
                int colorIndex = 0;
                if (colorStr.ToUpper() == "BYLAYER")
                {
                    colorIndex = 256;
                }
                else
                {
                    try
                    {
                        colorIndex = Convert.ToInt32(colorStr);
                    }
                    catch
                    {
                        colorIndex = 256;
                    }
                }

                Arc arc = GetArc(pnt1, pnt2, layerId, linetypeId, colorIndex);

                btr.AppendEntity(arc);
                trans.AddNewlyCreatedDBObject(arc, true);

                btr.DowngradeOpen();
                trans.Commit();
            }
        }
        /// <summary>
        /// Returns the point dDist from pPt in direction dAng, with the angle in radians.
        /// </summary>
        private static Point2d PolarPoints(Point2d pPt, double dAng, double dDist)
        {
            return new Point2d(pPt.X + dDist * Math.Cos(dAng), pPt.Y + dDist * Math.Sin(dAng));
        }
        /// <summary>
        /// Builds an almost straight arc from start to end by bulging its midpoint 0.01 to one
        /// side. The points are first ordered by X so the bulge side does not depend on which
        /// symbol was picked first. Example: (10,0) to (0,0) is swapped to (0,0) to (10,0), and the
        /// middle point becomes (5,-0.01), giving an arc of radius about 1250.
        /// </summary>
        private static Arc GetArc(Point3d startPoint, Point3d endPoint, ObjectId layerId, ObjectId ltypeId, int colorIndex, double ltScale = 1)
        {
            Point2d p1 = new Point2d(startPoint.X, startPoint.Y);
            Point2d p3 = new Point2d(endPoint.X, endPoint.Y);

            if (p1.X > p3.X)
            {
                Point2d hold = p3;
                p3 = p1;
                p1 = hold;
            }


            double distance = p1.GetDistanceTo(p3);
            double angle = p1.GetVectorTo(p3).Angle;
            double angleD = angle * 180 / Math.PI;
            Point2d p2 = PolarPoints(p1, angle, distance / 2.0);

            double R1 = 0.01;


            // Perpendicular obtained by turning 90 degrees clockwise from the chord direction, so
            // for left-to-right points the bulge lies below the chord.
            double A = angle - Math.PI / 2.0;

            Point2d pnt_2 = PolarPoints(p2, A, R1);

            Point3d point2 = new Point3d(pnt_2.X, pnt_2.Y, 0);


            CircularArc3d tempCirclArc = new CircularArc3d(new Point3d(p1.X, p1.Y, 0), point2, new Point3d(p3.X, p3.Y, 0));
            Arc newArc = null;


            // Get the center, normal aand start angle of the arc
            Point3d centerPr = tempCirclArc.Center;
            Vector3d normalPr = tempCirclArc.Normal;
            Vector3d refVecPr = tempCirclArc.ReferenceVector;

            // Create a plane containing the arc
            Plane pl = new Plane(centerPr, normalPr);

            // CircularArc3d angles are measured from its own reference vector, while Arc measures
            // from the plane's x axis; adding the reference vector's angle on the plane makes the
            // two agree.
            double ang = refVecPr.AngleOnPlane(pl);
            // Create a 3D Arc
            newArc = new Arc(centerPr, normalPr, tempCirclArc.Radius,
              tempCirclArc.StartAngle + ang, tempCirclArc.EndAngle + ang);

            newArc.SetDatabaseDefaults();
            newArc.LayerId = layerId;

            // A Null linetype id keeps the database default set above, and a negative colour index
            // leaves the colour unchanged.
            if (ltypeId != ObjectId.Null)
                newArc.LinetypeId = ltypeId;
            newArc.LinetypeScale = ltScale;

            if (!(colorIndex < 0))
                newArc.ColorIndex = colorIndex;

            tempCirclArc.Dispose();

            return newArc;
        }
        #endregion







        #region Document Querying
        /// <summary>
        /// Repeats a single-pick prompt until the picked object gives a symbol through
        /// GetSymbolWithPortsForTable, or until the prompt is cancelled, in which case it returns
        /// null.
        /// </summary>
        private static Symbol SelectSymbolForTable(Document doc, List<Curve> allConnections)
        {
            Symbol symbol = null;
            TypedValue[] filterList = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            PromptSelectionOptions opt = new PromptSelectionOptions()
            {
                MessageForAdding = "\nSelect Symbol with Ports: ",
                MessageForRemoval = "\nSelect Symbol with Ports: ",
                SingleOnly = true,
                SinglePickInSpace = false
            };

            while (true)
            {
                PromptSelectionResult selectionRes = doc.Editor.GetSelection(opt);
                if (selectionRes.Status != PromptStatus.OK) { break; }

                symbol = Symbol.GetSymbolWithPortsForTable(doc, selectionRes.Value[0].ObjectId, allConnections);
                if (symbol == null) { continue; }
                break;
            }

            return symbol;
        }

        /// <summary>
        /// Same pick loop as SelectSymbolForTable but through Symbol.GetSymbol; allConnections may
        /// be null, as in the auto-connect command.
        /// </summary>
        private static Symbol SelectSymbol(Document doc, List<Curve> allConnections = null)
        {
            Symbol symbol = null;
            TypedValue[] filterList = new TypedValue[] { new TypedValue((int)DxfCode.Start, "INSERT") };
            PromptSelectionOptions opt = new PromptSelectionOptions()
            {
                MessageForAdding = "\nSelect Symbol: ",
                MessageForRemoval = "\nSelect Symbol: ",
                SingleOnly = true,
                SinglePickInSpace = false
            };

            while (true)
            {
                PromptSelectionResult selectionRes = doc.Editor.GetSelection(opt);
                if (selectionRes.Status != PromptStatus.OK) { break; }

                symbol = Symbol.GetSymbol(doc, selectionRes.Value[0].ObjectId, allConnections);
                if (symbol == null) { continue; }
                break;
            }

            return symbol;
        }

        /// <summary>
        /// Returns the layer to draw on. An empty name or "CURRENT" gives the drawing's current
        /// layer. An existing layer is returned unchanged, whatever colour is asked for. A missing
        /// layer is created, and colour text that is not "BYLAYER" and parses as a short becomes
        /// its colour index.
        /// </summary>
        private static ObjectId GetConnectionLayerId(Document doc, string layerName, string color)
        {
            if (string.IsNullOrEmpty(layerName)) { layerName = "CURRENT"; }
            if (string.IsNullOrEmpty(color)) { color = "256"; }
            if (layerName.ToUpper() == "CURRENT")
            {
                return doc.Database.Clayer;
            }

            ObjectId layerId;
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)trans.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                if (lt.Has(layerName))
                {
                    return lt[layerName];
                }

                //need to make it here
                LayerTableRecord newLayer = new LayerTableRecord();
                newLayer.Name = layerName;
                if (color.ToUpper() != "BYLAYER")
                {
                    try
                    {
                        newLayer.Color = Color.FromColorIndex(ColorMethod.ByColor, Convert.ToInt16(color));
                    }
                    catch { }
                }

                //Add the new layer to the layer table
                lt.UpgradeOpen();
                layerId = lt.Add(newLayer);
                trans.AddNewlyCreatedDBObject(newLayer, true);
                lt.DowngradeOpen();

                trans.Commit();
            }
            return layerId;
        }

        /// <summary>
        /// Returns the id of the linetype named after the connection type, in upper case. It is
        /// reused only if it is both in the drawing and backed by a .lin file in the folder.
        /// Otherwise the files are created if needed and the linetype is loaded from the .lin file.
        /// A load error is printed to the command line, and Null is returned if the linetype is
        /// still absent.
        /// </summary>
        private static ObjectId GetConnectionLineId(Document doc, string lineType, string layerName = "Current", string color = "256")
        {

            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                LinetypeTable acLineTypTbl = (LinetypeTable)trans.GetObject(doc.Database.LinetypeTableId, OpenMode.ForRead);
                if (acLineTypTbl.Has(lineType.ToUpper()) && ConnectionType_FileExist(lineType))
                {
                    return acLineTypTbl[lineType.ToUpper()];
                }

                //need to make it here
                string file = ConnectionTypes_GetMakeFiles(lineType, layerName, color);
                try
                {
                    doc.Database.LoadLineTypeFile(lineType.ToUpper(), file);
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage("\n " + ex.Message);
                }

                if (acLineTypTbl.Has(lineType.ToUpper()))
                {
                    ObjectId lineTypeId = acLineTypTbl[lineType.ToUpper()];
                    trans.Commit();
                    return lineTypeId;
                }
                trans.Commit();
            }

            return ObjectId.Null;
        }
        #endregion

        #region Database Querying
        /// <summary>
        /// Collects copies of every circle, arc, line and lightweight polyline in the current space
        /// on the MILEZO layer, compared case-insensitively. These are the curves treated as
        /// connections.
        /// </summary>
        public static List<Curve> GetAllCurves(Database db)
        {
            List<Curve> curves = new List<Curve>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord layout = trans.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                ObjectIdCollection selectedObjectIds = new ObjectIdCollection();

                List<String> curveTypes = new List<String>() { "AcDbCircle", "AcDbArc", "AcDbLine", "AcDbPolyline" };

                foreach (ObjectId objId in layout)
                {
                    if (!curveTypes.Contains(objId.ObjectClass.Name)) continue;

                    Curve curve = trans.GetObject(objId, OpenMode.ForRead) as Curve;
                    if (curve == null) { continue; }
                    if (curve.Layer.ToUpper() != "MILEZO") { continue; }

                    curves.Add((Curve)curve.Clone());
                }
            }

            return curves;
        }

        /// <summary>
        /// Collects a Symbol for every block reference in the current space whose definition name
        /// contains the fixed marker. For a dynamic block the dynamic definition is used, so its
        /// name, not an anonymous one, is checked.
        /// </summary>
        private static List<Symbol> GetAllSymbols(Database db)
        {
            List<Symbol> symbols = new List<Symbol>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord layout = trans.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId objId in layout)
                {
                    if (objId.ObjectClass.Name != "AcDbBlockReference") { continue; }

                    BlockReference bRef = trans.GetObject(objId, OpenMode.ForRead) as BlockReference;
                    BlockTableRecord btr = null;
                    if (bRef.IsDynamicBlock)
                    {
                        btr = (BlockTableRecord)trans.GetObject(bRef.DynamicBlockTableRecord, OpenMode.ForRead);
                    }
                    else
                    {
                        btr = (BlockTableRecord)trans.GetObject(bRef.BlockTableRecord, OpenMode.ForRead);
                    }

                    if (!btr.Name.ToUpper().Contains("-HUBBELL__")) { continue; }
                    symbols.Add(new Symbol(trans, bRef, btr));
                }
            }

            return symbols;
        }
        #endregion

        #region File Utilities
        #region Connection Types
        /// <summary>
        /// Lists connection type names as the .lin file names in the folder, without their
        /// extension.
        /// </summary>
        private static List<String> ConnectionTypes_GetAll()
        {
            DirectoryInfo folder = new DirectoryInfo(ConnectionFolder);
            List<String> types = new List<string>();
            foreach (FileInfo file in folder.GetFiles("*.lin"))
            {
                // GetFiles with a three-letter extension pattern also matches longer extensions
                // that start with it, so the exact extension is checked again here.
                if (file.Extension.ToUpper() != ".LIN") { continue; }
                types.Add(Path.GetFileNameWithoutExtension(file.Name));
            }

            return types;
        }

        /// <summary>
        /// Builds one display row per connection type, "name, layer, colour", each padded to 15
        /// characters and tab-separated by SetTabs. Layer and colour stay empty unless the type's
        /// .txt file has at least two lines.
        /// </summary>
        private static List<String> ConnectionTypes_GetAllWithMeta()
        {
            DirectoryInfo folder = new DirectoryInfo(ConnectionFolder);
            List<String> types = new List<string>();
            foreach (FileInfo file in folder.GetFiles("*.lin"))
            {
                if (file.Extension.ToUpper() != ".LIN") { continue; }

                string name = Path.GetFileNameWithoutExtension(file.Name);
                string layer = "";
                string color = "";

                if (File.Exists(Path.Combine(folder.FullName, name + ".txt")))
                {
                    string[] lines = File.ReadAllLines(Path.Combine(folder.FullName, name + ".txt"));
                    if (lines != null && lines.Length > 1)
                    {
                        layer = lines[0];
                        color = lines[1];
                    }
                }

                List<String> connectionLines = new List<string>();
                connectionLines.Add($@"{name}{Delimiter}{layer}{Delimiter}{color}");

                List<string> rowText = SetTabs(connectionLines, 15);
                if (rowText == null || rowText.Count < 1) { continue; }

                types.Add(rowText.FirstOrDefault());
            }

            return types;
        }

        /// <summary>
        /// Returns the lines of NAME.txt (layer first, then colour) when it has at least two lines;
        /// otherwise returns "Current" and "ByLayer", which GetConnectionLayerId reads as the
        /// current layer and ConnectSymbols as colour 256.
        /// </summary>
        private static List<string> ConnectionTypes_GetMeta(string name)
        {
            name = name.ToUpper();
            DirectoryInfo folder = new DirectoryInfo(ConnectionFolder);
            FileInfo txtFile = new FileInfo(Path.Combine(folder.FullName, name.ToUpper() + ".txt"));
            if (txtFile.Exists)
            {
                var lines = File.ReadAllLines(txtFile.FullName);
                if (lines != null && lines.Count() > 1)
                {
                    return lines.ToList();
                }
            }

            return new List<string>() { "Current", "ByLayer" };
        }

        /// <summary>
        /// Removes the type's .lin and .txt files where present. It always returns true and does
        /// not touch the linetype already loaded in a drawing.
        /// </summary>
        private static bool ConnectionTypes_Delete(string name)
        {
            name = name.ToUpper();
            DirectoryInfo folder = new DirectoryInfo(ConnectionFolder);
            FileInfo linFile = new FileInfo(Path.Combine(folder.FullName, name.ToUpper() + ".lin"));
            FileInfo txtFile = new FileInfo(Path.Combine(folder.FullName, name.ToUpper() + ".txt"));

            if (linFile.Exists)
            {
                linFile.Delete();
            }

            if (txtFile.Exists)
            {
                txtFile.Delete();
            }

            return true;
        }

        private static bool ConnectionType_FileExist(string name)
        {
            return File.Exists(Path.Combine(ConnectionFolder, name.ToUpper() + ".lin"));
        }

        /// <summary>
        /// Makes sure both files for a type exist and returns the .lin path. Existing files are
        /// never overwritten, so a later call with another layer or colour does not change the
        /// stored metadata.
        /// </summary>
        private static string ConnectionTypes_GetMakeFiles(string name, string layer, string color)
        {
            DirectoryInfo folder = new DirectoryInfo(ConnectionFolder);
            FileInfo linFile = new FileInfo(Path.Combine(folder.FullName, name.ToUpper() + ".lin"));
            FileInfo txtFile = new FileInfo(Path.Combine(folder.FullName, name.ToUpper() + ".txt"));

            if (!linFile.Exists)
            {
                List<string> lines = new List<string>();
                // The trailing value in the definition grows with the name: "CAT5" has 4
                // characters, giving 0.4, written as "-0.4".
                double size = name.Length * 0.1;
                lines.Add("*" + name.ToUpper());
                lines.Add($"A,1.13,-0.05,[\"{name}\",STANDARD,s=0.1,x=0.0,y=-0.05,R=0,u=0],-" + size.ToString());

                File.WriteAllLines(linFile.FullName, lines.ToArray());
            }

            if (!txtFile.Exists)
            {
                List<string> lines = new List<string>() { layer, color };

                File.WriteAllLines(txtFile.FullName, lines.ToArray());
            }

            return linFile.FullName;
        }
        #endregion

        #region Default Connections
        /// <summary>
        /// Appends "first&lt;delimiter&gt;second&lt;delimiter&gt;linetype". A repeated pair adds
        /// another line, and DefaultConnection_Get uses whichever comes first in the file.
        /// </summary>
        private static bool DefaultConnections_Add(Symbol one, Symbol two, string lineType)
        {
            FileInfo file = new FileInfo(Path.Combine(ConnectionFolder, "DefaultConnections.txt"));
            List<string> lines = new List<string>();
            lines.Add($@"{one.Name}{Delimiter}{two.Name}{Delimiter}{lineType}");


            File.AppendAllLines(file.FullName, lines.ToArray());
            return true;
        }

        /// <summary>
        /// Takes a padded, tab-separated row, trims the padding from its three fields, and rebuilds
        /// the stored line form. It then rewrites the file without every line equal to it ignoring
        /// case. Rows with fewer than three tab fields change nothing and return false.
        /// </summary>
        private static bool DefaultConnections_Delete(string connection)
        {
            string[] values = connection.Split('\t');
            if (values == null || values.Count() < 3) { return false; }

            string lineToDelete = values[0].TrimEnd(' ') + Delimiter + values[1].TrimEnd(' ') + Delimiter + values[2].TrimEnd(' ');


            FileInfo file = new FileInfo(Path.Combine(ConnectionFolder, "DefaultConnections.txt"));

            var lines = File.ReadAllLines(file.FullName);

            List<String> remain = new List<string>();

            foreach (string line in lines)
            {
                if (lineToDelete.ToUpper() == line.ToUpper()) { continue; }

                remain.Add(line);
            }

            File.WriteAllLines(file.FullName, remain.ToArray());
            return true;
        }

        /// <summary>
        /// Returns the linetype stored for the ordered pair, ignoring case, taking the first
        /// matching line, or "" when there is none or no file exists. A default saved for A then B
        /// does not apply to B then A.
        /// </summary>
        private static string DefaultConnection_Get(string firstSymbolName, string secondSymbolName)
        {
            FileInfo file = new FileInfo(Path.Combine(ConnectionFolder, "DefaultConnections.txt"));
            if (!file.Exists) { return ""; }

            var lines = File.ReadAllLines(file.FullName);

            foreach (string line in lines)
            {
                string[] values = Regex.Split(line, Delimiter);
                if (values.Count() < 3) continue;

                if (values[0].ToUpper() == firstSymbolName.ToUpper() && values[1].ToUpper() == secondSymbolName.ToUpper())
                {
                    return values[2];
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the stored defaults formatted for the dialog, with fields padded to 10
        /// characters, or an empty list when the file is missing or empty.
        /// </summary>
        private static List<string> DefaultConnection_GetAll()
        {
            FileInfo file = new FileInfo(Path.Combine(ConnectionFolder, "DefaultConnections.txt"));
            if (!file.Exists) { return new List<string>(); }

            var lines = File.ReadAllLines(file.FullName);

            if (lines == null || lines.Count() < 1) { return new List<string>(); }

            return SetTabs(lines.ToList(), 10);
        }
        #endregion


        /// <summary>
        /// Turns delimiter-separated lines into tab-separated rows with padded fields. Lines with
        /// fewer than two fields are dropped, and only the first three fields of longer lines are
        /// kept.
        /// </summary>
        private static List<string> SetTabs(List<string> lines, int numberOfChar = 10)
        {
            List<string> rows = new List<string>();
            foreach (string connection in lines)
            {

                string[] values = Regex.Split(connection, Delimiter);
                if (values == null || values.Count() < 2) { continue; }
                else if (values.Count() == 2)
                {
                    rows.Add(SetStringLength(values[0], numberOfChar) + "\t" + SetStringLength(values[1], numberOfChar));
                    continue;
                }



                rows.Add(SetStringLength(values[0], numberOfChar) + "\t" + SetStringLength(values[1], numberOfChar) + "\t" + SetStringLength(values[2], numberOfChar));
            }

            return rows;
        }

        /// <summary>
        /// Pads with spaces up to numberOfChar. Text at least two characters longer than the width
        /// gets one trailing space instead; text exactly one longer is returned unchanged. With
        /// width 10: "ABC" gains 7 spaces, 11 characters stay as they are, 12 characters get one
        /// space.
        /// </summary>
        private static string SetStringLength(string text, int numberOfChar)
        {
            if (text.Length - 1 > numberOfChar)
            {
                return text + " ";
            }

            while (text.Length < numberOfChar)
            {
                text += " ";

            }

            return text;
        }
        #endregion



        /// <summary>
        /// Creates the connection folder when missing. With the shown code it always returns true,
        /// so the callers' early returns never happen.
        /// </summary>
        private static bool PreCheck(Document doc)
        {

            if (!Directory.Exists(ConnectionFolder))
            {
                Directory.CreateDirectory(ConnectionFolder);
            }

            return true;
        }

        /// <summary>
        /// Checks X and Y only, with strict bounds: a point lying exactly on the extents' edge
        /// counts as outside, and Z is ignored.
        /// </summary>
        private static bool IsPointInsideExtents(Point3d point, Extents3d extents)
        {

            return point.X > extents.MinPoint.X && point.X < extents.MaxPoint.X && point.Y > extents.MinPoint.Y && point.Y < extents.MaxPoint.Y;
        }
        /// <summary>
        /// Asks whether to open the written CSV and, on Yes, starts the spreadsheet program with
        /// the quoted path, so paths with spaces stay one argument. Nothing happens if the file is
        /// missing.
        /// </summary>
        public static void OpenExcelFile(FileInfo excelFile)
        {
            if (!excelFile.Exists) return;

            DialogResult res = MessageBox.Show("Would you like to the open the newly create Excel file", "Northwind Automation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (res != DialogResult.Yes) return;

            System.Diagnostics.Process.Start("Excel.exe", "\"" + excelFile.FullName + "\"");
        }
    }
}
