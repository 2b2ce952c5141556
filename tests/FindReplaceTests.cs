/*
 * Runs the symbol find-and-replace command on a small text drawing, then reads the saved database
 * to see which references became copies of the source symbol's block. The command gets its answers
 * on the command line: the source handle, the destination handle and, when it asks, a selection of
 * handles. Dialogs hands the message boxes their buttons in the order the boxes appear. A first
 * box warns when the source and destination attribute counts differ. The next box asks whether to
 * replace every reference sharing the destination's base name (Yes) or only the picked ones (No).
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Quavavan.Tests
{
    public class FindReplaceTests
    {
        /// <summary>
        /// Model space holds the source 100 (Sensors OS1 block, scale 2, visibility Range, one
        /// attribute), references 102 and 104 whose blocks both end in OS2, a Plain reference 108
        /// and a bare Symbol_OS1 reference 109. The Group block nests one more OS2 reference. With
        /// room true, the OS1 block and reference 100 gain a Room attribute, so the source has two
        /// attributes against the destinations' one.
        /// </summary>
        static string[] Drawing(bool room = false) => new[]
        {
            "QUAVAVAN DRAWING", "HEADER userr3=2", "LAYER name=HBA color=1",
            "BLOCK name=Symbol_OS1", "CIRCLE center=0,0,0 radius=3",
            "BLOCK name=Range_R30", "CIRCLE center=0,0,0 radius=30",
            "BLOCK name=Quavavan__Sensors__OS1", "VISIBILITY name=vRange states=All,Symbol,Range",
            "INSERT block=Range_R30 at=0,0,0 scale=0.5 hidein=Symbol", "INSERT block=Symbol_OS1 at=0,0,0",
            "ATTDEF tag=# prompt=\"Type: \" at=4,0,0 height=2", room ? "ATTDEF tag=Room prompt=Room at=0,4,0 height=2" : "",
            "BLOCK name=Quavavan__Sensors__OS2", "VISIBILITY name=vRange states=All,Symbol", "INSERT block=Symbol_OS1 at=0,0,0",
            "ATTDEF tag=# prompt=\"Type: \" at=4,0,0 height=2",
            "BLOCK name=Quavavan__Lighting__OS2", "INSERT block=Symbol_OS1 at=0,0,0", "ATTDEF tag=# prompt=\"Type: \" at=4,0,0 height=2",
            "BLOCK name=Plain", "CIRCLE center=0,0,0 radius=1", "BLOCK name=Group", "INSERT block=Quavavan__Lighting__OS2 at=5,5,0",
            "BLOCK name=*Model_Space",
            "INSERT handle=100 block=Quavavan__Sensors__OS1 at=0,0,0 layer=HBA vis=Range scale=2",
            "ATTRIB handle=101 tag=# text=A at=8,0,0 height=4", room ? "ATTRIB handle=106 tag=Room text=R1 at=0,8,0 height=4" : "",
            "INSERT handle=102 block=Quavavan__Sensors__OS2 at=50,0,0 rot=1",
            "ATTRIB handle=103 tag=# text=B at=54,0,0 height=2",
            "INSERT handle=104 block=Quavavan__Lighting__OS2 at=90,0,0",
            "ATTRIB handle=105 tag=# text=C at=94,0,0 height=2",
            "INSERT handle=108 block=Plain at=0,50,0", "INSERT handle=109 block=Symbol_OS1 at=0,60,0",
        };

        static BlockReference[] Refs(Database db, string block) =>
            Cad.Objects(db).OfType<BlockReference>().Where(r => r.Name == block).ToArray();

        /// <summary>
        /// Joins a reference's attribute texts with commas, so the copy that replaced 102 reads
        /// "B".
        /// </summary>
        static string Att(BlockReference r) =>
            string.Join(",", r.AttributeCollection.Cast<ObjectId>().Select(id => ((AttributeReference)id.GetObject(OpenMode.ForRead)).TextString));

        [Fact]
        public void Yes_replaces_every_reference_with_the_same_base_name()
        {
            using (var cad = new Cad(Drawing()))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.Yes)))
            {
                cad.Run("Quavavan_FindReplaceSymbol", "100", "102");
                var db = cad.Saved();
                // Leaving out the source 100 keeps only the new references; ordered by X they are
                // the copy of 102 at 50 and the copy of 104 at 90, although the two OS2 blocks
                // differ in the middle part of their names.
                var made = Refs(db, "Quavavan__Sensors__OS1").Where(r => r.Handle.Value != 0x100).OrderBy(r => r.Position.X).ToArray();
                Assert.Equal(new[] { 50.0, 90.0 }, made.Select(r => r.Position.X));
                Assert.Equal(1, made[0].Rotation, 6);
                Assert.Equal(new[] { "B", "C" }, made.Select(Att));
                // Scale 2 and visibility Range come from the source 100, while position, rotation
                // and attribute texts come from each replaced reference.
                Assert.All(made, r => Assert.Equal(2, r.ScaleFactors.X, 6));
                Assert.All(made, r => Assert.Equal("Range", r.DynamicBlockReferencePropertyCollection[0].Value));
                Assert.Empty(Refs(db, "Quavavan__Sensors__OS2").Concat(Refs(db, "Quavavan__Lighting__OS2")));
                // a reference in another block stays in it
                Assert.Equal("Quavavan__Sensors__OS1", Cad.Objects(db, "Group").OfType<BlockReference>().Single().Name);
            }
        }

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void A_destination_without_a_base_name_replaces_only_its_own_references(DialogResult press)
        {
            // The first Yes goes on past the attribute warning (Plain has no attributes). The
            // second press, Yes or No, gives the same result, because Plain has no base name for
            // other blocks to share.
            using (var cad = new Cad(Drawing()))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.Yes), Dialogs.Press(press))) // the counts differ: the user goes on
            {
                // "108 109" picks the Plain reference and the bare Symbol_OS1 one; only 108
                // becomes an OS1 reference, at Y 50, while 109 and the OS2 block's nested symbol
                // stay as they were.
                cad.Run("Quavavan_FindReplaceSymbol", "100", "108", "108 109");
                var db = cad.Saved();
                Assert.Equal(new[] { 0.0, 50.0 }, Refs(db, "Quavavan__Sensors__OS1").Select(r => r.Position.Y).OrderBy(y => y));
                Assert.Single(Refs(db, "Symbol_OS1"));
                Assert.Single(Cad.Objects(db, "Quavavan__Sensors__OS2").OfType<BlockReference>());
            }
        }

        [Fact]
        public void No_replaces_the_picked_references_with_the_same_base_name()
        {
            using (var cad = new Cad(Drawing()))
            using (var d = new Dialogs(Dialogs.Press(DialogResult.No)))
            {
                // With No, only picked references are replaced: 104 becomes OS1 at X 90, 102 was
                // not picked and stays, and 100 remains the single OS1 at X 0.
                cad.Run("Quavavan_FindReplaceSymbol", "100", "102", "100 104");
                var db = cad.Saved();
                Assert.Equal(new[] { 0.0, 90.0 }, Refs(db, "Quavavan__Sensors__OS1").Select(r => r.Position.X).OrderBy(x => x));
                Assert.Single(Refs(db, "Quavavan__Sensors__OS2"));
                Assert.Empty(Refs(db, "Quavavan__Lighting__OS2"));
            }
        }

        [Theory]
        [InlineData(true, new[] { "100", "102" }, new[] { DialogResult.Yes, DialogResult.Yes }, true)]   // the counts differ: the user goes on
        [InlineData(true, new[] { "100", "102" }, new[] { DialogResult.No }, false)]                     // the counts differ: the user stops
        [InlineData(false, new[] { "100", "102" }, new[] { DialogResult.Cancel }, false)]
        [InlineData(false, new[] { "100", "*Cancel*" }, new DialogResult[0], false)]
        public void Asks_before_replacing_and_a_cancel_changes_nothing(bool moreAttributes, string[] answers, DialogResult[] presses, bool replaced)
        {
            using (var cad = new Cad(Drawing(moreAttributes)))
            using (var d = new Dialogs(presses.Select(Dialogs.Press).ToArray()))
            {
                cad.Run("Quavavan_FindReplaceSymbol", answers);
                // The attribute warning is the first dialog only when the Room attribute makes the
                // counts differ; in the *Cancel* row no dialog is shown, and the null-conditional
                // comparison yields false.
                Assert.Equal(moreAttributes, d.Shown.FirstOrDefault()?.Contains("same number of attributes") == true);
                // Three OS1 references means 100 plus the copies that replaced 102 and 104; one
                // means the drawing was left as it was.
                Assert.Equal(replaced ? 3 : 1, Refs(cad.Saved(), "Quavavan__Sensors__OS1").Length);
            }
        }
    }
}
