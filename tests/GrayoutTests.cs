/*
 * Runs MelleLor twice on a drawing whose entities sit on layer A and checks that the second run
 * keeps the first run's result. Model-space entities other than the sensor reference 100 move to
 * layer HBAGrayout (color 9) with color and lineweight ByLayer. Their attributes and the entities
 * inside the Title block turn ByBlock. The sensor reference and the blocks beneath it keep their
 * own colors.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Quavavan.Tests
{
    public class GrayoutTests
    {
        [Theory]
        [InlineData("")]
        [InlineData(" locked=1")]   // a locked layer's entities are grayed out too
        public void MelleLor_grays_out_everything_but_the_symbols(string layerA)
        {
            using (var cad = new Cad("QUAVAVAN DRAWING", "LAYER name=A color=1" + layerA,
                "BLOCK name=Symbol_OS1", "CIRCLE center=0,0,0 radius=3 color=5",
                "BLOCK name=Quavavan__Sensors__OS1", "INSERT block=Symbol_OS1 at=0,0,0 color=4",
                "BLOCK name=Title", "LINE from=0,0,0 to=1,1,0 color=2 lweight=50 layer=A", "ATTDEF tag=T prompt=T at=0,0,0 height=1 color=3",
                "BLOCK name=*Model_Space",
                "INSERT handle=100 block=Quavavan__Sensors__OS1 at=100,100,0 layer=A color=2",
                "INSERT handle=102 block=Title at=10,10,0 layer=A color=2", "ATTRIB handle=103 tag=T text=X at=10,10,0 height=1 color=6 layer=A",
                "LINE handle=104 from=0,0,0 to=5,5,0 layer=A color=1 lweight=30"))
            {
                cad.Run("MelleLor");
                cad.Run("MelleLor");
                var db = cad.Saved();
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var layer = (LayerTableRecord)trans.GetObject(((LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead))["HBAGrayout"], OpenMode.ForRead);
                    Assert.Equal(9, layer.Color.ColorIndex);
                }
                var ms = Cad.Objects(db).Cast<Entity>().ToDictionary(e => e.Handle.Value);
                // Reference 100 keeps layer A and color 2 even though it shares layer A with the
                // entities that were grayed out.
                Assert.Equal(("A", 2), (ms[0x100].Layer, ms[0x100].ColorIndex));
                Assert.All(new[] { ms[0x102], ms[0x104] }, e => Assert.Equal(("HBAGrayout", 256, LineWeight.ByLayer), (e.Layer, e.ColorIndex, e.LineWeight)));
                // Color index 0 is ByBlock and 256 is ByLayer, so the attribute and the Title
                // block's contents follow the grayed reference, which in turn follows HBAGrayout's
                // color.
                Assert.Equal(0, ((Entity)((BlockReference)ms[0x102]).AttributeCollection.Single().GetObject(OpenMode.ForRead)).ColorIndex);
                Assert.All(Cad.Objects(db, "Title").Cast<Entity>(), e => Assert.Equal((0, LineWeight.ByLayer), (e.ColorIndex, e.LineWeight)));
                // Colors 4 and 5 inside the sensor's blocks survive, so the definitions used by
                // the skipped reference are left unchanged.
                Assert.Equal(4, ((Entity)Cad.Objects(db, "Quavavan__Sensors__OS1").Single()).ColorIndex);
                Assert.Equal(5, ((Entity)Cad.Objects(db, "Symbol_OS1").Single()).ColorIndex);
            }
        }
    }
}
