/*
 * Collects one entry for each distinct symbol used in the current drawing, drawn from dynamic
 * block definitions whose upper-cased names contain a fixed marker. GetSymbols walks the block
 * table inside one transaction and gathers each definition's direct references, including those of
 * its anonymous dynamic variants. It names each reference by a short name parsed from the block
 * name, plus the reference's "#" attribute value. The first reference with a given name creates an
 * entry if a matching "Symbol_" definition exists; later references with that name only raise its
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using UserInput;

namespace Export
{
    class Symbol
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int count { get; set; }
        public string tabName { get; set; }

        /// <summary>
        /// This is the id of the "Symbol_&lt;short name&gt;" definition, not of the referenced
        /// block; BlockName keeps the referenced definition's name.
        /// </summary>
        public ObjectId btrId { get; set; }
        public string BlockName { get; set; }

        //Returns symbols that are used in the current drawing
        static public List<Symbol> GetSymbols(Document doc)
        {
            List<Symbol> symbols = new List<Symbol>();

            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);

                foreach (ObjectId objId in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(objId, OpenMode.ForRead);
                    if (!btr.IsDynamicBlock)
                        continue;

                    if (!SymbolBlock(btr.Name))
                        continue;

                    ObjectIdCollection refIds = GetReferencesOf(trans, btr);

                    // Definitions with no references in the drawing produce no entry.
                    if (refIds.Count == 0)
                        continue;

                    foreach (ObjectId refId in refIds)
                    {
                        string att_Value = "";
                        string description = "";

                        using (BlockReference bref = (BlockReference)trans.GetObject(refId, OpenMode.ForRead))
                        {
                            att_Value = GetAttValue(trans,bref.AttributeCollection);
                            // The description is read from the definition, so it is the same for
                            // every reference to it.
                            description = GetDescriptionValue(trans,btr);
                        }

                        string blockName = GetSymbolName(btr.Name);

                        string symbolName = blockName;

                        // A reference without a "#" value keeps the bare short name, so it is
                        // counted apart from references that carry a value.
                        if (!string.IsNullOrEmpty(att_Value))
                        {
                            symbolName = symbolName + "="+ att_Value;
                        }

                        // Entries are keyed on the full name: "Lamp=2" and "Lamp=3" are separate
                        // entries, while a second "Lamp=2" only increments count.
                        if(alreadyIn(symbols, symbolName))
                        {
                            countSymbol(ref symbols, symbolName);
                            continue;
                        }

                        // The lookup runs only for new names. If no definition named "Symbol_"
                        // plus the short name exists, the reference is dropped and no entry is
                        // kept, so later references with that name repeat the lookup.
                        ObjectId symbolId = GetSymbolId(trans, bt, blockName);

                        if (symbolId == ObjectId.Null)
                            continue;

                        Symbol symbol = new Symbol();
                        symbol.Name = symbolName;
                        symbol.Description = description;
                        symbol.count = 1;
                        symbol.tabName = GetTabName(btr.Name);
                        symbol.btrId = symbolId;
                        symbol.BlockName = btr.Name;

                        symbols.Add(symbol);
                    }
                }
            }
            return symbols;
        }

        //Returns block references of a block table record
        static private ObjectIdCollection GetReferencesOf(Transaction trans, BlockTableRecord btr)
        {
            // The arguments ask for direct references only, with validated ids. A dynamic block
            // whose properties were changed is stored as an anonymous definition, so references to
            // those definitions are added as well; without them, such inserts would go uncounted.
            ObjectIdCollection refIds = btr.GetBlockReferenceIds(true, true);

            ObjectIdCollection anonyIds = btr.GetAnonymousBlockIds();

            foreach (ObjectId anonyId in anonyIds)
            {
                BlockTableRecord anonyBtr = (BlockTableRecord)trans.GetObject(anonyId, OpenMode.ForRead);
                ObjectIdCollection anonymous_refIds = anonyBtr.GetBlockReferenceIds(true, true);
                foreach (ObjectId refId in anonymous_refIds)
                {
                    refIds.Add(refId);
                }
            }
            return refIds;
        }

        //Returns Id of a Symbol
        static private ObjectId GetSymbolId(Transaction trans, BlockTable bt, string symbolName)
        {
            foreach (ObjectId objId in bt)
            {
                using (BlockTableRecord btr = (BlockTableRecord)trans.GetObject(objId, OpenMode.ForRead))
                {
                    // Names are compared case-insensitively, and the first match in block table
                    // order wins.
                    if (btr.Name.ToUpper() == ("Symbol_"+ symbolName).ToUpper())
                    {
                        return objId;
                    }
                }
            }
            return ObjectId.Null;
        }

        //Returns attribute value of a block reference
        static private String GetAttValue(Transaction trans, AttributeCollection attCol)
        {
            string att_Value = "";
            foreach (ObjectId objId in attCol)
            {
                AttributeReference attR = (AttributeReference)trans.GetObject(objId, OpenMode.ForRead);
                // The tag match is case-sensitive. If several attributes carry "#", the last one
                // read wins; if none does, the value is empty.
                if (attR.Tag == "#")
                {
                    att_Value = attR.TextString;
                }
            }
            return att_Value;
        }

        //Returns value of DESCRIPTION propeties given to a block of a symbol
        static private string GetDescriptionValue(Transaction trans, BlockTableRecord btr)
        {
            foreach (ObjectId objId in btr)
            {
                if (objId.ObjectClass.Name != "AcDbAttributeDefinition")
                    continue;

                AttributeDefinition definition = (AttributeDefinition)trans.GetObject(objId, OpenMode.ForRead);

                // Only constant attribute definitions count, because their text is fixed in the
                // block rather than set per insert. The first match is returned; otherwise the
                // result is an empty string.
                if (definition.Constant && definition.Tag.ToUpper() == "DESCRIPTION")
                {
                    return definition.TextString;
                }
            }
            return "";
        }

        //Returns name of a symbol
        static private string GetSymbolName(string blkName)
        {
            // Example: "A__Tab__Lamp_m2_Outside" keeps the text after the last "__",
            // "Lamp_m2_Outside", then cuts it at "_m" to give "Lamp". After that, a trailing
            // "_Outside_Inside" or "_Outside" is removed if present. If the last "__" is missing
            // or sits at index 0, the name is empty.
            int hasIndex = blkName.IndexOf("__");
            int lastIndex = blkName.LastIndexOf("__");
            if (lastIndex <= 0)
                return "";

            blkName = blkName.Substring(lastIndex + 2);

            hasIndex = blkName.IndexOf("_m");
            if (hasIndex > 0)
            {
                blkName = blkName.Substring(0, hasIndex);
            }

            if (blkName.EndsWith("_Outside_Inside"))
                blkName = blkName.Substring(0, blkName.Length - "_Outside_Inside".Length);

            if (blkName.EndsWith("_Outside"))
                blkName = blkName.Substring(0, blkName.Length - "_Outside".Length);

            return blkName;
        }

        //Checks if a block is a symbol block
        static private bool SymbolBlock(string blkName)
        {
            return blkName.ToUpper().Contains("HUBBELL_");
        }

        //count the number of symbol blocks and merge to main symbol list
        static private void countSymbol(ref List<Symbol> symbols, string symbolName)
        {
            // Only the first entry with exactly this name is incremented; nothing changes if no
            // entry matches.
            foreach (Symbol symbol in symbols)
            {
                if (symbol.Name == symbolName)
                {
                    symbol.count += 1;
                    break;
                }
            }
        }

        //Checks if a symbol is already in the list
        static private bool alreadyIn(List<Symbol> symbols, string symbolName)
        {
            foreach (Symbol symbol in symbols)
            {
                if (symbol.Name == symbolName)
                    return true;
            }
            return false;
        }

        static private string GetTabName( string blockName)
        {
            // Returns the text between the first and last "__". For "A__Tab__Lamp" those indices
            // are 1 and 6, giving Substring(3, 3) = "Tab". A name that starts with "__", lacks it
            // or holds only one occurrence gives an empty tab name.
            int startIndex = blockName.IndexOf("__");
            int endIndex = blockName.LastIndexOf("__");

            if (startIndex <=0)
                return "";

            if (endIndex < 0 || endIndex<= startIndex)
                return "";

            return blockName.Substring(startIndex+2 , endIndex-startIndex-2);
        }
    }
}
