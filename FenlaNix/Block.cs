/*
 * Exports each symbol of the active drawing's symbol charts to its own drawing file, with a bitmap
 * preview beside it, working in batches across repeated calls. ExportBlocks calls SetCharts to
 * load the chart headers into static fields, GetNextChart to pick the chart whose header index
 * equals torlelinFenlaNix.chartIndex, and WBlockAndImageSymbols to export that chart's symbols
 * starting at torlelinFenlaNix.symbolIndex. For each symbol, sub-blocks for range, IR, radio,
 * wipeout and main geometry are nested in one outer block, attributes are added to it, and it is
 * written out with Wblock. The position is kept in torlelinFenlaNix's static chartIndex,
 * symbolIndex and moreSymbols, so a batch cut short by maxSymbolsBlockedInOneSession resumes on
 * the next call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LantaTix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using winMedia = System.Windows.Media;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System.Linq;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Runtime;

namespace FenlaNix
{
    class BuildBlocks
    {
        /// <summary>
        /// These chart fields are rebuilt by SetCharts on every ExportBlocks call, and the single
        /// range, IR and radio charts are passed to every SymbolChart it builds.
        /// </summary>
        static List<SymbolChart> symCharts;
        static RangeChart rangeChart;
        static RangeChart irChart;
        static RangeChart OutsideRadioChart;
        static RangeChart InsideRadioChart;
        static List<Header> rangeHeaders;
        static List<Header> symbolHeaders;
        static List<Header> irHeaders;
        static List<Header> OutsideRadioHeaders;
        static List<Header> InsideRadioHeaders;

        /// <summary>
        /// Returns -1 when the charts are incomplete or no chart header matches chartIndex, 0 once
        /// chartIndex has passed the chart count, and 1 otherwise. With two charts and a matched
        /// chartIndex of 2, GetNextChart raises it to 3, and 3 &gt; 2 gives 0; a matched chartIndex
        /// of 1 becomes 2, which gives 1.
        /// </summary>
        public static int ExportBlocks(DirectoryInfo blocksFolder)
        {            
            Document doc =  Application.DocumentManager.MdiActiveDocument;
            int goodExport = -1;

            Database masterSymDb = doc.Database;
            using (Transaction trans = masterSymDb.TransactionManager.StartTransaction())
            {
                // Returning here leaves the using block, so the transaction is disposed before the
                // export step runs.
                int x = SetCharts(trans, doc);
                if (x < 0)
                    return -1;
            
                // GetNextChart also advances chartIndex, which the check below and the next call
                // both depend on.
                SymbolChart symChart = GetNextChart(symCharts);
                if (symChart == null)
                    return -1;

                // A symbolIndex left at or past this chart's symbol count is reset to 0 before the
                // loop starts.
                if (torlelinFenlaNix.symbolIndex >= symChart.Symbols.Count)
                    torlelinFenlaNix.symbolIndex = 0;

                WBlockAndImageSymbols(trans, masterSymDb, symChart, blocksFolder);
                // When the batch stopped at the cap, the increment made by GetNextChart is undone,
                // so the next call picks the same chart again and continues from symbolIndex.
                if (torlelinFenlaNix.moreSymbols)
                    torlelinFenlaNix.chartIndex--;

                if (torlelinFenlaNix.chartIndex > symCharts.Count)
                    goodExport = 0;
                else
                    goodExport = 1;
            }

            return goodExport;
        }       

        /// <summary>
        /// Matches on each header's Index rather than its list position, increments chartIndex on a
        /// match, and returns null when no header carries the current index.
        /// </summary>
        static SymbolChart GetNextChart(List<SymbolChart> charts)
        {
            foreach(SymbolChart item in charts)
            {
                if (torlelinFenlaNix.chartIndex == item.Header.Index)
                {
                    torlelinFenlaNix.chartIndex++;
                    return item;
                }
            }

            return null;
        }     
        
        /// <summary>
        /// Each header group is found by its wildcard pattern. The method needs at least one symbol
        /// chart, exactly one range chart and one IR chart, and at least one outside and one inside
        /// radio chart. Any other combination prints a message on the command line and returns -1
        /// before any chart is built.
        /// </summary>
        static int SetCharts(Transaction trans, Document doc)
        {
            symCharts = new List<SymbolChart>();

            // Get the headers of all symbol charts, range charts, and ir charts in the ms db
            symbolHeaders = Header.GetChartHeaders(trans, "*HAS*");
            rangeHeaders = Header.GetChartHeaders(trans, "*HAR*");
            irHeaders = Header.GetChartHeaders(trans, "*HAI*");
            OutsideRadioHeaders = Header.GetChartHeaders(trans, "*HAX*");
            InsideRadioHeaders = Header.GetChartHeaders(trans, "*HAY*");

            if (symbolHeaders.Count == 0)
            {
                doc.Editor.WriteMessage("\n No Symbol Charts found!");
                return -1;
            }            
            else if (rangeHeaders.Count == 0 || irHeaders.Count == 0)
            {
                doc.Editor.WriteMessage("\n No Range Chart not found!");
                return -1;
            }
            else if (rangeHeaders.Count > 1 || irHeaders.Count > 1)
            {
                doc.Editor.WriteMessage("\n Too many Range Charts found!");
                return -1;
            }
            else if (OutsideRadioHeaders.Count == 0)
            {
                doc.Editor.WriteMessage("\n No outside radio range chart found!");
                return -1;
            }
            else if (InsideRadioHeaders.Count == 0)
            {
                doc.Editor.WriteMessage("\n No inside radio range chart found!");
                return -1;
            }

            // As just one of each is allowed, set them
            rangeChart = new RangeChart(trans, rangeHeaders[0]);
            irChart = new RangeChart(trans, irHeaders[0]);
            OutsideRadioChart = new RangeChart(trans, OutsideRadioHeaders[0]);
            InsideRadioChart = new RangeChart(trans, InsideRadioHeaders[0]);

            // Build a list of all symbol charts found  
            foreach (Header symHeader in symbolHeaders)
            {
                // Every symbol chart receives the same four range chart instances.
                symCharts.Add(new SymbolChart(trans, symHeader, rangeChart, irChart, OutsideRadioChart, InsideRadioChart));
            }
            return 1;
        }
    
        /// <summary>
        /// Creates the chart folder "NN_Name" and its Images subfolder. The header index is padded
        /// to two digits, so 7 becomes "07_Name" while 12 stays "12_Name". Each exported symbol
        /// then increments symbolIndex and counts toward the session cap.
        /// </summary>
        static void WBlockAndImageSymbols(Transaction trans, Database masterSymDb, SymbolChart symChart, DirectoryInfo blockFolder)
        {            
            //Build folders for blockes and images          
            string index = symChart.Header.Index.ToString();
            if (index.Length < 2)
            {
                index = "0" + index;
            }

            DirectoryInfo symChartFolder = new DirectoryInfo(Path.Combine(blockFolder.FullName, $"{index}_{symChart.Header.Name}"));
            symChartFolder.Create();
            DirectoryInfo imageFolder = new DirectoryInfo(Path.Combine(symChartFolder.FullName, "Images"));
            imageFolder.Create();
            
            // WIPEOUTFRAME 0 turns off the display of wipeout frames, and both variables are set
            // before any preview bitmap is extracted.
            Application.SetSystemVariable("REGENMODE", 1);
            Application.SetSystemVariable("WIPEOUTFRAME", 0);

            int blockCount = 0;
            // Cleared at the start of each batch and set only when the cap stops the loop.
            torlelinFenlaNix.moreSymbols = false;
            using (BlockTable bt = (BlockTable)trans.GetObject(masterSymDb.BlockTableId, OpenMode.ForRead))
            {
                // The table is opened for write because new block records are added to it during
                // the loop.
                bt.UpgradeOpen();
                bool isRadio = false;
                double outRadius= 0;
                double inRadius= 0;

                // The loop drives the shared symbolIndex directly. Null symbols and symbols
                // without Objects fall through to the increment at the bottom and do not count
                // toward the cap.
                while (torlelinFenlaNix.symbolIndex < symChart.Symbols.Count)
                {
                    if (symChart.Symbols[torlelinFenlaNix.symbolIndex] == null)
                    {
                        ;
                    }
                    else if (symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects == null)
                    {
                        ;
                    }
                    else
                    {
                        isRadio = false;
                        outRadius = 0;
                        inRadius = 0;
                        // The name is "Quavavan__Chart__Symbol" with invalid file-name characters
                        // removed, because it serves as both the block name and the stem of the
                        // file names.
                        string symbolName = "Quavavan__" + symChart.Header.Name + "__" + symChart.Symbols[torlelinFenlaNix.symbolIndex].Name;
                        symbolName = CleanFileName(symbolName);

                        // A block name already in the table means the symbol was exported before,
                        // so it is skipped without counting toward the cap.
                        if (bt.Has(symbolName))
                        {
                            torlelinFenlaNix.symbolIndex++;
                            continue;
                        }



                        //Create new block
                        BlockTableRecord symBlock = new BlockTableRecord();
                        symBlock.Name = symbolName;
                        bt.Add(symBlock);
                        trans.AddNewlyCreatedDBObject(symBlock, true);

                        ObjectId symBtrId;
                        // The insertion point for the range, IR and radio references is the range
                        // point measured from the center point. For example, RangePnt (5,2) and
                        // CntPnt (3,1) give (2,1). When the two points are equal it stays at the
                        // origin, and the wipeout and main references always use the origin.
                        Point3d refPosition = new Point3d(0, 0, 0);
                        // Insert range if range exists
                        if (!symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.RangePnt.Equals(symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.CntPnt))
                        {
                            double blkX = symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.RangePnt.X - symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.CntPnt.X;
                            double blkY = symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.RangePnt.Y - symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.CntPnt.Y;
                            refPosition = new Point3d(blkX, blkY, 0);
                        }

                        string rangeBlkName = "";
                        if ((symChart.Symbols[torlelinFenlaNix.symbolIndex].Range != null) && (!string.IsNullOrEmpty(symChart.Symbols[torlelinFenlaNix.symbolIndex].Range.Name)))
                        {
                            rangeBlkName = "Range_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].Range.Name;
                            // CreateBtr returns an existing block of the same name, so symbols
                            // whose range charts share a name also share one range block.
                            symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].Range.Objects, rangeBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].Range.CntPnt);
                            AddRef(trans, symBlock, symBtrId, refPosition);
                        }

                        // Insert IR if IR exists
                        string irBlkName = "";

                        if ((symChart.Symbols[torlelinFenlaNix.symbolIndex].Ir != null) && (!string.IsNullOrEmpty(symChart.Symbols[torlelinFenlaNix.symbolIndex].Ir.Name)))
                        {
                            irBlkName = "IR_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].Ir.Name;
                            symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].Ir.Objects, irBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].Ir.CntPnt);
                            AddRef(trans, symBlock, symBtrId, refPosition);
                        }

                        // Insert OutRadio if OutRadio exists
                        string outRadioBlkName = "";

                        if ((symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio != null) && (!string.IsNullOrEmpty(symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio.Name)))
                        {
                            outRadioBlkName = "OutRadio_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio.Name;
                            // The radius is read from the source objects before cloning, and it is
                            // 0 when the collection holds no circle.
                            outRadius = GetRadiusOfFirstCircleFound(trans, symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio.Objects);
                            symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio.Objects, outRadioBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].OutsideRadio.CntPnt);
                            AddRef(trans, symBlock, symBtrId, refPosition);
                            isRadio = true;
                        }

                        // Insert InRadio if InRadio exists
                        string inRadioBlkName = "";

                        if ((symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio != null) && (!string.IsNullOrEmpty(symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio.Name)))
                        {
                            inRadioBlkName = "InRadio_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio.Name;
                            inRadius = GetRadiusOfFirstCircleFound(trans, symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio.Objects);
                            symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio.Objects, inRadioBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].InsideRadio.CntPnt);
                            AddRef(trans, symBlock, symBtrId, refPosition);
                            isRadio = true;
                        }

                        // Insert wipeout if wipeout exists
                        string wipeoutBlkName = "";
                        if (symChart.Symbols[torlelinFenlaNix.symbolIndex].Wipeout != null)
                        {
                            // Unlike the other sub-blocks, the wipeout block is named after the
                            // symbol, not after its chart entry.
                            wipeoutBlkName = "Wipeout_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].Name;
                            symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].Wipeout.Objects, wipeoutBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].Wipeout.CntPnt);
                            AddRef(trans, symBlock, symBtrId, new Point3d(0,0,0));
                        }

                        // Insert main geometry
                        string mainBlkName = "Symbol_" + symChart.Symbols[torlelinFenlaNix.symbolIndex].Name;
                        // The main block is not referenced in the outer block yet, and its id is
                        // reused below for the bitmap and the attribute moves.
                        symBtrId = CreateBtr(masterSymDb, trans, bt, symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.Objects, mainBlkName, symChart.Symbols[torlelinFenlaNix.symbolIndex].Objects.CntPnt);

                        //Create BMP file if it does not already exist
                        FileInfo bitFile = new FileInfo(Path.Combine(imageFolder.FullName, symbolName + ".bmp"));
                        if (!bitFile.Exists)
                        {                         
                            // The preview is taken from the main sub-block alone, and an existing
                            // bitmap is kept.
                            BlockImage.ExtractImage(bitFile, (BlockTableRecord)trans.GetObject(symBtrId, OpenMode.ForRead));
                        }

                        //*******************************************************
                        //Add Attributes    Must be done after bmp has been created   
                        //*******************************************************       

                        //Add custom Attributes
                        bool convert = ConvertAttributeDefinitionsToAttributes(trans, symBlock, symBtrId);
                        if (!convert)
                            ConvertTextObjectToAttributes(trans, symBlock, symBtrId);
                        AddConstantAttribute(trans, symBlock, "Description", symChart.Symbols[torlelinFenlaNix.symbolIndex].Description);

                        foreach (KeyValuePair<string, string> kvp in symChart.Symbols[torlelinFenlaNix.symbolIndex].ConstAttributes)
                        {
                            AddConstantAttribute(trans, symBlock, kvp.Key, kvp.Value);
                        }

                        if (isRadio)
                        {
                            // The value is "inner;outer" and uses the current culture. For
                            // example, radii 1.5 and 3 give "1.5;3", and a missing radio part
                            // contributes 0.
                            AddConstantAttribute(trans, symBlock, "Radio", $"{inRadius.ToString()};{outRadius.ToString()}");
                        }

                        // The main geometry reference is appended last, after the attributes and
                        // the other sub-block references.
                        AddRef(trans, symBlock, symBtrId, new Point3d(0, 0, 0));
                        using (BlockTableRecord ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        {
                            ms.UpgradeOpen();
                            // A reference to the outer block is placed at the model space origin.
                            AddRef(trans, ms, symBlock.Id, new Point3d(0, 0, 0));
                        }

                        // Every sub-block name is passed to Dynamo, and a part the symbol lacks is
                        // passed as an empty string.
                        BlockScripting.Dynamo(trans, symbolName, mainBlkName, wipeoutBlkName, rangeBlkName, irBlkName, outRadioBlkName, inRadioBlkName);

                        //WBlock and save new symbol block
                        string sIndex = torlelinFenlaNix.symbolIndex.ToString();
                        if (sIndex.Length < 2)
                            sIndex = "0" + sIndex;
                        FileInfo outFileName = new FileInfo(Path.Combine(symChartFolder.FullName, sIndex + "-" + symbolName + ".dwg"));                            
                        // Wblock on the outer block's id produces a new database built from that
                        // block, which is saved in AC1027 format.
                        using (Database symDb = masterSymDb.Wblock(symBlock.ObjectId))
                        {
                            symDb.SaveAs(outFileName.FullName, DwgVersion.AC1027);
                              
                        }

                        blockCount++;

                        // The break happens before the increment, so symbolIndex still points at
                        // the symbol just exported when the next call begins.
                        if (blockCount >= torlelinFenlaNix.maxSymbolsBlockedInOneSession)
                        {
                            torlelinFenlaNix.moreSymbols = true;
                            break;
                        }
                    }

                    torlelinFenlaNix.symbolIndex++;
                }
            }
        }

        /// <summary>
        /// For each attribute definition in the sub-block, a copy with an empty default value is
        /// appended to the outer block and Erase is called on the original. Returns true when at
        /// least one definition was found.
        /// </summary>
        static bool ConvertAttributeDefinitionsToAttributes(Transaction trans, BlockTableRecord blockBtr, ObjectId subSymBtrId)
        {
            bool hasAttributeDefinitions = false;
            using (BlockTableRecord subSymBtr = (BlockTableRecord)trans.GetObject(subSymBtrId, OpenMode.ForRead))
            {                
                foreach (ObjectId objId in subSymBtr)
                {                    
                    if (objId.ObjectClass.Name == "AcDbAttributeDefinition")
                    {
                        hasAttributeDefinitions = true;
                        AttributeDefinition attDef = (AttributeDefinition)trans.GetObject(objId, OpenMode.ForRead);
                        AttributeDefinition attdef = GetAttDef(trans, subSymBtr, attDef);
                        blockBtr.AppendEntity(attdef);
                        trans.AddNewlyCreatedDBObject(attdef, true);

                        attDef.Erase();                        
                    }
                }                
            }
            return hasAttributeDefinitions;
        }   
        
        /// <summary>
        /// Takes the first circle in the collection's order, re-opened through the transaction by
        /// its ObjectId, and returns 0 when there is none.
        /// </summary>
        static double GetRadiusOfFirstCircleFound(Transaction trans, DBObjectCollection oids)
        {
            double radius=0;
            foreach (DBObject ent in oids)
            {
                if (ent.ObjectId.ObjectClass.Name != "AcDbCircle")
                    continue;

                Circle circle = (Circle)trans.GetObject(ent.ObjectId, OpenMode.ForRead);
                radius = circle.Radius;
                break;
            }

            return radius;
        }   

        /// <summary>
        /// A name of at least seven characters whose four characters just before the last three
        /// read "_YJM", compared case-insensitively, yields its last three characters parsed as a
        /// number. For example, "Valve_YJM1.5" gives 1.5. Any other name, or a failed parse, gives
        /// 1.
        /// </summary>
        static double GetMultiplier(string symBlkName)
        {
            if (symBlkName.Length >= 7 && symBlkName.Substring(symBlkName.Length - 7, 4).ToUpper() == "_YJM")
            {
                string mult = symBlkName.Substring(symBlkName.Length - 3);
                double multVal = 0;
                bool tryParse = double.TryParse(mult, out multVal);
                if (tryParse)
                    return multVal;
            }
            return 1;
        }
             
        /// <summary>
        /// Copies the single block into a new empty database at the origin, ignoring duplicate
        /// records, and saves it to the given path.
        /// </summary>
        static void SaveBlockToFile(Database existDb, FileInfo drawingFile, ObjectId blkId)
        {
            ObjectIdCollection idColl = new ObjectIdCollection();            
            idColl.Add(blkId);
            using (Database db = new Database(true, false))
            {
                IdMapping map = new IdMapping();
              
                existDb.Wblock(db, idColl, Point3d.Origin, DuplicateRecordCloning.Ignore);
                db.SaveAs(drawingFile.FullName, DwgVersion.AC1027);
            }
        }

        /// <summary>
        /// The attribute is constant and visible at the origin, with a height of 0.01 so it barely
        /// shows in the block.
        /// </summary>
        static void AddConstantAttribute(Transaction trans, BlockTableRecord btr, string tag, string value)
        {
            AttributeDefinition desDef = new AttributeDefinition();
            desDef.Position = new Point3d(0, 0, 0);
            desDef.Verifiable = false;
            desDef.Constant = true;
            desDef.Visible = true;
            desDef.Tag = tag;
            desDef.TextString = value;
            desDef.Prompt = "";
            desDef.Height = 0.01;
            desDef.Justify = AttachmentPoint.MiddleCenter;
            desDef.Rotation = 0;
            btr.AppendEntity(desDef);
            trans.AddNewlyCreatedDBObject(desDef, true);
        }

        /// <summary>
        /// Each text whose string is exactly "#" becomes a definition with the prompt "Type: ", and
        /// each "*" becomes one with the prompt "Note: ". The text string becomes the tag, and the
        /// source text is erased.
        /// </summary>
        static void ConvertTextObjectToAttributes(Transaction trans, BlockTableRecord blockBtr, ObjectId subSymBtrId)
        {           
            using (BlockTableRecord subSymBtr = (BlockTableRecord)trans.GetObject(subSymBtrId, OpenMode.ForRead))
            {
                foreach (ObjectId objId in subSymBtr)
                {
                    if (objId.ObjectClass.Name == "AcDbText")
                    {
                        DBText dbText = (DBText)trans.GetObject(objId, OpenMode.ForRead);
                        
                        bool textConverted = false;
               
                        if(dbText.TextString.ToUpper()=="#")
                        {
                            AttributeDefinition attdef = GetAttDef(trans, subSymBtr, dbText, "Type: ",true);
                            blockBtr.AppendEntity(attdef);
                            trans.AddNewlyCreatedDBObject(attdef, true);
                            textConverted = true;
                        }
                        

                        if (textConverted)
                        {
                            dbText.Erase();
                        }
                    }
                }

                // The "*" texts get their own pass so that all "#" definitions are appended to the
                // outer block before any "*" definition.
                foreach (ObjectId objId in subSymBtr)
                {
                    if (objId.ObjectClass.Name == "AcDbText")
                    {
                        DBText dbText = (DBText)trans.GetObject(objId, OpenMode.ForRead);

                        bool textConverted = false;

                        if (dbText.TextString.ToUpper() == "*")
                        {
                            AttributeDefinition attdef = GetAttDef(trans, subSymBtr, dbText, "Note: ", true);
                            blockBtr.AppendEntity(attdef);
                            trans.AddNewlyCreatedDBObject(attdef, true);
                            textConverted = true;
                        }


                        if (textConverted)
                        {
                            dbText.Erase();
                        }
                    }
                }
            }
        }
     
        /// <summary>
        /// Copies the position, tag, prompt, height, justification and rotation, and blanks the
        /// default text so the value is entered on insert.
        /// </summary>
        static AttributeDefinition GetAttDef(Transaction trans, BlockTableRecord btr, AttributeDefinition originalDef)
        {
            AttributeDefinition attDef = new AttributeDefinition();

            attDef.Position = originalDef.Position;
            attDef.Verifiable = false;
            attDef.Tag = originalDef.Tag;
            attDef.Prompt = originalDef.Prompt;
            attDef.TextString = "";
            attDef.Height = originalDef.Height;
            attDef.Justify = originalDef.Justify;
            attDef.Rotation = originalDef.Rotation;
            attDef.Visible = true;

            return attDef;
        }

        /// <summary>
        /// The text itself becomes the tag, so every definition made from "#" text shares the tag
        /// "#".
        /// </summary>
        static AttributeDefinition GetAttDef(Transaction trans, BlockTableRecord btr, DBText txt, string prompt, bool visibility)
        {
            AttributeDefinition attDef = new AttributeDefinition();

            attDef.Position = txt.Position;
            attDef.Verifiable = false;
            attDef.Tag = txt.TextString;
            attDef.Prompt = prompt;
            attDef.TextString = "";
            attDef.Height = txt.Height;
            attDef.Justify = txt.Justify;
            attDef.Rotation = txt.Rotation;
            attDef.Visible = visibility;
            return attDef;
        }

        /// <summary>
        /// An existing block of the same name is returned as it is, and the given objects and
        /// center point are then ignored. Otherwise the objects are deep-cloned into a new record
        /// and shifted by minus cntPnt, so the center lands on the origin. For example, cntPnt
        /// (10,4) moves an entity at (12,5) to (2,1).
        /// </summary>
        static ObjectId CreateBtr(Database db, Transaction trans, BlockTable bt, DBObjectCollection objects, string blockName, Point3d cntPnt)
        {

            // Enusre block does not already exist
            if (bt.Has(blockName))
            {
                return bt[blockName];
            }

            ObjectId btrId;

            // Open a new BtR
            using (BlockTableRecord btr = new BlockTableRecord())
            {
                btr.Name = blockName;
                btrId = bt.Add(btr);
                trans.AddNewlyCreatedDBObject(btr, true);

                ObjectIdCollection objIds = new ObjectIdCollection();

                // Add all objs to new BtR
                foreach (DBObject obj in objects)
                {
                    objIds.Add(obj.ObjectId);
                }
                // The new record's id is the owner, so the clones land directly in the block being
                // built.
                db.DeepCloneObjects(objIds, btrId, new IdMapping(), false);

                // Take clone and center in at 0,0
                Vector3d vect = new Vector3d(cntPnt.X * -1, cntPnt.Y * -1, 0);
                Matrix3d trans_x_matrix = Matrix3d.Displacement(vect);

                foreach (ObjectId id in btr)
                {
                    Entity tempEnt = (Entity)trans.GetObject(id, OpenMode.ForRead);
                    tempEnt.UpgradeOpen();
                    tempEnt.TransformBy(trans_x_matrix);
                }
            }

            return btrId;
        }
        
        /// <summary>
        /// Appends a reference to btrId at insPnt with the default scale and rotation.
        /// </summary>
        static void AddRef(Transaction trans, BlockTableRecord btr, ObjectId btrId, Point3d insPnt)
        {   
            using (BlockReference blkRef = new BlockReference(insPnt, btrId))
            {
                btr.AppendEntity(blkRef);
                trans.AddNewlyCreatedDBObject(blkRef, true);
            }
        }
        
        /// <summary>
        /// Removes every character that Path reports as invalid in a file name. For example,
        /// "A:B?C" becomes "ABC".
        /// </summary>
        static string CleanFileName(string fileName)
        {
            return Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c.ToString(), string.Empty));
        }
    }
}
