using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using SydeTiaExtension;
using Xunit;

namespace Quavavan.Tests
{
    public class AutoConnectTests
    {
        /// <summary>
        /// Separator between the two symbol names and the connection type on each line of
        /// DefaultConnections.txt.
        /// </summary>
        const string D = "<----<>---->";
        /// <summary>
        /// Each connection type is kept here as TYPE.lin, whose first line is *TYPE, and TYPE.txt,
        /// which holds the layer and then the colour.
        /// </summary>
        static string InFolder(string name) => Path.Combine(@"C:\ProgramData\SydeTia\HubbellSoftware\Connections\", name);

        // A0: a controller whose nested block has the ports <AUTO-P1> and <P2> on layer VP; A1, A2: switches with a * attribute
        static string[] Drawing(params string[] more) => new[]
        {
            "LAYER name=VP",
            "BLOCK name=NXC_Ports",
            "MTEXT text=<AUTO-P1> at=0,1,0 height=0.5 layer=VP",
            "MTEXT text=<P2> at=0,-1,0 height=0.5 layer=VP",
            "BLOCK name=Ctl-Hubbell__NX__NXC",
            "CIRCLE center=0,0,0 radius=3",
            "INSERT block=NXC_Ports at=0,0,0",
            "BLOCK name=Dev-Hubbell__Sw",
            "CIRCLE center=0,0,0 radius=1",
            "ATTDEF tag=* prompt=Port text=\"\" at=0,-2,0 height=0.5",
            "BLOCK name=*Model_Space",
            "INSERT block=Ctl-Hubbell__NX__NXC at=0,0,0 handle=A0",
            "INSERT block=Dev-Hubbell__Sw at=20,0,0 handle=A1",
            "ATTRIB tag=* text=a1 at=20,-2,0 height=0.5",
            "INSERT block=Dev-Hubbell__Sw at=40,0,0 handle=A2",
            "ATTRIB tag=* text=a2 at=40,-2,0 height=0.5",
        }.Concat(more).ToArray();

        // the nested block of ports moved and turned a quarter inside the controller: <AUTO-P1> at 4,0 and <P2> at 6,0
        static string[] Turned(bool turned, string[] drawing) =>
            drawing.Select(l => turned ? l.Replace("NXC_Ports at=0,0,0", "NXC_Ports at=5,0,0 rot=1.5707963267948966") : l).ToArray();

        /// <summary>
        /// Finds the insert by handle and reads one attribute's text; First throws when the handle
        /// or the tag is absent.
        /// </summary>
        static string Att(Database db, string handle, string tag) =>
            Cad.Objects(db).OfType<BlockReference>().First(b => b.Handle.ToString() == handle).AttributeCollection.Cast<ObjectId>()
               .Select(id => (AttributeReference)id.GetObject(OpenMode.ForRead)).First(a => a.Tag == tag).TextString;

        static List<Arc> Arcs(Database db) => Cad.Objects(db).OfType<Arc>().ToList();

        /// <summary>
        /// Searches nested controls too; indexing throws when no list of that name exists.
        /// </summary>
        static List<string> Items(Form form, string list) => ((ListBox)form.Controls.Find(list, true)[0]).Items.Cast<string>().ToList();

        [Theory]
        [InlineData("Hubbell_StandardConnection_LNV", "LNV", 1)]
        [InlineData("Hubbell_StandardConnection_LVLNV", "LV-LNV", 5)]
        [InlineData("Hubbell_StandardConnection_FXBUS", "FX BUS", 5)]
        [InlineData("Hubbell_StandardConnection_NXNetwork", "NX NETWORK", 6)]
        [InlineData("Hubbell_StandardConnection_LV", "LV", 4)]
        [InlineData("Hubbell_StandardConnection_CAT5", "CAT5", 3)]
        public void Standard_connection_joins_the_picks_with_its_line_and_numbers_the_symbols_after_an_auto_port(string command, string type, int colour)
        {
            using (var cad = new Cad(Drawing()))
            using (new Dialogs(Dialogs.Fill("OK", "Items", "P1")))
            {
                // Three picks make two arcs, A0 to A1 and A1 to A2, and the final empty answer
                // ends the picking.
                cad.Run(command, "A0", "A1", "A2", "");
                var db = cad.Saved();
                var arcs = Arcs(db);
                Assert.Equal(2, arcs.Count);
                Assert.All(arcs, a => Assert.Equal(("MileZo", type, colour), (a.Layer, a.Linetype, a.ColorIndex)));
                // The first arc leaves the controller at port P1, which sits at 0,1,0 because the
                // nested port block is not moved.
                Assert.Contains(arcs, a => a.StartPoint.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(0, 1, 0)) < 0.01);
                Assert.Equal(new[] { "*" + type, "MileZo", colour.ToString() },
                    File.ReadAllLines(InFolder(type + ".lin")).Take(1).Concat(File.ReadAllLines(InFolder(type + ".txt"))));
                // P1 is an AUTO- port, so the switches after it are numbered in pick order: 01,
                // then 02.
                Assert.Equal(("01 : NXC", "02 : NXC"), (Att(db, "A1", "*"), Att(db, "A2", "*")));
            }
        }

        [Theory]
        [InlineData(false, "0,1,0", 0, -1)]
        [InlineData(true, "4,0,0", 6, 0)]
        public void Only_free_ports_are_offered_and_a_plain_port_numbers_nothing(bool turned, string p1, double x2, double y2)
        {
            List<string> offered = null;
            // The existing MileZo line ends at P1, so P1 counts as taken and only P2 is offered.
            // Turned moves P1 to 4,0 and P2 to 6,0.
            using (var cad = new Cad(Turned(turned, Drawing("LINE layer=MileZo from=" + p1 + " to=-10,0,0"))))
            using (new Dialogs(f => { offered = Items(f, "Items"); Dialogs.Fill("OK", "Items", "P2")(f); }))
            {
                cad.Run("Hubbell_StandardConnection_LV", "A0", "A1", "");
                var db = cad.Saved();
                Assert.Equal(new[] { "P2" }, offered);
                Assert.True(Arcs(db).Single().StartPoint.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(x2, y2, 0)) < 0.01);
                // P2 is a plain port, so A1 keeps its own text.
                Assert.Equal("a1", Att(db, "A1", "*"));
            }
        }

        [Theory]
        [InlineData("Hubbell_StandardConnection_LNV", "")]
        [InlineData("Hubbell_StandardConnection_LNV", "A0||")]   // the port dialog cancelled, then an empty pick
        [InlineData("Hubbell_StandardConnection_CAT5", "A1|*Cancel*")]
        [InlineData("Hubbell_AutoConnect", "A1|A2")]              // the connection selector cancelled
        [InlineData("Hubbell_DeviceTable", "")]
        public void A_cancel_or_an_empty_pick_changes_nothing(string command, string answers)
        {
            using (var cad = new Cad(Drawing()))
            using (new Dialogs())
            {
                // An empty string splits to one empty answer, which is an empty pick.
                cad.Run(command, answers.Split('|'));
                Assert.Empty(Arcs(cad.Saved()));
                // test.csv is the device table's output, so no table may be written.
                Assert.False(File.Exists("test.csv"));
            }
        }

        [Fact]
        public void Auto_connect_asks_for_a_type_made_in_the_manager_and_then_uses_it_as_the_default()
        {
            using (var cad = new Cad(Drawing()))
            {
                // Manager, Add, fill the new type (Data, layer Wires, colour 4), close, then
                // choose DATA in the selector and make it the default.
                using (new Dialogs(Dialogs.Click("Manager"), Dialogs.Click("Add"),
                    Dialogs.Fill("Add", "ConnectionName", "Data", "Layer", "Wires", "Colour", "4"), Dialogs.Click("Close"),
                    Dialogs.Fill("Connect", "Types", "DATA", "SetAsDefault", "True")))
                    cad.Run("Hubbell_AutoConnect", "A1", "A2", "");
                // The default records both symbol names and the type name as it is listed, in
                // capitals.
                Assert.Equal(new[] { "Sw" + D + "Sw" + D + "DATA" }, File.ReadAllLines(InFolder("DefaultConnections.txt")));
                using (var d = new Dialogs())
                {
                    // Both ends are Sw, so the stored default matches and no dialog may open.
                    cad.Run("Hubbell_AutoConnect", "A2", "A1", "");
                    Assert.Empty(d.Shown);
                }
                var arcs = Arcs(cad.Saved());
                Assert.Equal(2, arcs.Count);
                Assert.All(arcs, a => Assert.Equal(("Wires", "DATA", 4), (a.Layer, a.Linetype, a.ColorIndex)));
            }
        }

        [Fact]
        public void Connection_manager_lists_deletes_and_adds_types_and_deletes_defaults()
        {
            List<string> types = null, defaults = null, after = null;
            using (var cad = new Cad(Drawing()))
            {
                Directory.CreateDirectory(InFolder(""));
                File.WriteAllLines(InFolder("DATA.lin"), new[] { "*DATA", "A,1,-1" });
                File.WriteAllLines(InFolder("DATA.txt"), new[] { "Wires", "4" });
                File.WriteAllLines(InFolder("CAT5.lin"), new[] { "*CAT5", "A,1,-1" });
                // NXC-CONTROLLER is wider than the 10-character column of the defaults list.
                File.WriteAllLines(InFolder("DefaultConnections.txt"), new[] { "SW" + D + "SW" + D + "DATA", "NXC-CONTROLLER" + D + "SW" + D + "CAT5" });   // a name longer than its column
                using (var d = new Dialogs(
                    f => { types = Items(f, "Types"); defaults = Items(f, "Defaults"); Dialogs.Fill("DeleteType", "Types", "DATA")(f); },
                    Dialogs.Fill("DeleteDefault", "Defaults", "NXC"), Dialogs.Click("Add"), Dialogs.Click("Back"), Dialogs.Click("Add"),
                    Dialogs.Fill("Add", "ConnectionName", "LV", "Layer", "Low", "Colour", "2"),
                    f => { after = Items(f, "Types"); Dialogs.Click("Close")(f); }))
                {
                    cad.Run("Hubbell_ConnectionManager");
                    // One dialog for each of the seven handlers above.
                    Assert.Equal(7, d.Shown.Count);
                }
                // Type rows are padded to 15 characters per column. CAT5 has no .txt, so its layer
                // and colour are blank.
                Assert.Equal(new[] { "CAT5           \t               \t               ", "DATA           \tWires          \t4              " }, types.OrderBy(t => t));
                // Default rows use 10-character columns, and a longer name is not cut.
                Assert.Equal(new[] { "NXC-CONTROLLER \tSW        \tCAT5      ", "SW        \tSW        \tDATA      " }, defaults.OrderBy(t => t));
                Assert.False(File.Exists(InFolder("DATA.lin")) || File.Exists(InFolder("DATA.txt")));
                Assert.Equal(new[] { "SW" + D + "SW" + D + "DATA" }, File.ReadAllLines(InFolder("DefaultConnections.txt")));
                Assert.Equal(new[] { "CAT5", "LV" }, after.Select(t => t.Split('\t')[0].Trim()).OrderBy(t => t));
                Assert.Contains("LV             \tLow            \t2              ", after);
                cad.Saved();
                // Adding a type also loads its linetype into the drawing.
                Assert.Contains("LTYPE name=LV ", File.ReadAllText("saved.dwg"));
            }
        }

        /// <summary>
        /// P1's chain runs to A1 at 20,0 and on to A2. P2's chain runs to A3 alone.
        /// </summary>
        static string[] Chain(string p1, string p2) => new[] { "INSERT block=Dev-Hubbell__Sw at=20,-20,0 handle=A3", "ATTRIB tag=* text=a3 at=20,-22,0 height=0.5",
            "LINE layer=MileZo from=" + p1 + " to=20,0,0", "LINE layer=MileZo from=20,0,0 to=40,0,0", "LINE layer=MileZo from=" + p2 + " to=20,-20,0" };

        [Theory]
        [InlineData(false, "0,1,0", "0,-1,0")]
        [InlineData(true, "4,0,0", "6,0,0")]
        public void Device_table_writes_each_ports_chain_beside_the_drawing_with_an_index_when_the_file_exists(bool turned, string p1, string p2)
        {
            using (var cad = new Cad(Turned(turned, Drawing(Chain(p1, p2)))))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.No), Dialogs.Press(DialogResult.No)))
            {
                // The second run finds test.csv already there and writes test (1).csv.
                cad.Run("Hubbell_DeviceTable", "A1", "A0");
                cad.Run("Hubbell_DeviceTable", "A0");
                var expected = new[] { "P1,Sw : a1,Sw : a2", "P2,Sw : a3" };
                Assert.Equal(expected, File.ReadAllLines("test.csv"));
                Assert.Equal(expected, File.ReadAllLines("test (1).csv"));
                Assert.StartsWith("Northwind Automation: Would you like", d.Shown[0]);
            }
        }

        /// <summary>
        /// Case one ends at 2,0,0, inside the controller's radius of 3, so the chain returns to the
        /// start. Case three's line is not on MileZo. Case four ends at 10,10, away from every
        /// symbol.
        /// </summary>
        [Theory]
        [InlineData("LINE layer=MileZo from=0,1,0 to=20,0,0|LINE layer=MileZo from=20,0,0 to=40,0,0|LINE layer=MileZo from=40,0,0 to=2,0,0", "Bad connection flow")]
        [InlineData("LINE layer=MileZo from=0,1,0 to=20,0,0|LINE layer=MileZo from=20,0,0 to=2,0,0", "Bad connection flow")]
        [InlineData("LINE layer=0 from=0,1,0 to=20,0,0", "No connection line found")]
        [InlineData("LINE layer=MileZo from=0,1,0 to=10,10,0", "No connection symbols found")]
        public void Device_table_stops_on_a_chain_back_to_the_start_or_without_connections(string lines, string message)
        {
            using (var cad = new Cad(Drawing(lines.Split('|'))))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.OK)))
            {
                cad.Run("Hubbell_DeviceTable", "A0");
                Assert.Equal(new[] { "Quavavan: " + message }, d.Shown);
                Assert.False(File.Exists("test.csv"));
            }
        }

        // modules in drawing order 12, 9, 10: their order is by number
        static string[] Modules(params string[] more) => new[]
        {
            "BLOCK name=Mod-Hubbell__NXM",
            "CIRCLE center=0,0,0 radius=1",
            "BLOCK name=*Model_Space",
            "INSERT block=Mod-Hubbell__NXM at=0,0,0 handle=B0",
            "ATTRIB tag=AUTONUMBER_MODULE_NUMBER text=12", "ATTRIB tag=LOCATION text=\"Room A\"", "ATTRIB tag=SERIAL_NUMBER text=S1",
            "INSERT block=Mod-Hubbell__NXM at=10,0,0 handle=B1",
            "ATTRIB tag=AUTONUMBER_MODULE_NUMBER text=9", "ATTRIB tag=LOCATION text=\"Room B\"", "ATTRIB tag=SERIAL_NUMBER text=S2",
            "INSERT block=Mod-Hubbell__NXM at=20,0,0 handle=B2",
            "ATTRIB tag=AUTONUMBER_MODULE_NUMBER text=10", "ATTRIB tag=LOCATION text=\"Room C\"", "ATTRIB tag=SERIAL_NUMBER text=S3",
        }.Concat(more).ToArray();

        [Fact]
        public void Set_next_auto_number_stores_the_number_less_one()
        {
            using (var cad = new Cad(Modules()))
            {
                // A next number of 5 is stored as the last value used, 4.
                cad.Run("Hubbell_SetNextAutoNumber", "0", "5");
                Assert.Equal("4", cad.Saved().GetNodValue("HubbleLastValueForModule"));
            }
        }

        /// <summary>
        /// The stored value is 7. The new module gets 8, and 8 is stored. When the last object is a
        /// circle, nothing changes.
        /// </summary>
        [Theory]
        [InlineData("", "8", "8")]
        [InlineData("CIRCLE center=0,0,0 radius=1", "", "7")]   // the last object is no Hubbell symbol
        public void Auto_number_last_numbers_the_last_Hubbell_symbol_from_the_stored_value(string last, string number, string stored)
        {
            using (var cad = new Cad(Modules("INSERT block=Mod-Hubbell__NXM at=30,0,0 handle=B3", "ATTRIB tag=AUTONUMBER_MODULE_NUMBER text=\"\"",
                "XRECORD key=HubbleLastValueForModule data=1000:7", last)))
            {
                cad.Run("(Hubbell_AutoNumberLast)");
                var db = cad.Saved();
                Assert.Equal((number, stored), (Att(db, "B3", "AUTONUMBER_MODULE_NUMBER"), db.GetNodValue("HubbleLastValueForModule")));
            }
        }

        [Fact]
        public void Reset_sequence_renumbers_the_modules_in_number_order_from_the_first()
        {
            using (var cad = new Cad(Modules()))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.OK)))
            {
                cad.Run("Hubbell_ResetSequence");
                var db = cad.Saved();
                // Numbers 12, 9 and 10 sort to 9, 10, 12 and are renumbered from the first: 9, 10,
                // 11. So B0 becomes 11.
                Assert.Equal(new[] { "11", "9", "10" }, new[] { "B0", "B1", "B2" }.Select(h => Att(db, h, "AUTONUMBER_MODULE_NUMBER")));
                Assert.Equal(new[] { "Quavavan: All Done" }, d.Shown);
            }
        }

        [Fact]
        public void Export_modules_writes_number_location_and_serial_in_number_order()
        {
            using (var cad = new Cad(Modules()))
            using (new Dialogs(Dialogs.Press(DialogResult.No)))
            {
                cad.Run("Hubbell_ExportModules");
                // Rows are sorted by number, not by drawing order.
                Assert.Equal(new[] { "9,Room B,S2", "10,Room C,S3", "12,Room A,S1" }, File.ReadAllLines("test.csv"));
            }
        }
    }
}
