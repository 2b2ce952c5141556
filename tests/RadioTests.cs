/*
 * Builds small text drawings with a radio symbol block whose inserts show inside and outside
 * ranges, runs the radio commands through the Cad helper and reads the saved database. Refs picks
 * the radio references in x order so that assertions can index them by position, and State reads
 * their visibility. The tests cover which block variant the references land on, what survives the
 * swap, the no-ranges message and toggling between views.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Quavavan.Tests
{
    public class RadioTests
    {
        /// <summary>
        /// Base block name; variants append _Outside or _Outside_Inside, so Refs matches by prefix.
        /// </summary>
        const string Radio = "Quavavan__Radio__RS";

        /// <summary>A radio block (named Radio + suffix) with its Radio attribute, and two references of it at x = 0 and x = distance.</summary>
        static string[] Drawing(string radio, string suffix, double distance, string userr3 = "0", string rangeScale = "1", string refScale = "1") => new[]
        {
            "QUAVAVAN DRAWING", "HEADER userr3=" + userr3, "LAYER name=R",
            "BLOCK name=Symbol_RS", "CIRCLE center=0,0,0 radius=2",
            "BLOCK name=OutRadio_RS", "CIRCLE center=0,0,0 radius=50",
            "BLOCK name=InRadio_RS", "CIRCLE center=0,0,0 radius=20",
            "BLOCK name=Sign", "VISIBILITY name=vRange states=All,Symbol", "CIRCLE center=0,0,0 radius=1", "ATTDEF tag=# at=0,0,0 height=1",
            "BLOCK name=" + Radio + suffix, "VISIBILITY name=vRange states=All,Symbol,OutsideRadio,InsideRadio",
            "INSERT block=OutRadio_RS at=0,0,0 hidein=Symbol,InsideRadio scale=" + rangeScale,
            "INSERT block=InRadio_RS at=0,0,0 hidein=Symbol,OutsideRadio scale=" + rangeScale,
            "INSERT block=Symbol_RS at=0,0,0", $"ATTDEF tag=Radio text=\"{radio}\" const=1 at=0,0,0 height=0.01",
            "ATTDEF tag=# prompt=\"Type: \" at=4,0,0 height=2",
            "BLOCK name=*Model_Space",
            $"INSERT handle=100 block={Radio}{suffix} at=0,0,0 vis=Symbol scale={refScale} rot=0.5 layer=R", "ATTRIB handle=101 tag=# text=A at=4,0,0 height=2",
            $"INSERT handle=102 block={Radio}{suffix} at={distance},0,0 vis=InsideRadio scale={refScale}", "ATTRIB handle=103 tag=# text=B at=64,0,0 height=2",
            "INSERT handle=104 block=Sign at=500,0,0 vis=Symbol", "ATTRIB handle=105 tag=# text=S at=500,0,0 height=1",
        };

        /// <summary>
        /// The reference at x 0 comes first and the one at distance second; Sign lacks the prefix
        /// and is left out.
        /// </summary>
        static BlockReference[] Refs(Database db) =>
            Cad.Objects(db).OfType<BlockReference>().Where(r => r.Name.StartsWith(Radio)).OrderBy(r => r.Position.X).ToArray();

        /// <summary>
        /// The first dynamic property is taken as the visibility, since vRange is the only
        /// parameter these blocks get.
        /// </summary>
        static string State(BlockReference r) => (string)r.DynamicBlockReferencePropertyCollection[0].Value;

        [Fact]
        public void CheckRadioConnection_replaces_radios_by_the_variant_that_matches()
        {
            // A range scale of 0.5 times a reference scale of 2 leaves radii 20 and 50 in effect,
            // so distance 60 gives _Outside, as in the theory below.
            using (var cad = new Cad(Drawing("20;50", "", 60, "2", "0.5", "2")))
            {
                cad.Run("Quavavan_CheckRadioConnection");
                var db = cad.Saved();
                var refs = Refs(db);
                Assert.Equal(new[] { Radio + "_Outside", Radio + "_Outside" }, refs.Select(r => r.Name));
                Assert.Equal(new[] { 0.0, 60.0 }, refs.Select(r => r.Position.X));
                // Visibility state, layer R with rotation 0.5 against the defaults 0 and 0, and
                // the typed text all carry over to the new references.
                Assert.Equal(new[] { "Symbol", "InsideRadio" }, refs.Select(State));
                Assert.Equal(new[] { ("R", 0.5), ("0", 0.0) }, refs.Select(r => (r.Layer, r.Rotation)));
                // Single holds because the constant Radio attribute gets no attribute reference,
                // and only # does.
                Assert.Equal(new[] { "A", "B" }, refs.Select(r => ((AttributeReference)r.AttributeCollection.Single().GetObject(OpenMode.ForRead)).TextString));
                Assert.All(refs, r => Assert.Equal(2, r.ScaleFactors.X, 6));
                // Inside the variant block the outer range insert is colour 3 and the inner one
                // colour 1, and the inner keeps its 0.5 range scale.
                var ranges = Cad.Objects(db, Radio + "_Outside").OfType<BlockReference>().ToDictionary(r => r.Name);
                Assert.Equal(3, ranges["OutRadio_RS"].ColorIndex);
                Assert.Equal(1, ranges["InRadio_RS"].ColorIndex);
                Assert.Equal(0.5, ranges["InRadio_RS"].ScaleFactors.X);
            }
        }

        /// <summary>
        /// With radii 20 and 50 the inner pair spans 40 and the outer pair 100, so 30 lies within
        /// both, 60 and 99 within the outer only, and 120 within neither, whatever suffix the
        /// references start with.
        /// </summary>
        [Theory]
        [InlineData("20;50", "", 30, "_Outside_Inside")]   // inside ranges reach each other
        [InlineData("20;50", "", 60, "_Outside")]          // only outside ranges do
        [InlineData("20;50", "_Outside", 120, "")]         // none: back to the plain name (made from the variant)
        [InlineData("20;50", "_Outside_Inside", 99, "_Outside")]
        [InlineData(";50", "", 30, "_Outside")]            // no inside radius
        [InlineData("20", "", 30, "_Outside_Inside")]      // inside radius only
        public void CheckRadioConnection_names_the_variant_from_the_ranges(string radio, string suffix, double distance, string expected)
        {
            using (var cad = new Cad(Drawing(radio, suffix, distance)))
            {
                cad.Run("Quavavan_CheckRadioConnection");
                Assert.All(Refs(cad.Saved()), r => Assert.Equal(Radio + expected, r.Name));
            }
        }

        [Fact]
        public void CheckRadioConnection_says_when_there_are_no_radio_ranges()
        {
            // An inside radius that does not parse yields the no-ranges message, unlike the empty
            // one in ";50", and the names stay plain.
            using (var cad = new Cad(Drawing("x;50", "", 30)))
            using (var d = new Dialogs())
            {
                cad.Run("Quavavan_CheckRadioConnection");
                Assert.Equal(new[] { "Automation: No radio ranges found." }, d.Shown);
                Assert.All(Refs(cad.Saved()), r => Assert.Equal(Radio, r.Name));
            }
        }

        [Fact]
        public void ToggleRadioInnerOuter_switches_every_radio_between_outside_and_inside()
        {
            // The starting states differ, so the test only needs one shared state after each run,
            // inside and outside in either order.
            using (var cad = new Cad(Drawing("20;50", "", 60)))
            {
                cad.Run("Quavavan_ToggleRadioInnerOuter");
                var first = Refs(cad.Saved()).Select(State).Distinct().Single();
                cad.Run("Quavavan_ToggleRadioInnerOuter");
                var db = cad.Saved();
                var second = Refs(db).Select(State).Distinct().Single();
                Assert.Equal(new[] { "InsideRadio", "OutsideRadio" }, new[] { first, second }.OrderBy(s => s));
                // Sign also has vRange but is no radio, so its Symbol state must stay.
                Assert.Equal("Symbol", State(Cad.Objects(db).OfType<BlockReference>().Single(r => r.Name == "Sign")));
            }
        }
    }
}
