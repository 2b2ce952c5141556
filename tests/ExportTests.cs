using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace Quavavan.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// Both paths are absolute and lie outside the session's scratch directory, so Cad.Dispose
        /// does not delete them and they stay between tests; a test that needs certain contents
        /// writes them through Files first.
        /// </summary>
        const string LegendFile = @"c:\quavavan_software\legend.dwg", NotesFile = @"c:\quavavan_software\notes.txt";

        /// <summary>A drawing with the Switches block WS before the Sensors block OS1 (with # and DESCRIPTION), and the given model space.</summary>
        static string[] Drawing(int typicalFloors, params string[] model) => new[]
        {
            "QUAVAVAN DRAWING", $"HEADER useri3={typicalFloors}",
            "BLOCK name=Symbol_OS1", "CIRCLE center=0,0,0 radius=3", "BLOCK name=Symbol_WS", "CIRCLE center=0,0,0 radius=2",
            "BLOCK name=Quavavan-Hubbell__Switches__WS", "VISIBILITY name=vRange states=All,Symbol", "CIRCLE center=0,0,0 radius=2",
            "BLOCK name=Quavavan-Hubbell__Sensors__OS1", "VISIBILITY name=vRange states=All,Symbol", "CIRCLE center=0,0,0 radius=3",
            "ATTDEF tag=# text=\"\" at=0,0,0 height=2", "ATTDEF tag=DESCRIPTION text=\"Occupancy sensor\" const=1",
            "BLOCK name=*Model_Space",
        }.Concat(model).ToArray();

        /// <summary>
        /// Each insert carries its own # attribute, and inserts with equal numbers are counted
        /// together, so two sensors numbered A give the legend line "(2) OS1=A".
        /// </summary>
        static string[] Sensor(string number) => new[] { "INSERT block=Quavavan-Hubbell__Sensors__OS1 at=0,0,0", $"ATTRIB tag=# text={number} at=0,0,0 height=2" };

        /// <summary>
        /// Sensors A, B, A and one switch at x=9, with 3 typical floors, give the legend rows "(2)
        /// OS1=A", "(1) OS1=B" and "(1) WS".
        /// </summary>
        static string[] Symbols() => Drawing(3, Sensor("A").Concat(Sensor("B")).Concat(Sensor("A")).Concat(new[] { "INSERT block=Quavavan-Hubbell__Switches__WS at=9,0,0" }).ToArray());

        /// <summary>
        /// A "-- " line starts a heading naming one or more families, and "-- ALL" applies to any
        /// drawing. With the default notes and only sensors and switches in use, the radio note is
        /// left out.
        /// </summary>
        static void Files(string notes = "-- ALL\nEvery symbol note.\n-- Sensors -- Switches\nSensor note.\nline two.\n-- Radios\nRadio note.\n", bool legend = true)
        {
            // Passing null writes no notes file.
            if (notes != null) File.WriteAllText(NotesFile, notes);
            // The legend file is a minimal drawing holding one text and one line; legend false
            // skips writing it.
            if (legend) File.WriteAllLines(LegendFile, new[] { "QUAVAVAN DRAWING", "BLOCK name=*Model_Space", "TEXT text=\"*HLG*TotalWidth:600*\" at=0,0,0 height=10", "LINE from=0,0,0 to=600,0,0" });
        }

        /// <summary>
        /// Entities of the Symbol_Legend block table record in stored order, which the first test
        /// relies on when it expects a Wipeout at index 0.
        /// </summary>
        static List<Entity> Legend(Database db) => Cad.Objects(db, "Symbol_Legend").Cast<Entity>().ToList();
        static List<string> Texts(Database db) => Legend(db).OfType<DBText>().Select(t => t.TextString).ToList();
        /// <summary>
        /// The typical-floors note is the only legend text that carries XData; Single throws when
        /// there is none or more than one.
        /// </summary>
        static DBText FloorNote(Database db) => Legend(db).OfType<DBText>().Single(t => t.XData != null);

        /// <summary>
        /// Answers the insertion point prompt with 100,100 and the next prompt with 0.
        /// </summary>
        static string InsertLegend(Cad cad) => cad.Run("Quavavan_InsertLegend", "100,100", "0");

        [Fact]
        public void InsertLegend_builds_the_legend_block_and_inserts_it_at_the_picked_point()
        {
            using (var cad = new Cad(Symbols()))
            {
                Files();
                Assert.Contains("Specify insertion point", InsertLegend(cad));
                // The checks run on the saved and reread file, so they cover what is written to
                // disk and not only the open database.
                var db = cad.Saved();
                var insert = Cad.Objects(db).OfType<BlockReference>().Single(b => b.Name == "Symbol_Legend");
                Assert.Equal((100.0, 100.0), (insert.Position.X, insert.Position.Y));
                Assert.Equal("0", insert.Layer);
                var legend = Legend(db);
                Assert.IsType<Wipeout>(legend[0]);
                Assert.Equal(7, legend.OfType<Line>().Count());
                // "line two." continues note 2 and is indented without a number; the radio note is
                // absent because no radio block is inserted.
                Assert.Equal(new[] { "(2) OS1=A", "(1) OS1=B", "(1) WS", "NOTES:", " 1. Every symbol note.", " 2. Sensor note.", "      line two.", "Typical Floors: 3" }, Texts(db));
                // The legend references the plain Symbol_ blocks, not the dynamic blocks; WS has
                // no DESCRIPTION attribute, so only the two sensor rows get an MText.
                Assert.Equal(new[] { "Symbol_OS1", "Symbol_OS1", "Symbol_WS" }, legend.OfType<BlockReference>().Select(b => b.Name));
                var descriptions = legend.OfType<MText>().ToList();
                Assert.Equal(new[] { "Occupancy sensor", "Occupancy sensor" }, descriptions.Select(m => m.Contents));
                Assert.All(descriptions, m => Assert.Equal("0", m.Layer));
            }
        }

        [Fact]
        public void ToggleLegendDescriptions_moves_the_descriptions_to_the_hidden_layer_and_back()
        {
            using (var cad = new Cad(Symbols()))
            {
                Files();
                InsertLegend(cad);
                cad.Run("Quavavan_ToggleLegendDescriptions");
                // Each call to Saved overwrites saved.dwg, so every check reads the state after
                // the latest toggle.
                Assert.All(Legend(cad.Saved()).OfType<MText>(), m => Assert.Equal("Quavavan_System_Transparency", m.Layer));
                cad.Run("Quavavan_ToggleLegendDescriptions");
                Assert.All(Legend(cad.Saved()).OfType<MText>(), m => Assert.Equal("0", m.Layer));
            }
        }

        [Fact]
        public void SetTypicalFloors_keeps_the_number_and_writes_the_note_or_empties_it_below_one()
        {
            // useri3=0 in the header gives an empty floor note at first; setting 4 stores it in
            // Useri3 and writes the note, and 0 empties the note again.
            using (var cad = new Cad(Drawing(0, Sensor("A"))))
            {
                Files();
                InsertLegend(cad);
                Assert.Equal("", FloorNote(cad.Saved()).TextString);
                cad.Run("Quavavan_SetTypicalFloors", "4");
                var db = cad.Saved();
                Assert.Equal(4, db.Useri3);
                Assert.Equal("Typical Floors: 4", FloorNote(db).TextString);
                cad.Run("Quavavan_SetTypicalFloors", "0");
                Assert.Equal("", FloorNote(cad.Saved()).TextString);
            }
        }

        /// <summary>Each sheet of the workbook by name, its rows as "cell|cell|cell" with shared strings resolved.</summary>
        static Dictionary<string, List<string>> Workbook(string file)
        {
            // Opened read-only. Shared-string cells are resolved by their index into the strings
            // list, and other cells use their raw text.
            using (var doc = SpreadsheetDocument.Open(file, false))
            {
                var wb = doc.WorkbookPart;
                var strings = wb.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().Select(s => s.InnerText).ToList();
                return wb.Workbook.Sheets.Elements<Sheet>().ToDictionary(s => s.Name.Value, s => ((WorksheetPart)wb.GetPartById(s.Id)).Worksheet.Descendants<Row>()
                    .Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.DataType.Value == CellValues.SharedString ? strings[int.Parse(c.CellValue.Text)] : c.CellValue.Text))).ToList());
            }
        }

        /// <summary>
        /// The second export does not overwrite test.xlsx but writes test (1).xlsx, and both hold
        /// the same sheets. Switches comes before Sensors because Drawing defines the WS block
        /// before OS1. "WS||1" is name, empty description and count.
        /// </summary>
        [Fact]
        public void ExportSymbols_writes_a_sheet_per_tab_beside_the_drawing_with_an_index_when_it_exists()
        {
            using (var cad = new Cad(Symbols()))
            {
                cad.Run("Quavavan_ExportSymbols");
                cad.Run("Quavavan_ExportSymbols");
                foreach (var file in new[] { "test.xlsx", "test (1).xlsx" })
                {
                    var sheets = Workbook(file);
                    Assert.Equal(new[] { "Switches", "Sensors" }, sheets.Keys);
                    Assert.Equal(new[] { "WS||1" }, sheets["Switches"]);
                    Assert.Equal(new[] { "OS1=A|Occupancy sensor|2", "OS1=B|Occupancy sensor|1" }, sheets["Sensors"]);
                }
            }
        }

        /// <summary>
        /// Only dynamic blocks (those with a VISIBILITY line) named Quavavan-Hubbell__tab__name are
        /// exported, and only when a matching Symbol_ block exists. A suffix after the name is
        /// dropped, and the tab can itself contain "__": Radio__Sensors__OS1_Outside gives tab
        /// Radio__Sensors and name OS1.
        /// </summary>
        [Theory]
        [InlineData("Quavavan-Hubbell__Sensors__OS1_m2", true, "Sensors:OS1")]
        [InlineData("Quavavan-Hubbell__Sensors__OS1_Outside_Inside", true, "Sensors:OS1")]
        [InlineData("Quavavan-Hubbell__Radio__Sensors__OS1_Outside", true, "Radio__Sensors:OS1")]
        [InlineData("Quavavan-Hubbell__Sensors__OS1", false, null)]
        [InlineData("Quavavan-Lutron__Sensors__OS1", true, null)]
        [InlineData("Quavavan-Hubbell__Sensors__OS2", true, null)]
        public void ExportSymbols_takes_dynamic_Hubbell_blocks_with_a_symbol_block_and_parses_their_tab_and_name(string block, bool dynamic, string expected)
        {
            var lines = new[] { "QUAVAVAN DRAWING", "BLOCK name=Symbol_OS1", "CIRCLE center=0,0,0 radius=3", "BLOCK name=" + block, "CIRCLE center=0,0,0 radius=3" }
                .Concat(dynamic ? new[] { "VISIBILITY name=vRange states=All" } : new string[0])
                .Concat(new[] { "BLOCK name=*Model_Space", "INSERT block=" + block + " at=0,0,0" }).ToArray();
            using (var cad = new Cad(lines))
            {
                cad.Run("Quavavan_ExportSymbols");
                var sheets = Workbook("test.xlsx");
                // Each exported sheet must hold exactly one row; expected is null when no sheet is
                // written.
                Assert.Equal(expected, sheets.Select(s => s.Key + ":" + s.Value.Single().Split('|')[0]).SingleOrDefault());
            }
        }

        /// <summary>
        /// Heading matching ignores case and accepts any family in a multi-family heading, but
        /// "Sensor" does not match "Sensors". The switches note above is skipped because no switch
        /// is inserted, so a shown note is numbered 1.
        /// </summary>
        [Theory]
        [InlineData("-- ALL", true)]
        [InlineData("-- sensors", true)]
        [InlineData("-- Radios -- Sensors", true)]
        [InlineData("-- Sensors -- Radios", true)]
        [InlineData("-- Radios", false)]
        [InlineData("-- Sensor", false)]
        public void InsertLegend_numbers_only_the_notes_of_the_families_in_use(string heading, bool shown)
        {
            using (var cad = new Cad(Drawing(0, Sensor("A"))))
            {
                Files("-- Switches\nFirst note.\n" + heading + "\nThe note.\n");
                InsertLegend(cad);
                Assert.Equal(shown, Texts(cad.Saved()).Contains(" 1. The note."));
            }
        }

        /// <summary>
        /// Up to 12 symbols fit one column, and more are spread over two or three columns with the
        /// earlier columns taking the remainder: 25 over three columns is 8 each with 1 left over,
        /// giving 9, 8, 8. Columns are told apart by the X of their symbol inserts.
        /// </summary>
        [Theory]
        [InlineData(12, new[] { 12 })]
        [InlineData(13, new[] { 7, 6 })]
        [InlineData(24, new[] { 12, 12 })]
        [InlineData(25, new[] { 9, 8, 8 })]
        public void InsertLegend_splits_the_symbols_into_columns_past_12_and_24(int symbols, int[] columns)
        {
            using (var cad = new Cad(Drawing(0, Enumerable.Range(1, symbols).SelectMany(i => Sensor(i.ToString("00"))).ToArray())))
            {
                Files();
                InsertLegend(cad);
                var inserts = Legend(cad.Saved()).OfType<BlockReference>();
                Assert.Equal(columns, inserts.GroupBy(b => b.Position.X).OrderBy(g => g.Key).Select(g => g.Count()));
            }
        }

        [Theory]
        [InlineData(false, true, "Could not find the Notes.txt file.")]
        [InlineData(true, false, "Could not find the Legend.dwg file.")]
        public void InsertLegend_stops_with_a_message_when_a_file_is_missing(bool notes, bool legend, string message)
        {
            using (var cad = new Cad(Symbols()))
            using (var dialogs = new Dialogs(Dialogs.Press(DialogResult.OK)))
            {
                // notes false passes null, so no notes file is written.
                Files(notes ? "-- ALL\nA note.\n" : null, legend);
                InsertLegend(cad);
                // Shown holds the dialog title followed by the message box text; the one answer
                // presses OK.
                Assert.Equal(new[] { "Quavavan: " + message + "\n\nProgram Canceled" }, dialogs.Shown);
                var db = cad.Saved();
                Assert.DoesNotContain(Cad.Objects(db), o => o is BlockReference b && b.Name.Contains("Symbol_Legend"));
            }
        }

        /// <summary>
        /// ColumnNameFromIndex is a static method reached by reflection. Names count from 1 with no
        /// zero digit: 27 gives AA, 53 gives BA, and 703 = 26 + 676 + 1 is the first three-letter
        /// name, AAA.
        /// </summary>
        [Theory]
        [InlineData(1u, "A")]
        [InlineData(26u, "Z")]
        [InlineData(27u, "AA")]
        [InlineData(52u, "AZ")]
        [InlineData(53u, "BA")]
        [InlineData(703u, "AAA")]
        public void Excel_column_names_go_on_past_Z(uint index, string name)
        {
            var method = typeof(Export.torlelinExport).Assembly.GetType("Export.WriteExcel").GetMethod("ColumnNameFromIndex");
            Assert.Equal(name, method.Invoke(null, new object[] { index }));
        }
    }
}
