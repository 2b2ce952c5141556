/*
 * Checks the connection commands. AddConnection takes a name from an input dialog and makes a
 * linetype that writes it. The Connect commands draw an arc on layer MileZo from each picked
 * symbol to the next one picked. ConnectOnOff toggles that layer. Symbols are picked by handle,
 * and an empty answer ends picking. AssertConnects rebuilds the expected arc from its two ends,
 * and one test checks an arc's centre, radius and angles as numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Quavavan.Tests
{
    /// <summary>Part 009 MileZo: connection linetypes, the connection layer and the connections between symbols.</summary>
    public class MileZoTests
    {
        /// <summary>
        /// Handles 100, 101 and 102 are references to one symbol at (0,0), (100,0) and (50,80); the
        /// line with handle 103 is there to be picked as a non-symbol.
        /// </summary>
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

        /// <summary>The saved drawing's line of a linetype, as the stand-in writes it.</summary>
        static string SavedLinetype(string name) => File.ReadAllLines("saved.dwg").Single(l => l.StartsWith("LTYPE name=" + name + " "));

        static void AssertNear(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, expected + " != " + actual);

        /// <summary>The arc between two symbols runs from the left one to the right one through the point 9 % of their distance off the middle, to the right of that direction.</summary>
        static void AssertConnects(Arc arc, Point3d a, Point3d b)
        {
            // Ordering the ends by X makes the expected arc independent of pick order. For (0,0)
            // and (100,0), along is (100,0) and the right-hand normal (along.Y, -along.X) is
            // (0,-100), so the bow point is (50,0) + (0,-9) = (50,-9).
            Point3d left = a.X > b.X ? b : a, right = a.X > b.X ? a : b;
            var along = left.GetVectorTo(right);
            var bow = left + along * 0.5 + new Vector3d(along.Y, -along.X, 0) * 0.09;
            AssertNear(left, arc.StartPoint);
            AssertNear(right, arc.EndPoint);
            // When the arc crosses angle 0, the end angle is smaller than the start, so 2π is
            // added before averaging; a start of 5.5 and an end of 0.5 give an end of 6.78 and a
            // middle of about 6.14.
            double end = arc.EndAngle < arc.StartAngle ? arc.EndAngle + 2 * Math.PI : arc.EndAngle, middle = (arc.StartAngle + end) / 2;
            AssertNear(bow, arc.Center + new Vector3d(Math.Cos(middle), Math.Sin(middle), 0) * arc.Radius);
        }

        [Fact]
        public void AddConnection_makes_the_linetype_that_writes_its_name()
        {
            using (var cad = new Cad(Symbols))
            {
                // The scripted answers supply the name LV to the input dialog and then press OK on
                // the closing message.
                using (var dialogs = new Dialogs(Dialogs.Fill("OK", "Input", "LV"), Dialogs.Press(DialogResult.OK)))
                {
                    cad.Run("Quavavan_AddConnection");
                    Assert.Equal("Quavavan: Done", dialogs.Shown.Last());
                }
                var saved = cad.Saved();
                // the gap after the text is its width (2 characters of height 6 in the stand-in's estimate) and 3 more; the length is the dashes' sum
                Assert.Equal("LTYPE name=Quavavan_LV desc=\"--- LV ---- LV ---- LV ----\" length=" + (15 + 3 + (2 * 6 * 0.8 + 3) + 15).ToString("R") + " pattern=\"15,-3,[\\\"LV\\\",Quavavan_Custom_Linetype_Text]," + (-(2 * 6 * 0.8 + 3)).ToString("R") + ",15\"",
                    SavedLinetype("Quavavan_LV"));
                // Making the linetype leaves no text entity behind in model space.
                Assert.Empty(Cad.Objects(saved).OfType<DBText>());
            }
        }

        [Fact]
        public void AddConnection_and_Connect_reuse_an_existing_linetype()
        {
            // An LV linetype already in the drawing keeps its description and its 5,-5 pattern;
            // the saved length 10 is the sum of the two dash sizes.
            using (var cad = new Cad(Symbols.Concat(new[] { "LTYPE name=Quavavan_LV desc=mine pattern=5,-5" }).ToArray()))
            {
                using (new Dialogs(Dialogs.Fill("OK", "Input", "LV"), Dialogs.Press(DialogResult.OK)))
                    cad.Run("Quavavan_AddConnection");
                // Picking 100 and 101 and then giving an empty answer draws one arc, which must
                // use the existing linetype.
                cad.Run("Quavavan_ConnectThree", "100", "101", "");
                var saved = cad.Saved();
                Assert.Equal("LTYPE name=Quavavan_LV desc=mine length=10 pattern=5,-5", SavedLinetype("Quavavan_LV"));
                Assert.Equal("Quavavan_LV", Cad.Objects(saved).OfType<Arc>().Single().Linetype);
            }
        }

        [Fact]
        public void ConnectOnOff_turns_the_connection_layer_off_and_on()
        {
            using (var cad = new Cad(Symbols))
            {
                cad.Run("Quavavan_ConnectOnOff");
                // The drawing starts without a MileZo layer; the first toggle leaves it off and
                // the second turns it back on.
                Assert.True(Record<LayerTableRecord>(cad.Saved(), cad.Db.LayerTableId, "MileZo").IsOff);
                cad.Run("Quavavan_ConnectOnOff");
                Assert.False(Record<LayerTableRecord>(cad.Saved(), cad.Db.LayerTableId, "MileZo").IsOff);
            }
        }

        /// <summary>
        /// Each command draws with its own linetype and color; color 256 is ByLayer. A MileZo layer
        /// that the command creates gets color 3 and is on.
        /// </summary>
        [Theory]
        [InlineData("Quavavan_ConnectThree", "Quavavan_LV", 4)]
        [InlineData("Quavavan_ConnectTwo", "Quavavan_NX Network", 6)]
        [InlineData("MileZo", "Quavavan_CAT5", 3)]
        [InlineData("Quavavan_ConnectCurrent", "ByLayer", 256)]
        public void Connect_joins_each_picked_symbol_to_the_next_with_an_arc(string command, string linetype, int color)
        {
            using (var cad = new Cad(Symbols))
            {
                // Three picks ended by an empty answer give two arcs in pick order, 100 to 101 and
                // 101 to 102.
                cad.Run(command, "100", "101", "102", "");
                var saved = cad.Saved();
                var arcs = Cad.Objects(saved).OfType<Arc>().ToList();
                Assert.Equal(2, arcs.Count);
                Assert.All(arcs, a => Assert.Equal(("MileZo", linetype, color), (a.Layer, a.Linetype, a.ColorIndex)));
                AssertConnects(arcs[0], new Point3d(0, 0, 0), new Point3d(100, 0, 0));
                AssertConnects(arcs[1], new Point3d(100, 0, 0), new Point3d(50, 80, 0));
                var layer = Record<LayerTableRecord>(saved, saved.LayerTableId, "MileZo");
                Assert.Equal((3, false), (layer.Color.ColorIndex, layer.IsOff));
            }
        }

        [Fact]
        public void Connect_bows_the_same_side_when_the_points_come_in_reverse_order_and_turns_the_layer_on()
        {
            // The MileZo layer already exists, with color 1 and turned off; connecting turns it on
            // and keeps its color.
            using (var cad = new Cad(Symbols.Concat(new[] { "LAYER name=MileZo color=1 off=1" }).ToArray()))
            {
                cad.Run("MileZo", "101", "100", "");
                var saved = cad.Saved();
                var arc = Cad.Objects(saved).OfType<Arc>().Single();
                // With 101 picked before 100, the arc still runs left to right and dips to
                // (50,-9). With a half-chord of 50 and a sagitta of 9, the radius is (2500+81)/18,
                // so the centre sits at Y = radius - 9 = (2500-81)/18.
                AssertNear(new Point3d(50, (2500 - 81) / 18.0, 0), arc.Center);
                Assert.Equal((2500 - 81) / 18.0 + 9, arc.Radius, 6);
                // The angles point from the centre to (0,0) and to (100,0); Atan2 gives negative
                // values there, and adding 2π brings them into the 0 to 2π range.
                Assert.Equal(Math.Atan2(-arc.Center.Y, -50) + 2 * Math.PI, arc.StartAngle, 6);
                Assert.Equal(Math.Atan2(-arc.Center.Y, 50) + 2 * Math.PI, arc.EndAngle, 6);
                var layer = Record<LayerTableRecord>(saved, saved.LayerTableId, "MileZo");
                Assert.Equal((1, false), (layer.Color.ColorIndex, layer.IsOff));
            }
        }

        [Fact]
        public void Connect_asks_again_for_a_non_symbol_and_stops_when_parent_and_child_are_one()
        {
            using (var cad = new Cad(Symbols))
            {
                var output = cad.Run("MileZo", "103", "100", "100", "101");
                Assert.Contains("You must select a symbol.", output);
                Assert.Contains("A symbol cannot be both parent and child.", output);
                Assert.Empty(Cad.Objects(cad.Saved()).OfType<Arc>());
            }
        }
    }
}
