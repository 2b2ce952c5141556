using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Quavavan.Tests
{
    /// <summary>Part 007 BelneNia: symbol display states, attribute prompts, the palette insert and the palettes.</summary>
    public class BelneNiaTests
    {
        /// <summary>
        /// Twelve visibility states, each with an Nw twin that hides the wipeout.
        /// </summary>
        static readonly string[] States = { "All", "AllNw", "Symbol", "SymbolNw", "Range", "RangeNw", "Ir", "IrNw", "OutsideRadio", "OutsideRadioNw", "InsideRadio", "InsideRadioNw" };

        /// <summary>A Quavavan symbol as part 013 builds it (in <paramref name="block"/>, or as the block Quavavan__Sensors__name).</summary>
        static string[] Symbol(string name, bool radio = false, string block = null)
        {
            // A state stays visible when it starts with one of the shown names. For All and Range,
            // AllNw and RangeNw stay visible too, and the other eight are hidden.
            string HiddenBut(params string[] shown) => string.Join(",", States.Where(s => !shown.Any(s.StartsWith)));
            return new[]
            {
                "BLOCK name=Symbol_" + name, "CIRCLE center=0,0,0 radius=3",
                "BLOCK name=Range_" + name, "CIRCLE center=0,0,0 radius=30",
                "BLOCK name=IR_" + name, "CIRCLE center=0,0,0 radius=20",
                "BLOCK name=Wipeout_" + name, "WIPEOUT points=\"-3,-3;3,-3;3,3;-3,3\"",
                "BLOCK name=" + (block ?? "Quavavan__Sensors__" + name), "VISIBILITY name=vRange states=" + string.Join(",", States),
                "INSERT block=Range_" + name + " hidein=" + HiddenBut("All", "Range"),
                "INSERT block=IR_" + name + " hidein=" + HiddenBut("All", "Ir"),
                "INSERT block=Wipeout_" + name + " hidein=" + string.Join(",", States.Where(s => s.EndsWith("Nw"))),
                radio ? "ATTDEF tag=Radio text=\"10;20\" const=1" : "ATTDEF tag=Description text=Sensor const=1",
                "ATTDEF tag=# prompt=Type: at=4,0,0 height=2",
                "INSERT block=Symbol_" + name,
            };
        }

        static string[] Drawing(params string[][] parts) => parts.SelectMany(p => p).ToArray();
        static string[] ModelSpace(params string[] lines) => new[] { "BLOCK name=*Model_Space" }.Concat(lines).ToArray();
        static string[] Insert(string handle, string block, string vis, string at = "0,0,0") =>
            new[] { $"INSERT handle={handle} block={block} at={at} vis={vis}", $"ATTRIB tag=# text=A at={at} height=2" };

        static BlockReference Ref(Database db, string handle) => Cad.Objects(db).OfType<BlockReference>().Single(b => b.Handle.ToString() == handle);
        /// <summary>
        /// The first dynamic property is the vRange visibility state.
        /// </summary>
        static string State(Database db, string handle) => (string)Ref(db, handle).DynamicBlockReferencePropertyCollection[0].Value;
        static string Nod(Database db, string key)
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // Returns null when the key is absent; otherwise the first value as text.
                return nod.Contains(key) ? ((Xrecord)trans.GetObject(nod.GetAt(key), OpenMode.ForRead)).Data.AsArray()[0].Value.ToString() : null;
            }
        }

        [Fact]
        public void BringToFront_moves_symbols_and_legends_to_the_top()
        {
            using (var cad = new Cad(Drawing(Symbol("OS1"), new[] { "BLOCK name=Symbol_Legend", "LINE from=0,0,0 to=1,1,0" },
                ModelSpace("INSERT handle=100 block=Quavavan__Sensors__OS1", "INSERT handle=101 block=Symbol_Legend", "LINE handle=102 from=0,0,0 to=5,5,0", "INSERT handle=103 block=Symbol_OS1"),
                new[] { "BLOCK name=*Paper_Space", "INSERT handle=200 block=Quavavan__Sensors__OS1" })))
            {
                cad.Run("Quavavan_BringToFront");
                // Only model space is listed. The plain line and the Symbol_OS1 insert come first,
                // followed by the symbol and the legend, in their old order.
                Assert.Equal(new[] { "102", "103", "100", "101" }, Cad.Objects(cad.Saved()).Select(o => o.Handle.ToString()));
            }
        }

        [Fact]
        public void FrameOff_and_FrameOn_record_the_setting_and_add_or_drop_Nw()
        {
            using (var cad = new Cad(Drawing(Symbol("OS1"), ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "All").Concat(Insert("101", "Quavavan__Sensors__OS1", "IrNw")).ToArray()))))
            {
                cad.Run("Quavavan_FrameOff");
                var db = cad.Saved();
                // FrameOff adds Nw only where it is missing, so IrNw is kept.
                Assert.Equal(new[] { "AllNw", "IrNw", "false" }, new[] { State(db, "100"), State(db, "101"), Nod(db, "WipeoutOnOff") });
                cad.Run("Quavavan_FrameOn");
                db = cad.Saved();
                Assert.Equal(new[] { "All", "Ir", "true" }, new[] { State(db, "100"), State(db, "101"), Nod(db, "WipeoutOnOff") });
            }
        }

        [Fact]
        public void WaxOff_and_WaxOnAll_set_every_symbol_and_keep_Nw()
        {
            // 102: a symbol without a Symbol state keeps its state
            using (var cad = new Cad(Drawing(Symbol("OS1"), new[] { "BLOCK name=Quavavan__Sensors__X", "VISIBILITY name=vRange states=All,Range" },
                ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "All").Concat(Insert("101", "Quavavan__Sensors__OS1", "RangeNw")).Concat(Insert("102", "Quavavan__Sensors__X", "All")).ToArray()))))
            {
                cad.Run("Quavavan_WaxOff");
                var db = cad.Saved();
                // Symbol X has no Symbol state, so it keeps All.
                Assert.Equal(new[] { "Symbol", "SymbolNw", "All" }, new[] { State(db, "100"), State(db, "101"), State(db, "102") });
                cad.Run("Quavavan_WaxOnAll");
                db = cad.Saved();
                Assert.Equal(new[] { "All", "AllNw" }, new[] { State(db, "100"), State(db, "101") });
            }
        }

        [Fact]
        public void WaxOnSelect_shows_all_on_the_picked_symbols_only()
        {
            using (var cad = new Cad(Drawing(Symbol("OS1"), ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "Symbol").Concat(Insert("101", "Quavavan__Sensors__OS1", "Symbol")).ToArray()))))
            {
                cad.Run("Quavavan_WaxOnSelect", "101");
                var db = cad.Saved();
                Assert.Equal(new[] { "Symbol", "All" }, new[] { State(db, "100"), State(db, "101") });
            }
        }

        [Fact]
        public void WaxIR_toggles_Range_and_Ir_on_symbols_with_attributes_but_not_on_radios()
        {
            using (var cad = new Cad(Drawing(Symbol("OS1"), Symbol("RD1", radio: true),
                ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "All").Concat(Insert("101", "Quavavan__Sensors__RD1", "All"))
                    .Concat(new[] { "INSERT handle=102 block=Quavavan__Sensors__OS1 vis=All" }).ToArray()))))
            {
                cad.Run("Quavavan_WaxIR");
                // Read without saving. Which of Ir and Range comes first is not fixed, so the two
                // results are compared sorted.
                string first = State(cad.Db, "100");
                cad.Run("Quavavan_WaxIR");
                var db = cad.Saved();
                Assert.Equal(new[] { "Ir", "Range" }, new[] { first, State(db, "100") }.OrderBy(s => s));
                // 101 is a radio, and 102 has no attribute, so both keep All.
                Assert.Equal(new[] { "All", "All" }, new[] { State(db, "101"), State(db, "102") });
            }
        }

        [Fact]
        public void DefaultOnOff_toggles_and_says_the_default_range()
        {
            using (var cad = new Cad(ModelSpace()))
            {
                Assert.Contains("Default Range OFF", cad.Run("Quavavan_DefaultOnOff"));
                // Turning the default range off stores false under DefaultRangeOff.
                Assert.Equal("false", Nod(cad.Saved(), "DefaultRangeOff"));
                Assert.Contains("Default Range ON", cad.Run("Quavavan_DefaultOnOff"));
                Assert.Equal("true", Nod(cad.Saved(), "DefaultRangeOff"));
            }
        }

        [Fact]
        public void Attribute_prompt_files_decide_ATTREQ_for_a_symbol_file()
        {
            using (var cad = new Cad(Drawing(Symbol("OS1", block: "OS1"), ModelSpace("INSERT handle=100 block=OS1"))))
            {
                File.WriteAllLines("OS1.dwg", ModelSpace());
                short AttreqAfterSetting()
                {
                    // ATTREQ is reset to 1 each time, so the value read back is the one the call
                    // set.
                    AcApp.SetSystemVariable("ATTREQ", 1);
                    cad.Run("(Quavavan_SetAttSystemVariable \"OS1.dwg\")");
                    return (short)AcApp.GetSystemVariable("ATTREQ");
                }
                cad.Run("Quavavan_ClearAttSetting");
                Assert.Equal(1, AttreqAfterSetting());
                Assert.Contains("Att Default Display OFF", cad.Run("Quavavan_AttDefaultOnOff"));
                Assert.Equal(0, AttreqAfterSetting());
                // A per-symbol AttOn outranks the default of off until UseDefault clears it.
                cad.Run("Quavavan_AttOn", "100");
                Assert.Equal(1, AttreqAfterSetting());
                cad.Run("Quavavan_UseDefault", "100");
                Assert.Equal(0, AttreqAfterSetting());
                cad.Run("Quavavan_AttOn", "100");
                cad.Run("Quavavan_ClearAttSetting");
                Assert.Equal(1, AttreqAfterSetting());
                // ClearAttSetting also puts the default display back on, so the next toggle
                // reports OFF again.
                Assert.Contains("Att Default Display OFF", cad.Run("Quavavan_AttDefaultOnOff"));
                Assert.Contains("Att Default Display ON", cad.Run("Quavavan_AttDefaultOnOff"));
            }
        }

        [Theory]
        [InlineData("false", "false", "SymbolNw")]
        [InlineData("maybe", "", "All")]
        public void SetFrameAndRange_applies_the_recorded_settings_to_the_last_symbol(string frame, string range, string state)
        {
            // A frame of false adds Nw, and a range of false shows Symbol. Any other text leaves
            // All. Only the last insert, 101, changes.
            using (var cad = new Cad(Drawing(new[] { $"XRECORD key=WipeoutOnOff data=1:{frame}", $"XRECORD key=DefaultRangeOff data=\"1:{range}\"" },
                Symbol("OS1"), ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "All").Concat(Insert("101", "Quavavan__Sensors__OS1", "All")).ToArray()))))
            {
                cad.Run("(Quavavan_SetFrameAndRange)");
                var db = cad.Saved();
                Assert.Equal(new[] { "All", state }, new[] { State(db, "100"), State(db, "101") });
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("C:\\Quavavan_Software\\")]   // a path with backslashes, as the palette gives it
        public void PaletteCommand_inserts_the_symbol_drawing_on_layer_HBA_and_puts_the_layer_back(string folder)
        {
            using (var cad = new Cad(ModelSpace()))
            {
                string file = Path.Combine(folder, "00-Quavavan__Sensors__OS1.dwg");
                if (folder != "") Directory.CreateDirectory(folder);
                File.WriteAllLines(file, Symbol("OS1", block: "*Model_Space"));
                // Answers: the file, four option slots, the insertion point, and the attribute
                // text.
                var output = cad.Run("Quavavan_PaletteCommand", file, "Empty", "Empty", "Empty", "Empty", "50,60", "Z");
                var db = cad.Saved();
                var br = Cad.Objects(db).OfType<BlockReference>().Single();
                // The block takes the file name without extension, goes on layer HBA, and shows
                // All.
                Assert.Equal(new object[] { "00-Quavavan__Sensors__OS1", 50.0, 60.0, "HBA", "All" }, new object[] { br.Name, br.Position.X, br.Position.Y, br.Layer, State(db, br.Handle.ToString()) });
                Assert.Equal("Z", ((AttributeReference)br.AttributeCollection.Cast<ObjectId>().Single().GetObject(OpenMode.ForRead)).TextString);
                // The current layer goes back to 0 and ATTREQ back to 1 after the insert.
                Assert.Equal(new object[] { "0", (short)1 }, new[] { AcApp.GetSystemVariable("CLAYER"), AcApp.GetSystemVariable("ATTREQ") });
                Assert.DoesNotContain("error", output);
            }
        }

        [Theory]
        [InlineData("Quavavan_PaletteCommand", "00-Quavavan__Sensors__OS1.dwg", "Empty", "Empty", "Empty", "Empty", "*Cancel*")]
        [InlineData("Quavavan_PaletteCommand", "00-Quavavan__Sensors__OS1.dwg", "Empty", "*Cancel*")]
        [InlineData("Quavavan_PaletteCommand", "", "Empty", "Empty", "Empty", "Empty")]
        [InlineData("Quavavan_WaxOnSelect", "")]
        [InlineData("Quavavan_AttOn", "*Cancel*")]
        public void A_cancel_or_an_empty_answer_ends_the_job_without_a_change(string command, params string[] answers)
        {
            using (var cad = new Cad(Drawing(Symbol("OS1"), ModelSpace(Insert("100", "Quavavan__Sensors__OS1", "Symbol")))))
            {
                File.WriteAllLines("00-Quavavan__Sensors__OS1.dwg", Symbol("OS1", block: "*Model_Space"));
                cad.Run("Quavavan_ClearAttSetting");
                cad.Run(command, answers);
                var db = cad.Saved();
                Assert.Equal("Symbol", State(db, Cad.Objects(db).OfType<BlockReference>().Single().Handle.ToString()));
                Assert.Equal(new object[] { "0", (short)1 }, new[] { AcApp.GetSystemVariable("CLAYER"), AcApp.GetSystemVariable("ATTREQ") });
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "\\Prompt.txt")));
            }
        }

        [Theory]
        [InlineData("10", "7.5")]
        [InlineData("30", "3.75")]
        [InlineData("high", "0.25")]
        public void PaletteCommand_gives_a_listed_part_a_yellow_jacket_for_its_mounting_height(string feet, string factor)
        {
            using (var cad = new Cad(ModelSpace()))
            {
                Directory.CreateDirectory("C:\\Quavavan_Software\\");
                File.WriteAllLines(Path.Combine("C:\\Quavavan_Software\\", "MountingHeightPartsRules.txt"),
                    new[] { "PART:OS1", "DIAMETER:48", "DEFAULT:1", "RULE:12-20:1.25", "PART:WSP-1", "DIAMETER:48", "DEFAULT:0.25", "RULE:8-12:1.5" });
                File.WriteAllLines("01-Quavavan__Sensors__WSP-1.dwg", Symbol("WSP-1", block: "*Model_Space"));
                using (new Dialogs(Dialogs.Fill("OK", "TextBox", feet)))
                    cad.Run("Quavavan_PaletteCommand", "01-Quavavan__Sensors__WSP-1.dwg", "Empty", "Empty", "Empty", "YellowJacket", "5,5", "");
                var db = cad.Saved();
                // The block name gets _m plus the factor, and its IR insert is scaled by that
                // factor. A height that is not a number uses the part's DEFAULT of 0.25.
                Assert.Equal("01-Quavavan__Sensors__WSP-1_m" + factor, Cad.Objects(db).OfType<BlockReference>().Single().Name);
                var ir = Cad.Objects(db, "01-Quavavan__Sensors__WSP-1_m" + factor).OfType<BlockReference>().Single(b => b.Name == "IR_WSP-1");
                Assert.Equal(double.Parse(factor), ir.ScaleFactors.X, 6);
            }
        }

        [Theory]
        [InlineData("Quavavan_ToolPalette", "C:\\Quavavan_Software\\", "ToolPalettes")]
        [InlineData("Quavavan_ShowOnelinePalette", "C:\\Quavavan_Software\\", "OnelinePalettes")]
        [InlineData("Quavavan_ShowStandardPalette", "C:\\Users\\Quavavan\\AppData\\Roaming\\Autodesk\\AutoCAD 2024\\R24.3\\enu", "Support\\ToolPalette")]
        public void Palette_commands_load_the_catalogs_of_their_folder(string command, string folder, string catalogs)
        {
            using (var cad = new Cad(ModelSpace()))
            {
                // The standard palette's catalogs sit under the user's roaming AutoCAD profile.
                // The other two sit under the software folder.
                string path = Path.Combine(folder, catalogs);
                Directory.CreateDirectory(Path.Combine(path, "Palettes"));
                File.WriteAllText(Path.Combine(path, "Quavavan.atc"),
                    "<Catalog><Palettes><Palette><Url href=\"Palettes\\Sensors.atc\"/><Properties><ItemName>Sensors</ItemName></Properties></Palette></Palettes></Catalog>");
                File.WriteAllText(Path.Combine(path, "Palettes", "Sensors.atc"), "<Palette><Tools><Tool><Data><Macro>Quavavan_PaletteCommand;x.dwg;</Macro></Data></Tool></Tools></Palette>");
                var output = cad.Run(command);
                Assert.Contains("Loaded catalog Quavavan.atc", output);
                // The output lists each palette with the count of tools in its .atc file.
                Assert.Contains("Tool palettes: Sensors (1 tools)", output);
            }
        }
    }
}
