/*
 * Two value sets: AutoCAD class names matched by IsName, and the four diagonal directions used by
 * FortyNinety.
 */
namespace SydeTiaExtension.Enums
{
    public enum DxfObject
    {
        AcDbText,
        AcDbMText,
        AcDbBlockReference,
        AcDbPolyline
    }

    public enum AngleNinety
    {
        Ninety045,
        Ninety135,
        Ninety225,
        Ninety315
    }
}
