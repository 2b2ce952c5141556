/*
 * Creates and looks up drawing-database resources for an AutoCAD plug-in: a non-plotting
 * transparent layer, the Quavavan text styles, named layers, and a linetype whose pattern carries
 * a text label. Most helpers open their own transaction on the given database, look up the symbol
 * table by name and return the existing record's id before creating anything, so repeated calls
 * reuse records instead of adding duplicates. GetArcLayerId instead works inside the caller's
 * transaction, which must be committed for a new layer to persist. GetCustomLinetype calls the
 * private helpers in order: it makes the label text style, measures the label with a temporary
 * text entity, then sizes the pattern from that width.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;


namespace Styles
{
    /// <summary>
    /// Stateless container of static helpers; the only shared state is the two public style-name
    /// fields below.
    /// </summary>
    public class Styles
    {
        /// <summary>
        /// Name of the regular Arial style that AddSetTextStyles creates and makes current; it is
        /// public and mutable, so reassigning it changes which record later calls look up.
        /// </summary>
        static public string QuavavanStandard = "Quavavan_Standard";
        static public string QuavavanBold = "Quavavan_Bold";


        /// <summary>
        /// Registers the "testload" command, which only prints a message on the active document's
        /// command line, letting a user confirm the assembly has loaded.
        /// </summary>
        [CommandMethod("testload")]
        public static void testload()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            doc.Editor.WriteMessage("\n Yes Yes");
        }




        /// <summary>
        /// Returns the id of the "Quavavan_System_Transparency" layer, creating it first if absent
        /// as a thawed, unlocked, non-plotting layer in ACI colour 7.
        /// </summary>
        public static ObjectId AddHiddenSystemLayer(Database db)
        {
            var result = ObjectId.Null;
            var layerName = "Quavavan_System_Transparency";
            using (var trans = db.TransactionManager.StartTransaction())
            {                
                var layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Leaving early disposes the transaction without committing, which is harmless
                // here because nothing has been changed yet.
                if (layerTable.Has(layerName)) return layerTable[layerName];
                var layerTableRecord = new LayerTableRecord();
                layerTableRecord.Name = layerName;
                layerTableRecord.IsFrozen = false;
                layerTableRecord.IsPlottable = false;
                layerTableRecord.IsLocked = false;
                layerTableRecord.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                // The table was opened for read, so it must be upgraded before Add; DowngradeOpen
                // afterwards restores the original open mode.
                layerTable.UpgradeOpen();
                result = layerTable.Add(layerTableRecord);
                trans.AddNewlyCreatedDBObject(layerTableRecord, true);                
                byte transparency = 90;
                // Converts a percentage transparency into the alpha byte Transparency expects,
                // where 255 is opaque: with 90, 255 * 10 / 100 = 2550 / 100 = 25 in integer
                // arithmetic.
                byte alpha = (byte)(255 * (100 - transparency) / 100);
                var transparencyobj = new Transparency(alpha);
                layerTableRecord.Transparency = transparencyobj;
                layerTable.DowngradeOpen();
                trans.Commit();
            }
            return result;
        }

        /// <summary>
        /// Ensures the regular and bold Quavavan text styles exist, makes the regular one the
        /// database's current text style and returns its id.
        /// </summary>
        public static ObjectId AddSetTextStyles(Database db)
        {
            var result = ObjectId.Null;            
            using (var transaction = db.TransactionManager.StartTransaction())
            {                
                var table = (TextStyleTable)transaction.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                TextStyleTableRecord textStyleTableRecord = null;
                // The bold style is only checked and created on this branch, so a drawing that
                // already has the regular style but lacks the bold one never gets the bold one
                // from this method.
                if (!table.Has(Styles.QuavavanStandard))
                {
                    table.UpgradeOpen();
                    //QuavavanStandard
                    var textStyleName = Styles.QuavavanStandard;
                    if (table.Has(textStyleName))
                    {
                        return table[textStyleName];
                    }

                    var textStyle = new TextStyleTableRecord();
                    textStyle.Name = textStyleName;
                    textStyle.PriorSize = 0.125;
                    textStyle.ObliquingAngle = 0.0;
                    textStyle.XScale = 1.0;
                    // A TextSize of 0 leaves the height open, so text using this style takes its
                    // height from each entity rather than from the style.
                    textStyle.TextSize = 0.0;
                    textStyle.IsVertical = false;
                    textStyle.IsShapeFile = false;
                    // The FontDescriptor arguments are typeface, bold, italic, character set and
                    // pitch-and-family; this one is plain Arial.
                    textStyle.Font = new FontDescriptor("Arial", false, false, 0, 0);

                    result = table.Add(textStyle);
                    transaction.AddNewlyCreatedDBObject(textStyle, true);


                    //QuavavanBold
                    if (!table.Has(Styles.QuavavanBold))
                    {
                        textStyleName = Styles.QuavavanBold;
                        textStyle = new TextStyleTableRecord();
                        textStyle.Name = textStyleName;
                        textStyle.PriorSize = 0.125;
                        textStyle.ObliquingAngle = 0.0;
                        textStyle.XScale = 1.0;
                        textStyle.TextSize = 0.0;
                        textStyle.IsVertical = false;
                        textStyle.IsShapeFile = false;
                        // Same settings as the regular style except that the bold flag is true.
                        textStyle.Font = new FontDescriptor("Arial", true, false, 0, 0);
                        table.Add(textStyle);
                        transaction.AddNewlyCreatedDBObject(textStyle, true);
                    }
                }
                else
                {
                    result = table[Styles.QuavavanStandard];
                }


                
                // Whichever branch ran, result holds the regular style's id here, so this always
                // makes the regular style current, never the bold one.
                textStyleTableRecord = (TextStyleTableRecord)transaction.GetObject(result, OpenMode.ForRead);
                if (textStyleTableRecord.ObjectId != db.Textstyle)
                {
                    db.Textstyle = textStyleTableRecord.ObjectId;
                }

                transaction.Commit();
            }
            return result;
        }




        /// <summary>
        /// Looks up a text style id by name without modifying anything, falling back to a style
        /// named "Standards" and then to the first record in the table. Returns ObjectId.Null only
        /// if the table is empty.
        /// </summary>
        static public ObjectId GetTextStyleId(Database db, string styleName)
        {
            var result = ObjectId.Null;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var textStyleTable = (TextStyleTable)trans.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (textStyleTable.Has(styleName)) result = textStyleTable[styleName];
                else if (textStyleTable.Has("Standards")) result = textStyleTable["Standards"];
                else
                {
                    // Enumerating a symbol table yields record ids, so taking the first item and
                    // breaking gives an arbitrary existing style as the last resort.
                    foreach (var item in textStyleTable)
                    {
                        result = item;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the id of the "MileZo" layer, creating a plottable ACI colour 3 layer if needed.
        /// Nothing is committed here, so the caller owns the transaction and must commit it.
        /// </summary>
        static public ObjectId GetArcLayerId(Transaction trans, Database db)
        {        
            var layerName = "MileZo";
            var result = ObjectId.Null;

            var layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName)) return layerTable[layerName];
            var layerTableRecord = new LayerTableRecord();
            layerTableRecord.Name = layerName;
            layerTableRecord.IsFrozen = false;
            layerTableRecord.IsPlottable = true;
            layerTableRecord.IsLocked = false;
            layerTableRecord.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);
            layerTable.UpgradeOpen();
            result = layerTable.Add(layerTableRecord);
            trans.AddNewlyCreatedDBObject(layerTableRecord, true);
            layerTable.DowngradeOpen();

            return result;
        }

        /// <summary>
        /// Makes the named layer current in the working database, creating it first with the given
        /// ACI colour. The default colour 0 is ByBlock.
        /// </summary>
        static public void SetLayer(string layerName, short color = 0)
        {
            var db = HostApplicationServices.WorkingDatabase;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (!layerTable.Has(layerName))
                {
                    var layerTableRecord = new LayerTableRecord();
                    layerTableRecord.Name = layerName;
                    layerTableRecord.IsFrozen = false;
                    layerTableRecord.IsPlottable = true;
                    layerTableRecord.IsLocked = false;
                    layerTableRecord.Color = Color.FromColorIndex(ColorMethod.ByAci, color);
                    layerTable.UpgradeOpen();
                    layerTable.Add(layerTableRecord);
                    trans.AddNewlyCreatedDBObject(layerTableRecord, true);
                    layerTable.DowngradeOpen();
                    // Commit happens only when a layer was created; otherwise the read-only
                    // transaction is simply disposed.
                    trans.Commit();
                }                                  
            }

            // Setting CLAYER can throw, for example when the layer cannot be made current; any
            // such exception is swallowed, so the caller gets no signal that the current layer was
            // left unchanged.
            try
            {
                Application.SetSystemVariable("CLAYER", layerName);
            }
            catch {
            }
            

        }


        /// <summary>
        /// Returns the id of a linetype named "Quavavan_" plus lineType whose pattern shows
        /// lineType as text between dashes, building it on first use.
        /// </summary>
        static public ObjectId GetCustomLinetype(Database db, string lineType)
        {
            var result = ObjectId.Null;
            var customLinetypeName = "Quavavan_" + lineType;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var linetypeTable = (LinetypeTable)trans.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
                // Returning from inside the using block disposes this transaction uncommitted; the
                // table was only read, so nothing is lost.
                if (linetypeTable.Has(customLinetypeName)) return linetypeTable[customLinetypeName];
            }

            

            var textStyleName = "Quavavan_Custom_Linetype_Text";
            double textHeight = 6;


            // The style and the width must be ready before the linetype transaction starts,
            // because the gap after the label is sized from the measured width.
            var textStyleId = MakeCustomlineTextStyle(db, textStyleName, textHeight);
            var textWidth = GetTextWidth(db, textHeight, textStyleId, lineType);



            using (var trans = db.TransactionManager.StartTransaction())
            {
                var linetypeTable = (LinetypeTable)trans.GetObject(db.LinetypeTableId, OpenMode.ForWrite);
                var linetypeTableRecord = new LinetypeTableRecord();
                var textStyleTable = (TextStyleTable)trans.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                linetypeTableRecord.Name = customLinetypeName;

                linetypeTableRecord.AsciiDescription = "--- " + lineType + " ---- " + lineType + " ---- " + lineType + " ----";

                // The pattern length must equal the sum of the absolute dash lengths: 15 + 3 + (w
                // + 3) + 15 = 36 + w, so a label 12 units wide gives 48.
                linetypeTableRecord.PatternLength = 15 + 3 + (textWidth + 3) + 15;            // Overall length of the pattern
                linetypeTableRecord.NumDashes = 4;                 // The number of linetype pattern elements

                linetypeTableRecord.SetDashLengthAt(0, 15);              // Length of 1st element

                // A negative length is a gap; element 1 is a 3-unit gap that carries the text,
                // drawn in the custom text style.
                linetypeTableRecord.SetDashLengthAt(1, -3);              // Text
                linetypeTableRecord.SetShapeStyleAt(1, textStyleTable[textStyleName]);
                // Shape number 0 together with SetTextAt makes this element a text string rather
                // than a shape from a shape file.
                linetypeTableRecord.SetShapeNumberAt(1, 0);
                // Shifting the text down by 3, half the 6-unit text height, roughly centres the
                // label on the line.
                linetypeTableRecord.SetShapeOffsetAt(1, new Vector2d(0.0, -3));
                linetypeTableRecord.SetShapeScaleAt(1, 1);
                linetypeTableRecord.SetShapeIsUcsOrientedAt(1, false);
                linetypeTableRecord.SetShapeRotationAt(1, 0.0);
                linetypeTableRecord.SetTextAt(1, lineType);


                // Gap long enough to hold the label plus 3 units of spacing, so following dashes
                // do not overlap the text.
                linetypeTableRecord.SetDashLengthAt(2, ((textWidth + 3) * -1));    // Length of 3rd element
                linetypeTableRecord.SetDashLengthAt(3, 15);              // Length of 4th element

                result = linetypeTable.Add(linetypeTableRecord);
                trans.AddNewlyCreatedDBObject(linetypeTableRecord, true);

                trans.Commit();
            }
            
            return result;
        }

        /// <summary>
        /// Measures the drawn width of textString by appending a temporary DBText to model space,
        /// committing it, reading its bounds in a second transaction and then erasing it.
        /// Bounds.Value throws if the text has no extents.
        /// </summary>
        static private double GetTextWidth(Database db, double textHeight, ObjectId textStyleId, string textString)
        {
            var textDbTextObjectId = ObjectId.Null;
            var result = 0.0;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                //sizing this thing
                var blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                var dbtext = new DBText();
                dbtext.Position = new Point3d(0, 0, 0);
                dbtext.Height = textHeight;
                dbtext.TextStyleId = textStyleId;
                dbtext.TextString = textString;
                modelSpace.UpgradeOpen();
                textDbTextObjectId = modelSpace.AppendEntity(dbtext);
                trans.AddNewlyCreatedDBObject(dbtext, true);
                modelSpace.DowngradeOpen();
                trans.Commit();
            }

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var dbtext = (DBText)trans.GetObject(textDbTextObjectId, OpenMode.ForRead);
                // Width is the X extent of the bounding box, taken as an absolute value so the
                // result is non-negative.
                result = Math.Abs(dbtext.Bounds.Value.MaxPoint.X - dbtext.Bounds.Value.MinPoint.X);
                dbtext.UpgradeOpen();
                dbtext.Erase();
                trans.Commit();
            }

            return result;
        }

        /// <summary>
        /// Returns the id of a fixed-height Arial text style with the given name, creating it if
        /// absent; unlike the Quavavan styles, its height is fixed at textHeight.
        /// </summary>
        static private ObjectId MakeCustomlineTextStyle(Database db, string textStyleName, double textHeight)
        {
            ObjectId textStyleId = ObjectId.Null;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var textStyleTable = (TextStyleTable)trans.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (!textStyleTable.Has(textStyleName))
                {
                    textStyleTable.UpgradeOpen();
                    if (textStyleTable.Has(textStyleName))
                    {
                        return textStyleTable[textStyleName];
                    }
                    var textStyle = new TextStyleTableRecord();
                    textStyle.Name = textStyleName;
                    textStyle.PriorSize = textHeight;
                    textStyle.ObliquingAngle = 0;
                    textStyle.XScale = 1;
                    textStyle.TextSize = textHeight;
                    textStyle.IsVertical = false;
                    textStyle.IsShapeFile = false;
                    textStyle.FlagBits = 001;
                    textStyle.Font = new FontDescriptor("Arial", false, false, 0, 0);

                    textStyleId = textStyleTable.Add(textStyle);
                    trans.AddNewlyCreatedDBObject(textStyle, true);
                    textStyleTable.DowngradeOpen();
                }
                else
                {
                    textStyleId = textStyleTable[textStyleName];
                }
                // Commits on both branches; on the lookup branch nothing was changed, so the
                // commit has no effect on the drawing.
                trans.Commit();
            }

            return textStyleId;
        }

    }
}
