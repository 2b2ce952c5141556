/*
 * Checks the symbol scaling commands against the drawing scale kept in USERR3. The symbol block
 * holds a range insert scaled inside the block, and model space holds references to it plus a
 * plain block. Each test builds the drawing, runs a command, then reads scale factors back through
 * Scale.
 */
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Quavavan.Tests
{
    public class ScalingTests
    {
        const string Symbol = "Quavavan__Sensors__OS1";

        /// <summary>A symbol whose range is scaled by rangeScale in its block; model space holds the given lines.</summary>
        static string[] Drawing(double userr3, double rangeScale, params string[] modelSpace) => new[]
        {
            "QUAVAVAN DRAWING", "HEADER userr3=" + userr3.ToString(CultureInfo.InvariantCulture),
            "BLOCK name=Symbol_OS1", "CIRCLE center=0,0,0 radius=3",
            "BLOCK name=Range_R30", "CIRCLE center=0,0,0 radius=30",
            "BLOCK name=Plain", "CIRCLE center=0,0,0 radius=1",
            "BLOCK name=" + Symbol, "VISIBILITY name=vRange states=All,Symbol",
            "INSERT block=Range_R30 at=0,0,0 hidein=Symbol scale=" + rangeScale.ToString(CultureInfo.InvariantCulture),
            "INSERT block=Symbol_OS1 at=0,0,0", "ATTDEF tag=# prompt=\"Type: \" at=4,0,0 height=2",
            "BLOCK name=*Model_Space",
        }.Concat(modelSpace).ToArray();

        /// <summary>
        /// Calls pass null for model-space objects; Single requires exactly one insert of that
        /// name.
        /// </summary>
        static double Scale(Database db, string block, string name) =>
            Cad.Objects(db, block).OfType<BlockReference>().Single(r => r.Name == name).ScaleFactors.X;

        [Theory]
        [InlineData("Quavavan_Increase", 0, 1.2)]
        [InlineData("Quavavan_Decrease", 0, 0.83333333)]
        [InlineData("Quavavan_Original", 1.44, 1)]
        public void Scales_symbols_and_keeps_their_ranges_drawn_size(string command, double userr3, double expected)
        {
            // USERR3 0 counts as scale 1, and the symbol starts at that scale with range 1 / start
            // and text height 2 * start. For Original that is 1.44, 0.6944 and 2.88, ending at 1,
            // 1 and 2.
            double start = userr3 == 0 ? 1 : userr3;
            string s = start.ToString(CultureInfo.InvariantCulture);
            using (var cad = new Cad(Drawing(userr3, 1 / start,
                $"INSERT handle=100 block={Symbol} at=100,100,0 scale={s}", $"ATTRIB handle=101 tag=# text=A at=104,100,0 height=" + (2 * start).ToString(CultureInfo.InvariantCulture),
                "INSERT handle=102 block=Plain at=10,10,0")))
            {
                Assert.Contains("Regenerating", cad.Run(command));
                var db = cad.Saved();
                // Increase takes 1 to 1.2 and Decrease takes 1 to 1/1.2. The range always becomes
                // the inverse of the symbol scale, so its drawn radius stays 30, while Symbol_OS1
                // and Plain keep 1.
                Assert.Equal(expected, db.Userr3, 6);
                Assert.Equal(expected, Scale(db, null, Symbol), 6);
                Assert.Equal(1 / expected, Scale(db, Symbol, "Range_R30"), 6);
                Assert.Equal(1, Scale(db, Symbol, "Symbol_OS1"));
                Assert.Equal(1, Scale(db, null, "Plain"));
                var symbol = Cad.Objects(db).OfType<BlockReference>().Single(r => r.Name == Symbol);
                Assert.Equal(2 * expected, ((AttributeReference)symbol.AttributeCollection.Single().GetObject(OpenMode.ForRead)).Height, 6);
            }
        }

        /// <summary>
        /// A block still at range scale 1 gets 1/1.5 inside the block and 1.5 on the reference. An
        /// already scaled block only has its reference scaled, and USERR3 0 changes nothing.
        /// </summary>
        [Theory]
        [InlineData(1.5, 1, 1.5, 0.6666666666666666)]              // block not scaled yet: its range and references
        [InlineData(1.5, 0.6666666666666666, 1.5, 0.6666666666666666)] // block already scaled: the reference only
        [InlineData(0, 1, 1, 1)]                                    // USERR3 left at 0: nothing
        public void ScaleLast_brings_the_last_symbol_to_the_drawing_scale(double userr3, double rangeScale, double reference, double range)
        {
            // Plain is inserted first, so the symbol is the last entity.
            using (var cad = new Cad(Drawing(userr3, rangeScale, "INSERT handle=100 block=Plain at=0,0,0", $"INSERT handle=102 block={Symbol} at=50,0,0")))
            {
                // The parentheses run the command as a Lisp expression.
                cad.Run("(Quavavan_ScaleLast)");
                var db = cad.Saved();
                Assert.Equal(reference, Scale(db, null, Symbol), 6);
                Assert.Equal(range, Scale(db, Symbol, "Range_R30"), 6);
                Assert.Equal(1, Scale(db, null, "Plain"));
            }
        }
    }
}
