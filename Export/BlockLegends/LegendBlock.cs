/*
 * Holds a block definition and a layer id, which start as null and ObjectId.Null until they are
 * set.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Export
{
    class LegendBlock
    {
        public BlockTableRecord Btr { get; set; }
        public ObjectId LayerId { get; set; }

        public LegendBlock()
        {
            Btr = null;
            LayerId = ObjectId.Null;
        }

    }
}
