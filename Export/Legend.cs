/*
 * Builds a symbol legend as a new block definition in the active AutoCAD drawing and has the user
 * place it, and later updates the description text and the typical-floors note inside legends
 * already in model space. InsertLegend checks for the two input files. CreateLegendBlock then
 * creates a block seeded with the legend DWG's model space and fills it with symbol references,
 * notes read from the text file, a floor-count note and a wipeout. The layout is passed between
 * steps through static fields: AddNotes sets mostTopLeftPoint, typFloorNotePoint and
 * mostBottomRightPoint, and AddTypicalNote and AddWipeout read them, so AddSymbols, AddNotes,
 * AddTypicalNote and AddWipeout must run in that order. Description MText and the floor note carry
 * extended data, which is how ToggleSymbolDescriptions and UpdateTypicalFloorNote pick them out of
 * any block whose reference name contains "Symbol_Legend".
 */
namespace Export
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Application = Autodesk.AutoCAD.ApplicationServices.Application;
    using Autodesk.AutoCAD.Colors;
    using BelneNia;

    internal class Legend
    {
        /// <summary>
        /// Expression-bodied, so each access builds a new FileInfo and the Exists checks in
        /// InsertLegend see the file's current state rather than a cached one.
        /// </summary>
        static FileInfo legendFile => new FileInfo(@"c:\quavavan_software\legend.dwg");
        static FileInfo notesFile => new FileInfo(@"c:\quavavan_software\notes.txt");
        static FileInfo legendFileToInsert = new FileInfo(@"c:\quavavan_software\legendToInsert.dwg");
        /// <summary>
        /// Holds ObjectId.Null until CreateLegendBlock sets it, before any legend text is created;
        /// every DBText and MText built here takes its style from it.
        /// </summary>
        static Autodesk.AutoCAD.DatabaseServices.ObjectId quavavanStandardTextStyleId = ObjectId.Null;
        /// <summary>
        /// Drawing units. The symbol name text uses this height, and each description uses 0.85 of
        /// it (about 5.74).
        /// </summary>
        static double symbolTextHeight = 6.75;
        /// <summary>
        /// Numbered note lines use this height; the NOTES: title and the floor note use 1.25 times
        /// it, which is 11.25.
        /// </summary>
        static double noteTextHeight = 9;

        /// <summary>
        /// AddNotes sets these three points and later steps read them, so their values are valid
        /// only after AddNotes has run within the same CreateLegendBlock call.
        /// </summary>
        static Point3d mostTopLeftPoint;
        static Point3d mostBottomRightPoint;
        static Point3d typFloorNotePoint;

        static Autodesk.AutoCAD.DatabaseServices.ObjectId textStyleId = ObjectId.Null;
        /// <summary>
        /// Both files are checked before anything is changed, so a missing file leaves the drawing
        /// untouched. The block is built first and then inserted with the INSERT command on layer
        /// 0, and its descriptions are then forced visible.
        /// </summary>
        public static void InsertLegend(Drawing drawing)
        {
            // verify that the required files exist...
            if (!notesFile.Exists)
            {
                torlelinExport.ShowMessage("Could not find the Notes.txt file.\n\nProgram Canceled");
                return;
            }
            if (!legendFile.Exists)
            {
                torlelinExport.ShowMessage("Could not find the Legend.dwg file.\n\nProgram Canceled");
                return;
            }

            // create the temporary legend block
            string legendBlockName = CreateLegendBlock(drawing, "Symbol_Legend", legendFile, notesFile);

            // The insertion uses the active document, which is also the database CreateLegendBlock
            // wrote into.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Autodesk.AutoCAD.DatabaseServices.ObjectId blockId = ObjectId.Null;
            // inser the legend
            using (Transaction transaction = doc.Database.TransactionManager.StartTransaction())
            {
                // This transaction only reads the layer table to get the id of layer "0", so it is
                // disposed without a commit.
                LayerTable lt = (LayerTable)transaction.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                blockId = lt["0"];
            }
            // The current layer is saved so the reference can be inserted on layer 0 and the
            // user's layer restored afterwards, even if the command throws.
            var previousLayerId = doc.Database.Clayer;
            try
            {
                doc.Database.Clayer = blockId;
                // Each "\" pauses for user input: first the insertion point, then the rotation
                // after the X and Y scale factors are both given as 1.
                doc.Editor.Command("_.insert", legendBlockName, @"\", "1", "1", @"\");
            }
            catch { }
            finally
            {
                doc.Database.Clayer = previousLayerId;
            }
            // forceOn moves every tagged description onto the new reference's layer, taking it off
            // the hidden system layer it was created on so it shows right after insertion.
            ToggleSymbolDescriptions(doc.Database, true);
        }

        /// <summary>
        /// Flips each tagged description MText between the hidden system layer and the layer of the
        /// reference that uses the block; with forceOn it always moves the text to the reference's
        /// layer. The change is made in the block definition, so every reference to that definition
        /// is affected, and REGENALL redraws them.
        /// </summary>
        public static void ToggleSymbolDescriptions(Autodesk.AutoCAD.DatabaseServices.Database db, bool forceOn = false)
        {
            // The layer is resolved before the transaction starts; its id is both the target and
            // the test for the toggle.
            ObjectId systemLayerId = Styles.Styles.AddHiddenSystemLayer(db);
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                List<LegendBlock> legends = GetLegends(trans, db);
                // When no legend reference exists, the method returns before committing and before
                // REGENALL.
                if (legends == null || legends.Count < 1)
                    return;

                foreach (LegendBlock legend in legends)
                {
                    if (legend.Btr == null || legend.LayerId == ObjectId.Null)
                        continue;

                    foreach (ObjectId id in legend.Btr)
                    {
                        // Checking the class name on the ObjectId avoids opening every entity in
                        // the block just to test its type.
                        if (id.ObjectClass.Name != "AcDbMText")
                            continue;

                        MText text = trans.GetObject(id, OpenMode.ForRead) as MText;
                        // Only MText tagged by AddXData has extended data here; other MText copied
                        // in from the legend DWG is left alone, as long as it carries no extended
                        // data of its own.
                        if (text.XData == null)
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(text.Contents))
                        {
                            continue;
                        }

                        // The text is opened for read and upgraded only once it passes the
                        // filters, then downgraded after its layer is set.
                        text.UpgradeOpen();
                        if (forceOn)
                        {
                            text.LayerId = legend.LayerId;
                        }
                        else
                        {
                            // Text that is currently hidden goes back to the reference's layer,
                            // and visible text is hidden. Each text is tested on its own, so texts
                            // that start on different layers swap with each other.
                            if (text.LayerId == systemLayerId)
                            {
                                text.LayerId = legend.LayerId;
                            }
                            else
                            {
                                text.LayerId = systemLayerId;
                            }
                        }
                        text.DowngradeOpen();
                    }
                }

                trans.Commit();
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Block references are not redrawn when only their definition changes, so a full
            // regeneration is run after the commit.
            doc.Editor.Command("REGENALL");
        }


        /// <summary>
        /// Sets the floor note in each legend definition. For example, 12 gives "Typical Floors:
        /// 12", and 0 or a negative number clears the text. The text is cleared rather than erased
        /// so that a later call can still find and refill it.
        /// </summary>
        public static void UpdateTypicalFloorNote(int numberOfFloors)
        {
            Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                List<LegendBlock> legends = GetLegends(trans, db);
                if (legends == null || legends.Count < 1)
                    return;

                foreach (LegendBlock legend in legends)
                {
                    if (legend.Btr == null || legend.LayerId == ObjectId.Null)
                        continue;

                    foreach (ObjectId id in legend.Btr)
                    {
                        // The floor note is the only single-line text that AddXData tags, so the
                        // class filter together with the extended-data test narrows the search to
                        // it.
                        if (id.ObjectClass.Name != "AcDbText")
                            continue;

                        DBText text = trans.GetObject(id, OpenMode.ForRead) as DBText;
                        if (text.XData == null)
                        {
                            continue;
                        }
                        // An empty string is accepted as well as any text starting with "TYPICAL
                        // FLOORS" in any case, so a note cleared by a floor count below 1 is still
                        // matched later.
                        if (!string.IsNullOrEmpty(text.TextString) && !text.TextString.ToUpper().StartsWith("TYPICAL FLOORS"))
                        {
                            continue;
                        }
                        text.UpgradeOpen();
                        if (numberOfFloors<1)
                            text.TextString = "";
                        else
                            text.TextString = "Typical Floors: " + numberOfFloors.ToString();
                        text.DowngradeOpen();
                        // The break leaves only the inner loop, so at most one text is changed per
                        // legend before the next legend is searched.
                        break;
                    }
                }

                trans.Commit();
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc.Editor.Command("REGENALL");
        }
        /// <summary>
        /// Collects every model-space block reference whose name contains "Symbol_Legend", pairing
        /// the referenced definition with the reference's layer. The substring test also matches
        /// the underscore-prefixed names that CreateLegendBtr makes, such as "_Symbol_Legend".
        /// </summary>
        private static List<LegendBlock> GetLegends(Transaction trans, Database db)
        {
            List<LegendBlock> legends = new List<LegendBlock>();
            BlockTable btab = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)trans.GetObject(btab[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            foreach (ObjectId id in ms)
            {
                if (id.ObjectClass.Name != "AcDbBlockReference")
                    continue;

                BlockReference br = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                if (!br.Name.Contains("Symbol_Legend"))
                    continue;

                ObjectId btrId;
                // A dynamic block reference can point at an anonymous definition, so
                // DynamicBlockTableRecord is used to reach the definition that holds the tagged
                // text.
                if (br.IsDynamicBlock)
                    btrId = br.DynamicBlockTableRecord;
                else
                    btrId = br.BlockTableRecord;

                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                legends.Add(new LegendBlock() { Btr = btr, LayerId = br.LayerId });
            }

            return legends;
        }
        /// <summary>
        /// The floor count comes from the drawing's USERI3 variable. A value below 1 leaves an
        /// empty string that UpdateTypicalFloorNote can fill later. The note is tagged with
        /// extended data so that method can find it again.
        /// </summary>
        private static void AddTypicalNote(Transaction trans, Database db, BlockTableRecord btr)
        {
            int numberOfFloors = db.Useri3;

            DBText text = new DBText();
            text.TextStyleId = quavavanStandardTextStyleId;
            text.HorizontalMode = TextHorizontalMode.TextLeft;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            
            // With middle-left justification the alignment point sets where the text sits, so both
            // points are set to the same location that AddNotes computed.
            text.Position = typFloorNotePoint;
            text.AlignmentPoint = typFloorNotePoint;
            text.Height = noteTextHeight * 1.25;
            // ByBlock colour makes the text take the colour of the block reference it is shown
            // through; every entity built here uses it.
            text.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            if (numberOfFloors < 1)
                text.TextString = "";
            else
                text.TextString = "Typical Floors: " + numberOfFloors.ToString();
            AddXData(trans, db, text);
            btr.AppendEntity(text);
            trans.AddNewlyCreatedDBObject(text, true);

        }

        /// <summary>
        /// Extended data can only be attached under a registered application name, so the name is
        /// added to the RegApp table the first time. The tag is that name followed by the 16-bit
        /// integer 100.
        /// </summary>
        private static void AddXData(Transaction trans, Database db, DBText text)
        {
            string regAppName = "SydeTia";
            RegAppTable regAppTable = (RegAppTable)trans.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!regAppTable.Has(regAppName))
            {
                regAppTable.UpgradeOpen();
                RegAppTableRecord regAppTableRecord = new RegAppTableRecord();
                regAppTableRecord.Name = regAppName;
                regAppTable.Add(regAppTableRecord);
                trans.AddNewlyCreatedDBObject(regAppTableRecord, true);
            }
            Autodesk.AutoCAD.DatabaseServices.ResultBuffer rb = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.ExtendedDataRegAppName, regAppName),
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.ExtendedDataInteger16, 100)
           );
            text.XData = rb;
        }
        /// <summary>
        /// Same tag as the DBText overload, applied to description MText, which
        /// ToggleSymbolDescriptions later detects by the presence of extended data.
        /// </summary>
        private static void AddXData(Transaction trans, Database db, MText text)
        {
            string regAppName = "SydeTia";
            RegAppTable regAppTable = (RegAppTable)trans.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (!regAppTable.Has(regAppName))
            {
                regAppTable.UpgradeOpen();
                RegAppTableRecord regAppTableRecord = new RegAppTableRecord();
                regAppTableRecord.Name = regAppName;
                regAppTable.Add(regAppTableRecord);
                trans.AddNewlyCreatedDBObject(regAppTableRecord, true);
            }
            Autodesk.AutoCAD.DatabaseServices.ResultBuffer rb = new Autodesk.AutoCAD.DatabaseServices.ResultBuffer(
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.ExtendedDataRegAppName, regAppName),
               new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)DxfCode.ExtendedDataInteger16, 100)
           );
            text.XData = rb;
        }
        /// <summary>
        /// Returns the name actually given to the new block, which may differ from blockName. The
        /// hidden layer and text style are set up before the build transaction because the symbols
        /// and text created inside it use both.
        /// </summary>
        private static string CreateLegendBlock(Drawing drawing, string blockName, FileInfo legendFile, FileInfo notesFile)
        {
            DocumentCollection dm = Application.DocumentManager;
            Document doc = dm.MdiActiveDocument;
            Database curDb = doc.Database;

            // create the layer for the descriptions
            ObjectId systemLayerId = Styles.Styles.AddHiddenSystemLayer(curDb);

            // create the block that will hold the legend
            ObjectId btrId = CreateLegendBtr(curDb, blockName);

            // setup the text style
            quavavanStandardTextStyleId = Styles.Styles.AddSetTextStyles(curDb);
            string legendBlockName;
            // construct the legend in the block
            using (Transaction trans = curDb.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                btr.UpgradeOpen();
                // The name is read back because CreateLegendBtr may have prefixed underscores to
                // avoid a clash.
                legendBlockName = btr.Name;
                // Only the first header found in the block is used; its Location and TotalWidth
                // set the origin and width of the whole layout.
                List<Header> headers = Header.GetChartHeaders(trans, btr, "*HLG*");

                // AddSymbols returns the left end of the line just below the last symbol row,
                // which is where AddNotes starts the notes box.
                Point3d givenNotePnt = AddSymbols(trans, curDb, btr, systemLayerId, drawing.Symbols, headers[0]);
                AddNotes(trans, btr, drawing.Symbols, headers[0], notesFile, givenNotePnt);
                AddTypicalNote(trans, curDb, btr);
                AddWipeout(trans, curDb, btr);
                btr.DowngradeOpen();
                trans.Commit();
            }

            // the wipeout and its border must be sent to the bottom of the draw order queue.
            using (Transaction trans = curDb.TransactionManager.StartTransaction())
            {
                // A separate transaction runs after the first commit and moves the first wipeout
                // found in the committed block to the bottom of the block's draw order.
                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForWrite))
                {
                    foreach (ObjectId id in btr)
                    {
                        if (id.ObjectClass.Name != "AcDbWipeout")
                            continue;

                        using (DrawOrderTable draw = (DrawOrderTable)trans.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite))
                        {
                            ObjectIdCollection ids = new ObjectIdCollection();
                            ids.Add(id);
                            draw.MoveToBottom(ids);
                        }
                        break;
                    }
                }
                trans.Commit();
            }
            return legendBlockName;
        }

        /// <summary>
        /// Creates an empty block named blockName, adding underscores while the name is taken
        /// ("Symbol_Legend", then "_Symbol_Legend", then "__Symbol_Legend"). It then copies
        /// everything in the legend DWG's model space into that block and returns the block's id.
        /// </summary>
        private static ObjectId CreateLegendBtr(Database curDb, string blockName)
        {
            ObjectId btrId = ObjectId.Null;
            using (Transaction trans = curDb.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(curDb.BlockTableId, OpenMode.ForRead);
                bt.UpgradeOpen();

                while (bt.Has(blockName))
                {
                    blockName = "_" + blockName;
                }

                BlockTableRecord btr = new BlockTableRecord();
                btr.Name = blockName;
                btrId = bt.Add(btr);
                trans.AddNewlyCreatedDBObject(btr, true);

                trans.Commit();
            }

            // The legend DWG is read into a side database that has no document, so it is never
            // opened in the editor.
            using (Database db = new Database(false, true))
            {
                db.ReadDwgFile(legendFile.FullName, FileShare.Read, true, "");

                ObjectIdCollection ids = new ObjectIdCollection();
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    foreach (ObjectId id in ms)
                        ids.Add(id);
                }
                // DuplicateRecordCloning.Ignore keeps the current drawing's own layers, styles and
                // blocks when the legend file has records with the same names.
                db.WblockCloneObjects(ids, btrId, new IdMapping(), DuplicateRecordCloning.Ignore, false);

            }

            return btrId;
        }

        /// <summary>
        /// Lays out one block reference per symbol, with its "(count) name" label and any
        /// description, in up to three columns under the header. It returns the point at the
        /// header's X and the lowest row Y, from which AddNotes draws the notes box. With no
        /// symbols it returns the header location.
        /// </summary>
        private static Point3d AddSymbols(Transaction trans, Database db, BlockTableRecord btr, ObjectId systemLayerId, List<Symbol> symbols, Header header)
        {
            if (symbols.Count() < 1)
                return header.Location;

            double minY = 0;

            // first sort the symbols by name
            List<string> names = new List<string>();
            foreach (Symbol symbol in symbols)
            {
                names.Add(symbol.Name);
            }
            // Names are sorted with the default string comparer, and symbols are then gathered in
            // that order by matching names.
            names.Sort();

            List<Symbol> sortedSymbols = new List<Symbol>();
            foreach (string name in names)
            {
                foreach (Symbol symbol in symbols)
                {
                    if (symbol.Name == name)
                        sortedSymbols.Add(symbol);
                }
            }

            // the first layout option is to have the symbols in 1, 2, or 3 columns
            List<int> counts = new List<int>();
            // 12 or fewer symbols go in one column. 13 to 24 go in two, with the extra one first
            // (17 gives 9 and 8). More than 24 go in three, with remainders filling the first
            // columns (26 gives 9, 9 and 8).
            if (symbols.Count() <= 12)
            {
                counts.Add(symbols.Count());
            }
            else if (symbols.Count() <= 24)
            {
                int val1 = symbols.Count() / 2;
                int remainder = symbols.Count() % 2;
                int add2 = 0;
                if (remainder > 0)
                    add2 = 1;
                counts.Add(val1 + add2);
                counts.Add(val1);
            }
            else
            {
                int val1 = symbols.Count() / 3;
                int remainder = symbols.Count() % 3;
                int add2 = 0;
                if (remainder > 0)
                    add2 = 1;
                int add3 = 0;
                if (remainder > 1)
                    add3 = 1;
                counts.Add(val1 + add2);
                counts.Add(val1 + add3);
                counts.Add(val1);
            }

            // For example, with TotalWidth 600 at X 0, colWidth is 200 × 0.95 = 190 and the centre
            // is 300 − 30 = 270. Three columns then start at X 80, 270 and 460.
            double colWidth = header.TotalWidth / 3.0;
            Point3d pnt = new Point3d(header.Location.X + header.TotalWidth / 2.0, header.Location.Y, 0);
            pnt = new Point3d(pnt.X - (header.TotalWidth * 0.05), pnt.Y, 0);
            colWidth = colWidth * 0.95;
            Point3d startPnt;
            if (counts.Count() == 1)
                startPnt = pnt;
            else if (counts.Count == 2)
                startPnt = new Point3d(pnt.X - (colWidth / 2.0), pnt.Y, 0);
            else if (counts.Count == 3)
                startPnt = new Point3d(pnt.X - (colWidth), pnt.Y, 0);
            else if (counts.Count == 4)
                startPnt = new Point3d(pnt.X - (colWidth * 1.5), pnt.Y, 0);
            else
                startPnt = pnt;

            Point3d symbolPnt = new Point3d(0, 0, 0);
            Point3d descPnt = new Point3d(0, 0, 0);

            int symbolCount = 0;

            double distToDesc = 40;
            double distToNextSymbol = 65;
            double distToNextCol = 50;
            foreach (int count in counts)
            {
                // Each column starts one row step (65) below the header. The symbol is placed 50
                // left of the row point, and its label 40 to the right of the symbol.
                symbolPnt = new Point3d(startPnt.X, startPnt.Y - distToNextSymbol, 0);
                for (int i = 0; i < count && symbolCount < sortedSymbols.Count(); i++)
                {
                    Symbol symbol = sortedSymbols[symbolCount];
                    descPnt = new Point3d(symbolPnt.X - distToNextCol, symbolPnt.Y, 0);
                    BlockReference brSymbol = new BlockReference(descPnt, symbol.btrId);
                    brSymbol.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                    btr.AppendEntity(brSymbol);
                    trans.AddNewlyCreatedDBObject(brSymbol, true);

                    // build the descriptive name
                    DBText textName = new DBText();
                    textName.TextStyleId = quavavanStandardTextStyleId;
                    textName.Position = new Point3d(descPnt.X + distToDesc, descPnt.Y, 0.0);
                    textName.Height = symbolTextHeight;
                    // The "Symbol_" prefix is dropped for display, so a symbol named
                    // "Symbol_Valve" with count 3 is labelled "(3) Valve".
                    string displayName = symbol.Name.StartsWith("Symbol_") ? symbol.Name.Substring("Symbol_".Length) : symbol.Name;
                    textName.TextString = "(" + symbol.count.ToString() + ") " + displayName;
                    textName.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                    btr.AppendEntity(textName);
                    trans.AddNewlyCreatedDBObject(textName, true);

                    if (!string.IsNullOrEmpty(symbol.Description))
                    {
                        MText text = new MText();
                        // Descriptions start on the hidden system layer; ToggleSymbolDescriptions
                        // or InsertLegend's forceOn call moves them to a visible layer.
                        text.LayerId = systemLayerId;
                        text.Width = colWidth * 0.7;
                        text.TextStyleId = quavavanStandardTextStyleId;
                        // The description sits 1.5 label heights (about 10.1) below the label and
                        // wraps at 70 percent of the column width.
                        text.Location = new Point3d(textName.Position.X, textName.Position.Y - (textName.Height * 1.5), 0.0);
                        text.TextHeight = textName.Height * 0.85;
                        text.Contents = symbol.Description;
                        text.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                        AddXData(trans, db, text);
                        btr.AppendEntity(text);
                        trans.AddNewlyCreatedDBObject(text, true);
                    }

                    symbolPnt = new Point3d(symbolPnt.X, symbolPnt.Y - distToNextSymbol, 0);

                    // minY starts at 0 and follows the row point, which is always one step below
                    // the last symbol placed. With 12 symbols in one column and the header at Y 0,
                    // it ends at −845.
                    if (symbolPnt.Y < minY)
                        minY = symbolPnt.Y;

                    symbolCount++;
                }
                startPnt = new Point3d(startPnt.X + colWidth, startPnt.Y, 0);
            }

            return new Point3d(header.Location.X, minY, 0);
        }

        /// <summary>
        /// Builds a closed wipeout rectangle between the two corner fields. The first point is
        /// repeated as the fifth to close the boundary. The wipeout is moved to the bottom of the
        /// block's draw order so the legend lines and text draw over it.
        /// </summary>
        private static void AddWipeout(Transaction trans, Database db, BlockTableRecord btr)
        {
            // create the wipeout
            Point2d p1 = new Point2d(mostTopLeftPoint.X, mostTopLeftPoint.Y);
            Point2d p2 = new Point2d(mostBottomRightPoint.X, mostBottomRightPoint.Y);
            Point2dCollection points = new Point2dCollection(5);
            points.Add(p1);

            points.Add(new Point2d(p2.X, p1.Y));
            points.Add(p2);
            points.Add(new Point2d(p1.X, p2.Y));
            points.Add(p1);


            Wipeout wOut = new Wipeout();
            wOut.SetDatabaseDefaults(db);
            wOut.SetFrom(points, new Vector3d(0, 0, 0.1));

            ObjectId wOutId = btr.AppendEntity(wOut);
            trans.AddNewlyCreatedDBObject(wOut, true);

            ObjectIdCollection ids = new ObjectIdCollection();
            ids.Add(wOutId);
            DrawOrderTable DrawOrderTbl = (DrawOrderTable)trans.GetObject(btr.DrawOrderTableId, OpenMode.ForWrite);
            DrawOrderTbl.MoveToBottom(ids);
        }

        /// <summary>
        /// Draws the NOTES: title, then each note whose families match a symbol's tab name or
        /// "ALL", then the lines that frame the legend. It also sets the static corner points that
        /// AddWipeout and AddTypicalNote use.
        /// </summary>
        private static Point3d AddNotes(Transaction trans, Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr, List<Symbol> symbols, Header header, FileInfo notesFile, Point3d givenNotePnt)
        {
            // build the list of tabs from the symbols
            List<string> tabNames = GetTabNames(symbols);

            // load the notes text file
            List<Note> notes = GetNotes(notesFile);

            // get a point to start the notes, below the symbols
            double betweenLineDist = 15;
            double betweenNoteDist = 32;
            double distFromEdge = 15.0;
            // The wipeout's top-left corner is fixed at the block origin rather than taken from
            // the header.
            mostTopLeftPoint = new Point3d(0.0, 0, 0.0);
            // The floor note goes 150 in from the header's right edge and 35 above its location
            // point.
            typFloorNotePoint = new Point3d(header.Location.X + (header.TotalWidth - 150.0), header.Location.Y + 35.0, 0);

            DBText text;
            // The title is set 15 in from the box's left edge and 32 below the line that divides
            // the symbols from the notes.
            Point3d pnt = new Point3d(givenNotePnt.X + distFromEdge, givenNotePnt.Y - betweenNoteDist, 0);

            // add the title
            text = new DBText();
            text.TextStyleId = quavavanStandardTextStyleId;
            text.Position = new Point3d(pnt.X, pnt.Y, 0.0);
            text.Height = noteTextHeight * 1.25;
            text.TextString = "NOTES:";
            text.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(text);
            trans.AddNewlyCreatedDBObject(text, true);

            pnt = new Point3d(pnt.X, pnt.Y - betweenNoteDist, 0);
            int noteCount = 1;
            bool isFirstLine = true;
            string lineName = "";

            foreach (Note note in notes)
            {
                if (!memberOf(tabNames, note.Families))
                    continue;

                isFirstLine = true;
                foreach (string line in note.Lines)
                {
                    if (isFirstLine)
                    {
                        // Only notes that are drawn are numbered. Numbers below 10 get a leading
                        // space so the periods line up (" 3. " and "12. "), and continuation lines
                        // use six spaces instead.
                        if (noteCount < 10)
                            lineName = " " + noteCount.ToString() + ". ";
                        else
                            lineName = noteCount.ToString() + ". ";
                    }
                    else
                    {
                        lineName = "      ";
                    }

                    text = new DBText();
                    text.TextStyleId = quavavanStandardTextStyleId;
                    text.Position = new Point3d(pnt.X, pnt.Y, 0.0);
                    text.Height = noteTextHeight;
                    text.TextString = lineName + line;
                    text.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                    btr.AppendEntity(text);
                    trans.AddNewlyCreatedDBObject(text, true);
                    pnt = new Point3d(pnt.X, pnt.Y - betweenLineDist, 0);
                    isFirstLine = false;
                }
                // Lines are 15 apart. After a note, a further 17 is added so that the next note
                // starts 32 below the last line. For example, a two-line note at Y −100 has its
                // lines at −100 and −115, and the next note starts at −147.
                pnt = new Point3d(pnt.X, pnt.Y - (betweenNoteDist - betweenLineDist), 0);
                noteCount += 1;
            }

            // create the bounding box
            Point3d btmLeft = new Point3d(givenNotePnt.X, pnt.Y, 0.0);
            Point3d start = givenNotePnt;
            Point3d end = new Point3d(givenNotePnt.X, btmLeft.Y, 0);
            Autodesk.AutoCAD.DatabaseServices.Line line1 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line1.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line1);
            trans.AddNewlyCreatedDBObject(line1, true);

            start = givenNotePnt;
            // This segment runs from the divider up to the header location, extending the left
            // edge beside the symbol area.
            end = header.Location;
            Autodesk.AutoCAD.DatabaseServices.Line line2 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line2.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line2);
            trans.AddNewlyCreatedDBObject(line2, true);

            start = new Point3d(givenNotePnt.X + header.TotalWidth, givenNotePnt.Y, 0);
            end = new Point3d(givenNotePnt.X + header.TotalWidth, btmLeft.Y, 0);
            Autodesk.AutoCAD.DatabaseServices.Line line3 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line3.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line3);
            trans.AddNewlyCreatedDBObject(line3, true);
            // The bottom-right corner of the notes box becomes the wipeout's opposite corner.
            mostBottomRightPoint = end;

            start = new Point3d(givenNotePnt.X + header.TotalWidth, givenNotePnt.Y, 0);
            end = new Point3d(header.Location.X + header.TotalWidth, header.Location.Y, 0);
            Autodesk.AutoCAD.DatabaseServices.Line line5 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line5.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line5);
            trans.AddNewlyCreatedDBObject(line5, true);

            start = new Point3d(givenNotePnt.X, btmLeft.Y, 0);
            end = new Point3d(givenNotePnt.X + header.TotalWidth, btmLeft.Y, 0);
            Autodesk.AutoCAD.DatabaseServices.Line line4 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line4.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line4);
            trans.AddNewlyCreatedDBObject(line4, true);

            // This line is the divider between the symbol area and the notes.
            start = givenNotePnt;
            end = new Point3d(givenNotePnt.X + header.TotalWidth, givenNotePnt.Y, 0);
            Autodesk.AutoCAD.DatabaseServices.Line line6 = new Autodesk.AutoCAD.DatabaseServices.Line(start, end);
            line6.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            btr.AppendEntity(line6);
            trans.AddNewlyCreatedDBObject(line6, true);

            return btmLeft;
        }

        /// <summary>
        /// Splits the notes file into groups. A line starting with "-- " begins a new group and is
        /// kept as that group's first line, and blank lines are dropped. For example, "-- A", "x",
        /// "", "-- B", "y" gives ["-- A","x"] and ["-- B","y"]. Lines before the first marker form
        /// a group of their own, and the last group is added after the loop.
        /// </summary>
        internal static List<Note> GetNotes(FileInfo notesFile)
        {
            var objReader = new StreamReader(notesFile.FullName);
            string line;
            List<List<string>> notesLines = new List<List<string>>();
            List<string> noteLines = new List<string>();

            while ((line = objReader.ReadLine()) != null)
            {
                if (line.StartsWith("-- "))
                {
                    if (noteLines.Count > 0)
                        notesLines.Add(noteLines);
                    noteLines = new List<string>();
                }
                if (!string.IsNullOrWhiteSpace(line))
                    noteLines.Add(line);
            }
            notesLines.Add(noteLines);
            objReader.Close();

            List<Note> notes = new List<Note>();
            foreach (List<string> lines in notesLines)
                notes.Add(new Note(lines));

            return notes;
        }

        /// <summary>
        /// Collects each symbol's tab name once, compared with case-sensitive list lookup.
        /// </summary>
        private static List<string> GetTabNames(List<Symbol> symbols)
        {
            List<string> tabNames = new List<string>();

            foreach (Symbol symbol in symbols)
            {
                if (!tabNames.Contains(symbol.tabName))
                    tabNames.Add(symbol.tabName);
            }

            return tabNames;
        }
        /// <summary>
        /// True when any family of the note is "ALL" or equals a symbol tab name, ignoring case. A
        /// note with no families never matches, and when no symbols are given only "ALL" notes
        /// match.
        /// </summary>
        private static bool memberOf(List<string> tabNames, List<string> noteTabs)
        {
            foreach (string noteTab in noteTabs)
            {
                if (noteTab.ToUpper() == "ALL")
                    return true;

                foreach (string tabName in tabNames)
                    if (tabName.ToUpper() == noteTab.ToUpper())
                        return true;
            }

            return false;
        }
    }
}
