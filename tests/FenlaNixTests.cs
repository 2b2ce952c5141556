/*
 * Tests for the palette commands that build dynamic symbol drawings and tool palettes from a
 * master drawing, and that update the program folder. Start makes a Cad session and then reruns
 * the static initializer of torlelinFenlaNix, so its static folder fields point under the new
 * working directory. Master writes the master drawing into lib and runs UpdateEverythingElse
 * first, so that the program folder is created by the plug-in. Build then answers BuildPalette's
 * file dialog. Charts and Symbols together form the master: the range, IR and radio charts with
 * one box each, and a symbol chart of three symbols.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using FenlaNix;
using Xunit;

namespace Quavavan.Tests
{
    public class FenlaNixTests
    {
        // The master: a symbol chart (3 symbols) with its text boxes, and the range, IR and radio charts with one box each.
        static readonly string[] Charts =
        {
            "BLOCK name=*Model_Space",
            "TEXT text=*HAR*Index:1*Name:Range*Size:10x10*TitleHeight:2 at=100,100,0 align=100,100,0 height=1 hmode=TextLeft vmode=TextTop",
            "TEXT text=R30 at=101,98.5,0 height=1", "CIRCLE center=105,93,0 radius=4",
            "TEXT text=*HAI*Index:1*Name:IR*Size:10x10*TitleHeight:2 at=200,100,0 align=200,100,0 height=1 hmode=TextLeft vmode=TextTop",
            "TEXT text=IR1 at=201,98.5,0 height=1", "LINE from=201,93,0 to=209,93,0",
            "TEXT text=*HAX*Index:1*Name:OutRadio*Size:10x10*TitleHeight:2 at=300,100,0 align=300,100,0 height=1 hmode=TextLeft vmode=TextTop",
            "TEXT text=OR1 at=301,98.5,0 height=1", "CIRCLE center=305,93,0 radius=4.5 color=1",
            "TEXT text=*HAY*Index:1*Name:InRadio*Size:10x10*TitleHeight:2 at=400,100,0 align=400,100,0 height=1 hmode=TextLeft vmode=TextTop",
            "TEXT text=IN1 at=401,98.5,0 height=1", "CIRCLE center=405,93,0 radius=2",
        };
        /// <summary>
        /// OS1 is fully described by its "Key: value" texts, while WSP-2 and X_YJM150 have only a
        /// Name and one line each; rows are 10 units apart inside the 10x10 chart.
        /// </summary>
        static readonly string[] Symbols =
        {
            "TEXT text=*HAS*Index:1*Name:Sensors*Size:10x10*TitleHeight:2 at=0,100,0 align=0,100,0 height=1 hmode=TextLeft vmode=TextTop",
            "CIRCLE center=5,93,0 radius=1", "TEXT text=# at=4,92,0 height=0.5", "TEXT text=<-R-> at=6,95,0 height=0.5",
            "WIPEOUT points=3,91;7,91;7,95;3,95;3,91",
            "TEXT text=\"Name: OS1\" at=11,97,0 height=0.5", "TEXT text=\"Des: Sensor\" at=11,96,0 height=0.5",
            "TEXT text=\"Range: R30\" at=11,95,0 height=0.5", "TEXT text=\"Ir: IR1\" at=11,94,0 height=0.5",
            "TEXT text=\"OutsideRadio: OR1\" at=11,93,0 height=0.5", "TEXT text=\"InsideRadio: IN1\" at=11,92,0 height=0.5",
            "TEXT text=\"Const: Volt:24\" at=11,91,0 height=0.5",
            "LINE from=3,83,0 to=7,83,0", "TEXT text=\"Name: WSP-2\" at=11,87,0 height=0.5",
            "LINE from=3,73,0 to=7,73,0", "TEXT text=\"Name: X_YJM150\" at=11,77,0 height=0.5",
        };

        /// <summary>A session whose plug-in folders are those of its working directory (the folders are static fields).</summary>
        static Cad Start()
        {
            // The order matters: the Cad constructor changes the working directory, and only
            // afterwards is the type initializer invoked so the folders are recomputed from it.
            var cad = new Cad();
            typeof(torlelinFenlaNix).TypeInitializer.Invoke(null, null);
            // lib stands for the network location the commands copy files from.
            Directory.CreateDirectory("lib");
            return cad;
        }

        /// <summary>
        /// The Sensors chart is written into a "01_Sensors" folder under the blocks folder.
        /// </summary>
        static string ChartFolder => Path.Combine(torlelinFenlaNix.blocksFolder.FullName, "01_Sensors");

        /// <summary>
        /// Writes the master; the symbols' thumbnails are put in the chart's Images folder, as ExtractImage (WPF, not run
        /// under Mono) is skipped for them. BuildPalette empties the program folder unless the plug-in saw it missing
        /// before (its folders are DirectoryInfo fields, which keep what they first saw): UpdateEverythingElse makes it first.
        /// </summary>
        static string Master(Cad cad, string[] drawing, params string[] symbols)
        {
            // The master must be named MasterSymbolTables.dwg; any other drawing is refused.
            string master = Path.GetFullPath(Path.Combine("lib", "MasterSymbolTables.dwg"));
            File.WriteAllLines(master, drawing);
            // The first answer picks the master in the file dialog, and the second presses OK on
            // the message that follows.
            using (new Dialogs(Dialogs.OpenFile(master), Dialogs.Press(DialogResult.OK)))
                cad.Run("Quavavan_UpdateEverythingElse");
            Directory.CreateDirectory(Path.Combine(ChartFolder, "Images"));
            // Empty .bmp files named after each symbol are placed where the thumbnails are
            // expected.
            foreach (var name in symbols) File.WriteAllText(Path.Combine(ChartFolder, "Images", "Quavavan__Sensors__" + name + ".bmp"), "");
            return master;
        }

        static string Build(Cad cad, string master)
        {
            // Only the file dialog is answered; any later dialog gets Cancel from Dialogs.
            using (new Dialogs(Dialogs.OpenFile(master)))
                return cad.Run("Quavavan_BuildPalette");
        }

        [Fact]
        public void BuildPalette_makes_the_dynamic_symbol_drawings_and_the_palette()
        {
            using (var cad = Start())
            {
                // Legend.dwg in lib must reach the program folder, which the assertion below
                // checks.
                File.WriteAllText(Path.Combine("lib", "Legend.dwg"), "QUAVAVAN DRAWING");
                string master = Master(cad, Charts.Concat(Symbols).ToArray(), "OS1", "WSP-2", "X_YJM150");
                File.WriteAllText(Path.Combine(ChartFolder, "OS.dwg"), "QUAVAVAN DRAWING"); // a drawing with a short name is a tool too
                string output = Build(cad, master);
                // The three tools are OS1, WSP-2 and the short-named OS.dwg; X_YJM150 is not
                // counted.
                Assert.EndsWith("Loaded catalog Quavavan.atc\nTool palettes: Sensors (3 tools)", output);
                Assert.EndsWith("Loaded catalog Quavavan.atc\nTool palettes: Sensors (3 tools)", cad.Run("Quavavan_ToolPalette")); // part 007 finds it
                // After building, the active document is the test drawing again.
                Assert.Equal(Path.GetFullPath("test.dwg"), Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Name);
                Assert.True(File.Exists(Path.Combine(torlelinFenlaNix.coreProgramFolder.FullName, "Legend.dwg")));
                // three symbols a pass: the drawing is reopened for the third
                var files = Directory.GetFiles(ChartFolder, "*-*.dwg").Select(Path.GetFileName).OrderBy(f => f).ToArray();
                // Each symbol drawing is prefixed with its two-digit index in the chart.
                Assert.Equal(new[] { "00-Quavavan__Sensors__OS1.dwg", "01-Quavavan__Sensors__WSP-2.dwg", "02-Quavavan__Sensors__X_YJM150.dwg" }, files);

                var db = new Database(false, true);
                db.ReadDwgFile(Path.Combine(ChartFolder, files[0]), FileShare.Read, true, "");
                var space = Cad.Objects(db);
                // Each chart block is named after its chart and the symbol's value for it (Range:
                // R30 gives Range_R30), followed by the wipeout and the symbol itself.
                Assert.Equal(new[] { "Range_R30", "IR_IR1", "OutRadio_OR1", "InRadio_IN1", "Wipeout_OS1", "Symbol_OS1" },
                    space.OfType<BlockReference>().Select(r => r.Name));
                // Constant attributes come from the text rows: the description is upper-cased,
                // "Const: Volt:24" becomes VOLT=24, and Radio pairs the radii of the IN1 and OR1
                // circles, 2 and 4.5.
                Assert.Equal(new[] { "#", "Description=SENSOR", "VOLT=24", "Radio=2;4.5" },
                    space.OfType<AttributeDefinition>().Select(a => a.Constant ? a.Tag + "=" + a.TextString : a.Tag));
                Assert.Single(Cad.Objects(db, "Symbol_OS1").OfType<Circle>());
                // The color 1 given to the OR1 circle becomes 0 (ByBlock) in the generated block.
                Assert.Equal(0, ((Entity)Cad.Objects(db, "OutRadio_OR1")[0]).ColorIndex);
                string text = File.ReadAllText(Path.Combine(ChartFolder, files[0]));
                // Every visibility state has an Nw variant.
                Assert.Contains("VISIBILITY name=vRange states=All,AllNw,Symbol,SymbolNw,Range,RangeNw,Ir,IrNw,OutsideRadio,OutsideRadioNw,InsideRadio,InsideRadioNw", text);
                Assert.Contains("hidein=Symbol,SymbolNw,Ir,IrNw,OutsideRadio,OutsideRadioNw,InsideRadio,InsideRadioNw block=Range_R30 at=1,2,0", text);
                // The wipeout is hidden in every Nw state.
                Assert.Contains("hidein=AllNw,SymbolNw,RangeNw,IrNw,OutsideRadioNw,InsideRadioNw block=Wipeout_OS1", text);

                // the tools: named after the symbol, the _YJM variant left out, a WSP symbol with the YellowJacket option
                string palette = File.ReadAllText(Path.Combine(torlelinFenlaNix.corePaletteFolder.FullName, "Palettes", "Sensors.atc"));
                // Captures each tool's item name and the word after three Empty fields; the name
                // must match the file's __name.dwg suffix.
                Assert.Equal(new[] { "OS1;Empty", "WSP-2;YellowJacket" }, Regex.Matches(palette, @"<ItemName>(.*)</ItemName>(?s:.*?)__\1\.dwg;Empty;Empty;Empty;(\w+);")
                    .Cast<Match>().Select(m => m.Groups[1].Value + ";" + m.Groups[2].Value));
            }
        }

        /// <summary>
        /// Each row drops the header whose text starts with the given code and/or adds a
        /// replacement header. A symbol header without Index produces no palette, and one with a
        /// malformed Size produces a palette with 0 tools.
        /// </summary>
        [Theory]
        [InlineData(null, "*HAS*", "No Symbol Charts found!")]
        [InlineData("*HAS*Index:1*Size:10x10*TitleHeight:2", "*HAS*", "No Symbol Charts found!")]
        [InlineData(null, "*HAI*", "No Range Chart not found!")]
        [InlineData("*HAR*Index:2*Name:Range2*Size:10x10*TitleHeight:2", null, "Too many Range Charts found!")]
        [InlineData(null, "*HAX*", "No outside radio range chart found!")]
        [InlineData(null, "*HAY*", "No inside radio range chart found!")]
        [InlineData("*HAS*Name:Sensors*Size:10x10*TitleHeight:2", "*HAS*", "\nTool palettes: ")]
        [InlineData("*HAS*Index:1*Name:Sensors*Size:10by10*TitleHeight:2", "*HAS*", "Loaded catalog Quavavan.atc\nTool palettes: Sensors (0 tools)")]
        public void BuildPalette_checks_the_charts_and_their_headers(string header, string dropped, string message)
        {
            using (var cad = Start())
            {
                // Filtering on "text=" plus the code removes only the header TEXT line, not the
                // chart's contents.
                var drawing = Charts.Concat(Symbols).Where(l => dropped == null || !l.Contains("text=" + dropped)).ToList();
                if (header != null) drawing.Add("TEXT text=" + header + " at=0,100,0 align=0,100,0 height=1 hmode=TextLeft vmode=TextTop");
                string master = Path.GetFullPath(Path.Combine("lib", "MasterSymbolTables.dwg"));
                File.WriteAllLines(master, drawing);
                // A file left in the blocks folder from an earlier build; it is gone in every
                // case, even when the charts are rejected.
                string stale = Path.Combine(torlelinFenlaNix.blocksFolder.FullName, "00_Old", "00-Old.dwg");
                Directory.CreateDirectory(Path.GetDirectoryName(stale));
                File.WriteAllText(stale, "");
                // Messages ending in "!" are followed by an empty palette list.
                Assert.EndsWith(message + (message.Contains("!") ? "\nTool palettes: " : ""), Build(cad, master));
                Assert.False(File.Exists(stale));
            }
        }

        [Fact]
        public void BuildPalette_refuses_another_drawing()
        {
            using (var cad = Start())
            {
                File.WriteAllText(Path.Combine("lib", "Other.dwg"), "QUAVAVAN DRAWING");
                using (var d = new Dialogs(Dialogs.OpenFile(Path.GetFullPath(Path.Combine("lib", "Other.dwg")))))
                {
                    cad.Run("Quavavan_BuildPalette");
                    Assert.Equal("Quavavan Automation: You must select the MasterSymbolTables drawing.\nProgram Canceled", d.Shown.Last());
                }
                // The program folder is never created when the master is refused.
                Assert.False(torlelinFenlaNix.coreProgramFolder.Exists);
            }
        }

        [Fact]
        public void BuildPalette_stops_when_a_file_cannot_be_copied()
        {
            using (var cad = Start())
            {
                string master = Master(cad, Charts.Concat(Symbols).ToArray());
                File.WriteAllText(Path.Combine("lib", "Notes.txt"), "");
                // A directory with the file's name sits where the copy goes, so copying Notes.txt
                // fails.
                Directory.CreateDirectory(Path.Combine(torlelinFenlaNix.coreProgramFolder.FullName, "Notes.txt", "Notes.txt")); // in the way
                using (var d = new Dialogs(Dialogs.OpenFile(master)))
                {
                    Assert.DoesNotContain("Tool palettes", cad.Run("Quavavan_BuildPalette"));
                    Assert.Equal("Quavavan: Could not copy Notes.txt from the network location.\nProgram Canceled", d.Shown.Last());
                }
            }
        }

        /// <summary>
        /// Files in the program folder's top level are replaced by those in lib (Old.txt is
        /// removed), the master itself is not copied, and the ToolPalettes subfolder is left in
        /// place.
        /// </summary>
        [Fact]
        public void UpdateEverythingElse_replaces_the_program_folder_files()
        {
            using (var cad = Start())
            {
                string core = torlelinFenlaNix.coreProgramFolder.FullName;
                Directory.CreateDirectory(Path.Combine(core, "ToolPalettes"));
                File.WriteAllText(Path.Combine(core, "Old.txt"), "");
                File.WriteAllText(Path.Combine(core, "ToolPalettes", "Quavavan.atc"), "");
                File.WriteAllText(Path.Combine("lib", "MasterSymbolTables.dwg"), "QUAVAVAN DRAWING");
                File.WriteAllText(Path.Combine("lib", "Legend.dwg"), "QUAVAVAN DRAWING");
                File.WriteAllText(Path.Combine("lib", "Devices.txt"), "OS1");
                using (var d = new Dialogs(Dialogs.OpenFile(Path.GetFullPath(Path.Combine("lib", "MasterSymbolTables.dwg")))))
                {
                    cad.Run("Quavavan_UpdateEverythingElse");
                    Assert.Equal("Quavavan: Update is completed", d.Shown.Last());
                }
                Assert.Equal(new[] { "Devices.txt", "Legend.dwg" }, Directory.GetFiles(core).Select(Path.GetFileName).OrderBy(f => f));
                Assert.True(File.Exists(Path.Combine(core, "ToolPalettes", "Quavavan.atc")));
            }
        }
    }
}
