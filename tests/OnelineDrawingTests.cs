/*
 * Checks the one-line drawing command, which reads the symbol references and the MileZo connection
 * lines in model space and saves a schematic as test_Oneline.dwg. Open builds a drawing whose
 * symbol blocks carry constant GROUP and ONELINEBLOCK attributes. It also writes the one-line
 * block drawings and the CAT5 linetype file into the fixed folders the command reads. Run and
 * Oneline read the saved file back. The tests then find inserts by their order, connections by the
 * CAT5 linetype and group boxes as closed color-2 polylines. Positions are compared against the
 * port and CON texts in the block files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Quavavan.Tests
{
    public class OnelineDrawingTests
    {
        /// <summary>
        /// Root folder of the one-line block drawings; OL_DEV goes in its Devices subfolder and the
        /// controller's file carries a 01_ prefix, yet both are still found from their ONELINEBLOCK
        /// names.
        /// </summary>
        const string Blocks = @"C:\Quavavan_Software\OnelinePalettes\Blocks\";

        // room controller RC and smart port SP (ports 1A, 2A up, 1B down), each with its devices
        static readonly string[] TwoControllers =
        {
            Insert("RC", 0, 0), Insert("OS", 10, 10), Insert("SW", 10, -10), Insert("REL", -10, 0), Insert("DIM", 0, 10),
            Insert("SP", 50, 0), Insert("SW", 60, 10), Insert("SW", 60, 20), Insert("OS", 60, -10),
            Line(0, 0, 10, 10), Line(10, -10, 0, 0), Line(0, 0, -10, 0), Line(0, 0, 0, 10),
            Line(48, 1, 60, 10), Line(52, 1, 60, 20), Line(60, -10, 48, -1),
        };

        /// <summary>
        /// Symbol references use the X- prefixed block name plus the code. Connection lines sit on
        /// layer MileZo with linetype CAT5, and each end is placed on a symbol's position or on one
        /// of its port texts.
        /// </summary>
        static string Insert(string symbol, double x, double y) => $"INSERT block=X-QUAVAVAN__{symbol} at={x},{y},0";
        static string Line(double x1, double y1, double x2, double y2) => $"LINE from={x1},{y1},0 to={x2},{y2},0 layer=MileZo ltype=CAT5";

        /// <summary>Opens a drawing of the symbols with the model space given, and writes the one-line blocks and the linetype file.</summary>
        static Cad Open(params string[] modelSpace)
        {
            var lines = new List<string>();
            // Each entry is the symbol code, its GROUP text and its ONELINEBLOCK name; MRL and MIS
            // point at OL_NONE, and no block file is written for it.
            foreach (var s in new[] { "RC RMCONTROLLER OL_RC", "OS OCCSENSOR OL_DEV", "SW SWITCH OL_DEV", "REL NXEMRELAY OL_RELAY", "MRL NXEMRELAY OL_NONE",
                                      "DIM DIMMER OL_DEV", "MIS SWITCH OL_NONE", "PC PHOTOCELL OL_DEV", "SP NXSMARTPORT OL_SP" })
            {
                var p = s.Split(' ');
                lines.AddRange(new[] { "BLOCK name=X-QUAVAVAN__" + p[0], "CIRCLE center=0,0,0 radius=1",
                    "ATTDEF tag=GROUP const=1 text=" + p[1], "ATTDEF tag=ONELINEBLOCK const=1 text=" + p[2] });
            }
            // the smart port's symbol (the last) holds the block of its port texts, inserted 1 to the right
            lines.AddRange(new[] { "INSERT block=SPPORTS at=1,0,0", "BLOCK name=SPPORTS", "MTEXT text=<PORT1A> at=-3,1,0",
                "MTEXT text=<PORT2A> at=1,1,0", "MTEXT text=<PORT10A> at=3,1,0", "MTEXT text=<PORT1B> at=-3,-1,0", "BLOCK name=*Model_Space" });
            // With SPPORTS at (1,0) inside the SP symbol, its port texts lie at (-2,1), (2,1),
            // (4,1) and (-2,-1) from the symbol. For the SP at (50,0), port 1A is at (48,1), 2A at
            // (52,1) and 1B at (48,-1), exactly where TwoControllers' port lines end.
            var cad = new Cad(lines.Concat(modelSpace).ToArray());
            Directory.CreateDirectory(Path.Combine(Blocks, "Devices"));
            // CON1 and CON2 at (1,-2) and (3,-2) are where the controller's connections start;
            // each device's CON at (0,-0.5) is where a connection ends.
            Write(Path.Combine(Blocks, "01_OL_RC.dwg"), "VISIBILITY name=Vis states=RC0,RC1,RC2,RC3", "PLINE points=0,0;4,0;4,-2;0,-2 closed=1",
                "TEXT text=<CON1> at=1,-2,0", "TEXT text=<CON2> at=3,-2,0");
            // In the one-line SP block the A ports lie on the top edge, 1B on the bottom edge and
            // CON1 at (2,-1); the tests below expect each line to start exactly at these points.
            Write(Path.Combine(Blocks, "OL_SP.dwg"), "PLINE points=-3,-1;3,-1;3,1;-3,1 closed=1",
                "MTEXT text=<PORT1A> at=-2,1,0", "MTEXT text=<PORT2A> at=2,1,0", "MTEXT text=<PORT10A> at=4,1,0", "MTEXT text=<PORT1B> at=-2,-1,0",
                "TEXT text=<CON1> at=2,-1,0");
            Write(Path.Combine(Blocks, "Devices", "OL_DEV.dwg"), "PLINE points=0,0;2,0;2,-1;0,-1 closed=1", "TEXT text=<CON> at=0,-0.5,0");
            // The relay block is 3 units tall and has no CON text.
            Write(Path.Combine(Blocks, "OL_RELAY.dwg"), "VISIBILITY name=Vis states=R1,R2", "PLINE points=0,0;1,0;1,-3;0,-3 closed=1");
            // The CAT5 linetype file is read from this folder; without it, connections fall back
            // to Continuous.
            string connections = @"C:\ProgramData\SydeTia\QuavavanSoftware\Connections\";
            Directory.CreateDirectory(connections);
            File.WriteAllLines(Path.Combine(connections, "CAT5.lin"), new[] { "*CAT5,CAT5 cable", "A,.5,-.2" });
            return cad;
        }

        static void Write(string file, params string[] modelSpace) =>
            File.WriteAllLines(file, new[] { "QUAVAVAN DRAWING", "BLOCK name=*Model_Space" }.Concat(modelSpace));

        /// <summary>Runs the command, answering no dialog, and reads the one-line drawing it saved.</summary>
        static List<DBObject> Run(Cad cad)
        {
            using (var d = new Dialogs())
            {
                // The one-line drawing must be saved in cad.Dir as test_Oneline.dwg, and no dialog
                // may appear on this path.
                Assert.Contains("One-line drawing saved as " + Path.Combine(cad.Dir, "test_Oneline.dwg"), cad.Run("Quavavan_OnelineDrawing"));
                Assert.Empty(d.Shown);
            }
            return Oneline();
        }

        static List<DBObject> Oneline()
        {
            // A fresh database without a default drawing reads the saved file, so the assertions
            // see only what the command wrote.
            var db = new Database(false, true);
            db.ReadDwgFile("test_Oneline.dwg", FileShare.Read, true, "");
            return Cad.Objects(db);
        }

        /// <summary>
        /// Only CAT5 polylines count here; the switch-to-switch link in the smart-port tests is a
        /// Line and is checked on its own.
        /// </summary>
        static List<Polyline> Connections(List<DBObject> all) => all.OfType<Polyline>().Where(p => p.Linetype == "CAT5").ToList();
        /// <summary>
        /// Group boxes are the closed color-2 polylines, ordered by their left edge.
        /// </summary>
        static List<Extents3d> Boxes(List<DBObject> all) =>
            all.OfType<Polyline>().Where(p => p.ColorIndex == 2 && p.Closed).Select(p => p.GeometricExtents).OrderBy(b => b.MinPoint.X).ToList();
        /// <summary>
        /// Reads the first dynamic property, which in these block files is the visibility state.
        /// </summary>
        static string State(BlockReference br) => (string)br.DynamicBlockReferencePropertyCollection[0].Value;
        /// <summary>
        /// The comparisons are strict, so a point lying on a box's edge counts as outside.
        /// </summary>
        static bool Inside(Extents3d box, Point3d p) =>
            p.X > box.MinPoint.X && p.X < box.MaxPoint.X && p.Y > box.MinPoint.Y && p.Y < box.MaxPoint.Y;
        static void Near(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-9, $"{expected} is not {actual}");

        [Fact]
        public void Oneline_drawing_of_two_room_controllers_is_saved_beside_the_drawing()
        {
            using (var cad = Open(TwoControllers))
            {
                var all = Run(cad);
                var inserts = all.OfType<BlockReference>().ToList();
                // Each group lists its controller, then its relay, then its devices in model-space
                // order; the SP group follows with its three devices.
                Assert.Equal(new[] { "01_OL_RC", "OL_RELAY", "OL_DEV", "OL_DEV", "OL_DEV", "OL_SP", "OL_DEV", "OL_DEV", "OL_DEV" }, inserts.Select(b => b.Name));
                Assert.Equal(new[] { "RC2", "R1" }, inserts.Take(2).Select(State));
                Assert.Equal(6, Connections(all).Count);
                // each group in its box, the boxes side by side on the first sheet (x from 2 to 46)
                var boxes = Boxes(all);
                Assert.Equal(2, boxes.Count);
                Assert.True(boxes[0].MinPoint.X >= 2 && boxes[0].MaxPoint.X <= boxes[1].MinPoint.X && boxes[1].MaxPoint.X <= 46);
                // The first five inserts form the RC group and the last four the SP group, each
                // inside its own box.
                Assert.All(inserts.Take(5), b => Assert.True(Inside(boxes[0], b.Position)));
                Assert.All(inserts.Skip(5), b => Assert.True(Inside(boxes[1], b.Position)));
            }
        }

        [Fact]
        public void Devices_are_stacked_under_the_controller_and_joined_to_its_con_ports_in_order()
        {
            using (var cad = Open(TwoControllers))
            {
                var all = Run(cad);
                var inserts = all.OfType<BlockReference>().ToList();
                var lines = Connections(all);
                // Inserts 2 and 3 are the sensor and the switch, which take CON1 and CON2 in
                // model-space order.
                Point3d rc = inserts[0].Position, os = inserts[2].Position, sw = inserts[3].Position;
                Near(rc + new Vector3d(1, -2, 0), lines[0].StartPoint);
                Near(os + new Vector3d(0, -0.5, 0), lines[0].EndPoint);
                Near(rc + new Vector3d(3, -2, 0), lines[1].StartPoint);
                Near(sw + new Vector3d(0, -0.5, 0), lines[1].EndPoint);
                // Each device sits below the one above it: the sensor under the controller's
                // outline, which is 2 units high, and the switch under the sensor's outline, which
                // is 1 unit high.
                Assert.True(rc.Y - 2 > os.Y && os.Y - 1 > sw.Y);
                Near(rc + new Vector3d(0, -3, 0), os); // 1 under the controller and the top half of its relay
            }
        }

        [Fact]
        public void Smart_port_devices_go_above_or_below_in_the_order_of_their_ports()
        {
            using (var cad = Open(TwoControllers))
            {
                var all = Run(cad);
                var inserts = all.OfType<BlockReference>().ToList();
                var lines = Connections(all);
                // The SP's devices are inserts 6 to 8, and its connections are items 3 to 5, after
                // the controller's three.
                Point3d sp = inserts[5].Position, on1A = inserts[6].Position, on2A = inserts[7].Position, on1B = inserts[8].Position;
                Near(sp + new Vector3d(-2, 1, 0), lines[3].StartPoint);
                Near(on1A + new Vector3d(0, -0.5, 0), lines[3].EndPoint);
                Near(sp + new Vector3d(2, 1, 0), lines[4].StartPoint);
                Near(on2A + new Vector3d(0, -0.5, 0), lines[4].EndPoint);
                Near(sp + new Vector3d(-2, -1, 0), lines[5].StartPoint);
                Near(on1B + new Vector3d(0, -0.5, 0), lines[5].EndPoint);
                // Devices on A ports go above the SP, with the one on 1A highest; the device on 1B
                // goes below.
                Assert.True(on1A.Y > on2A.Y && on2A.Y > sp.Y + 1 && on1B.Y < sp.Y - 1);
            }
        }

        [Fact]
        public void Smart_port_ten_counts_after_port_two()
        {
            // Line ends (2,1) and (4,1) touch the 2A and 10A port texts of the SP at the origin.
            // Ports are ordered by number, so 10A comes after 2A and its device sits lower,
            // although the text "10A" sorts before "2A".
            using (var cad = Open(Insert("SP", 0, 0), Insert("OS", 10, 10), Insert("OS", 20, 10), Line(2, 1, 10, 10), Line(4, 1, 20, 10)))
            {
                var inserts = Run(cad).OfType<BlockReference>().ToList();
                Assert.True(inserts[1].Position.Y > inserts[2].Position.Y);
            }
        }

        [Theory]
        [InlineData(@"C:\ProgramData\SydeTia\QuavavanSoftware\Connections\", new string[0])] // the connections are continuous
        [InlineData(Blocks, new[] { "Quavavan: Could not find OL_RC" })]
        public void A_missing_folder_does_not_stop_the_drawing(string folder, string[] warnings)
        {
            using (var cad = Open(Insert("RC", 0, 0), Insert("OS", 10, -10), Line(0, 0, 10, -10)))
            using (var d = new Dialogs())
            {
                // Deleting the linetype folder only loses the CAT5 pattern, with no warning.
                // Deleting the blocks folder gives one warning about the controller block, yet the
                // drawing is still saved.
                Directory.Delete(folder, true);
                Assert.Contains("One-line drawing saved", cad.Run("Quavavan_OnelineDrawing"));
                Assert.Equal(warnings, d.Shown);
                // Every color-7 polyline must be Continuous; Assert.All also passes when there are
                // none.
                Assert.All(Oneline().OfType<Polyline>().Where(p => p.ColorIndex == 7), p => Assert.Equal("Continuous", p.Linetype));
            }
        }

        // smart port SP with switch S1 on port 2A and S2 connected on from S1, a sensor on 1B and a photocell on no port
        static readonly string[] SwitchesOnASmartPort =
        {
            Insert("SP", 0, 0), Insert("SW", 10, 10), Insert("SW", 20, 10), Insert("OS", 10, -10), Insert("PC", -10, 0),
            Line(2, 1, 10, 10), Line(10, 10, 20, 10), Line(-2, -1, 10, -10), Line(0, 0, -10, 0),
        };

        [Fact]
        public void Switches_on_a_smart_port_go_side_by_side_above_it_joined_from_the_port_and_to_each_other()
        {
            using (var cad = Open(SwitchesOnASmartPort))
            {
                var all = Run(cad);
                var inserts = all.OfType<BlockReference>().ToList();
                Assert.Equal(new[] { "OL_SP", "OL_DEV", "OL_DEV", "OL_DEV", "OL_DEV" }, inserts.Select(b => b.Name));
                Point3d sp = inserts[0].Position, s1 = inserts[1].Position, s2 = inserts[2].Position;
                // the lowest of the switches clears the cabinet (7.341) by 1, 3 to the right of the controller
                Near(sp + new Vector3d(3, 7.341 + 1 + 1, 0), s1);
                // S2 is placed 3 units to the right of S1, on the same level.
                Near(s1 + new Vector3d(3, 0, 0), s2);
                Polyline fromPort = Connections(all)[0];
                // The port connection climbs straight up from port 2A to the level of S1's CON and
                // then turns across to it.
                Assert.Equal(new[] { sp + new Vector3d(2, 1, 0), new Point3d(sp.X + 2, s1.Y - 0.5, 0), s1 + new Vector3d(0, -0.5, 0) },
                             Enumerable.Range(0, fromPort.NumberOfVertices).Select(fromPort.GetPoint3dAt));
                // The S1–S2 link is a single CAT5 Line drawn from S2's CON to S1's.
                Line between = all.OfType<Line>().Single();
                Near(s2 + new Vector3d(0, -0.5, 0), between.StartPoint);
                Near(s1 + new Vector3d(0, -0.5, 0), between.EndPoint);
                Assert.Equal("CAT5", between.Linetype);
            }
        }

        [Fact]
        public void A_device_on_no_port_takes_the_first_con_after_a_port_device_and_the_sensor_stays_below()
        {
            using (var cad = Open(SwitchesOnASmartPort))
            {
                var all = Run(cad);
                var inserts = all.OfType<BlockReference>().ToList();
                var lines = Connections(all);
                Point3d sp = inserts[0].Position, sensor = inserts[3].Position;
                // The sensor on 1B is joined from (-2,-1), and the photocell on no port takes CON1
                // at (2,-1).
                Near(sp + new Vector3d(-2, -1, 0), lines[1].StartPoint);
                Near(sensor + new Vector3d(0, -0.5, 0), lines[1].EndPoint);
                Assert.True(sensor.Y < sp.Y - 1);
                Near(sp + new Vector3d(2, -1, 0), lines[2].StartPoint);
                Near(inserts[4].Position + new Vector3d(0, -0.5, 0), lines[2].EndPoint);
            }
        }

        [Fact]
        public void Controller_state_counts_controllers_and_devices_but_not_relays_or_other_groups()
        {
            // RC at 0,0 connected to the RC at 20,0, a sensor, a relay and a dimmer
            using (var cad = Open(Insert("RC", 0, 0), Insert("RC", 20, 0), Insert("OS", 10, 10), Insert("REL", -10, 0), Insert("DIM", 0, 10),
                                  Line(0, 0, 20, 0), Line(0, 0, 10, 10), Line(0, 0, -10, 0), Line(0, 0, 0, 10)))
            {
                // The first RC's group holds its relay and its two devices. The second RC,
                // although connected to the first, is drawn last as its own group and shows RC0.
                var inserts = Run(cad).OfType<BlockReference>().ToList();
                Assert.Equal(new[] { "01_OL_RC", "OL_RELAY", "OL_DEV", "OL_DEV", "01_OL_RC" }, inserts.Select(b => b.Name));
                Assert.Equal("RC2", State(inserts[0]));
                Assert.Equal("RC0", State(inserts[4]));
            }
        }

        [Theory]
        [InlineData("MIS")]
        [InlineData("MRL")] // a relay
        public void A_device_whose_oneline_block_is_missing_is_left_out_with_a_warning(string device)
        {
            // MIS (a switch) and MRL (a relay) both name OL_NONE. The command warns once, leaves
            // that device out and still draws the sensor.
            using (var cad = Open(Insert("RC", 0, 0), Insert(device, 10, 10), Insert("OS", 10, -10), Line(0, 0, 10, 10), Line(0, 0, 10, -10)))
            using (var d = new Dialogs())
            {
                cad.Run("Quavavan_OnelineDrawing");
                Assert.Equal(new[] { "Quavavan: Could not find OL_NONE" }, d.Shown);
                Assert.Equal(new[] { "01_OL_RC", "OL_DEV" }, Oneline().OfType<BlockReference>().Select(b => b.Name));
            }
        }

        [Fact]
        public void A_controller_that_has_no_room_left_on_the_sheet_goes_on_the_next()
        {
            // each controller's box takes 2 of the 6 sections of a sheet
            using (var cad = Open(Insert("RC", 0, 0), Insert("RC", 10, 0), Insert("RC", 20, 0), Insert("RC", 30, 0)))
            {
                // Even without connections, each controller gets a box; only three fit on the
                // first sheet, so the fourth lies past x 46 on the next one.
                var boxes = Boxes(Run(cad));
                Assert.Equal(4, boxes.Count);
                Assert.True(boxes[0].MinPoint.X >= 2 && boxes[2].MaxPoint.X <= 46 && boxes[3].MinPoint.X >= 46 && boxes[3].MaxPoint.X <= 90);
            }
        }

        [Theory]
        [InlineData("LINE from=0,0,0 to=1,1,0", "There are no devices in this drawing.")]
        [InlineData("INSERT block=X-QUAVAVAN__OS at=0,0,0", "There are no room controllers in this drawing.")]
        public void A_drawing_without_devices_or_controllers_says_so_and_stops(string modelSpace, string message)
        {
            // A drawing with no device or no controller gives a single message and saves no file.
            using (var cad = Open(modelSpace))
            using (var d = new Dialogs())
            {
                cad.Run("Quavavan_OnelineDrawing");
                Assert.Equal(new[] { "Quavavan: " + message }, d.Shown);
                Assert.False(File.Exists("test_Oneline.dwg"));
            }
        }
    }
}
