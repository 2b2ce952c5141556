using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Quavavan.Tests
{
    /// <summary>Part 009 MileZo: connection linetypes, the connection layer and the connections between symbols.</summary>
    public class MileZoTests
    {
        static readonly string[] Symbols =
        {
            "BLOCK name=00-Quavavan__Sensors__OS1", "CIRCLE center=0,0,0 radius=3",
            "BLOCK name=*Model_Space", "INSERT handle=100 block=00-Quavavan__Sensors__OS1 at=0,0,0",
            "INSERT handle=101 block=00-Quavavan__Sensors__OS1 at=100,0,0", "INSERT handle=102 block=00-Quavavan__Sensors__OS1 at=50,80,0",
            "LINE handle=103 from=0,50,0 to=10,50,0",
        };

        static T Record<T>(Database db, ObjectId tableId, string name) where T : SymbolTableRecord
        {
            using (var trans = db.TransactionManager.StartTransaction())
                return (T)trans.GetObject(((SymbolTable)trans.GetObject(tableId, OpenMode.ForRead))[name], OpenMode.ForRead);
        }

        [Fact]
        public void AddConnection_makes_the_linetype_that_writes_its_name()
        {
            using (var cad = new Cad(Symbols))
            {
                using (var dialogs = new Dialogs(Dialogs.Fill("OK", "Input", "LV"), Dialogs.Press(DialogResult.OK)))
                {
                    cad.Run("Quavavan_AddConnection");
                    Assert.Equal("Quavavan: Done", dialogs.Shown.Last());
                }
                var linetype = Record<LinetypeTableRecord>(cad.Saved(), cad.Db.LinetypeTableId, "Quavavan_LV");
                Assert.Equal("--- LV ---- LV ---- LV ----", linetype.AsciiDescription);
                Assert.Equal(new[] { null, "LV", null, null }, Enumerable.Range(0, linetype.NumDashes).Select(linetype.TextAt));
            }
        }

        [Fact]
        public void ConnectOnOff_turns_the_connection_layer_off_and_on()
        {
            using (var cad = new Cad(Symbols))
            {
                cad.Run("Quavavan_ConnectOnOff");
                Assert.True(Record<LayerTableRecord>(cad.Saved(), cad.Db.LayerTableId, "MileZo").IsOff);
                cad.Run("Quavavan_ConnectOnOff");
                Assert.False(Record<LayerTableRecord>(cad.Saved(), cad.Db.LayerTableId, "MileZo").IsOff);
            }
        }

        [Theory]
        [InlineData("Quavavan_ConnectThree", "Quavavan_LV", 4)]
        [InlineData("Quavavan_ConnectTwo", "Quavavan_NX Network", 6)]
        [InlineData("MileZo", "Quavavan_CAT5", 3)]
        [InlineData("Quavavan_ConnectCurrent", "ByLayer", 256)]
        public void Connect_joins_each_picked_symbol_to_the_next_with_an_arc(string command, string linetype, int color)
        {
            using (var cad = new Cad(Symbols))
            {
                cad.Run(command, "100", "101", "102", "");
                var arcs = Cad.Objects(cad.Saved()).OfType<Arc>().ToList();
                Assert.Equal(2, arcs.Count);
                Assert.All(arcs, a => Assert.Equal(("MileZo", linetype, color), (a.Layer, a.Linetype, a.ColorIndex)));
                var ends = arcs.Select(a => new[] { a.StartPoint, a.EndPoint }.Select(p => (System.Math.Round(p.X, 6), System.Math.Round(p.Y, 6))).OrderBy(p => p).ToArray()).ToList();
                Assert.Equal(new[] { (0.0, 0.0), (100.0, 0.0) }, ends[0]);
                Assert.Equal(new[] { (50.0, 80.0), (100.0, 0.0) }, ends[1]);
            }
        }

        [Fact]
        public void Connect_asks_again_for_a_non_symbol_and_stops_when_parent_and_child_are_one()
        {
            using (var cad = new Cad(Symbols))
            {
                var output = cad.Run("MileZo", "103", "100", "100");
                Assert.Contains("You must select a symbol.", output);
                Assert.Contains("A symbol cannot be both parent and child.", output);
                Assert.Empty(Cad.Objects(cad.Saved()).OfType<Arc>());
            }
        }
    }
}
