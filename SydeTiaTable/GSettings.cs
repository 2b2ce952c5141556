/*
 * Holds the drawing options for tables and, when constructed, looks up the layer and text style
 * ids they use in the given database.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace SydeTiaTable
{
    public class GSettings
    {
        /// <summary>
        /// Used as the prefix of generated block names; a random value of 42 gives "g..42.Table".
        /// </summary>
        public string BlockName { get; set; } = "g.";
        public bool ShowTitleRow { get; set; }
        public bool TitleOnTop { get; set; }
        public bool ShowHeaderRow { get; set; }
        public bool HeaderOnTop { get; set; }
        public ObjectId LayerId { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; }
        public double TextPadding { get; set; }
        public double TextWidthFactor { get; set; }
        public int BorderLineColor { get; set; }
        public int DataLineColor { get; set; }

        public GSettings(Database db)
        {
            ShowTitleRow = false;
            // When both rows are shown, these defaults put the title above the data and the header
            // below it.
            TitleOnTop = true;
            ShowHeaderRow = false;
            HeaderOnTop = false;
            TextHeight = 0.125;
            TextPadding = 0.001;
            BorderLineColor = 256;
            DataLineColor = 256;
            TextWidthFactor = 0.85;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                LayerTable lt =
                     (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Layer "0" exists in every AutoCAD drawing, so this lookup does not depend on
                // user layers.
                LayerId = lt["0"];

                TextStyleTable ts = (TextStyleTable)trans.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                if (ts.Has("Standard"))
                {
                    TextStyleId = ts["Standard"];
                }
                else
                {
                    //use the first in the styles table, there must be one
                    foreach (ObjectId id in ts)
                    {
                        TextStyleId = id;
                        break;
                    }
                }

                trans.Commit();
            }
        }
    }
}
