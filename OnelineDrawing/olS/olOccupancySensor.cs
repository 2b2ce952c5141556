/*
 * Holds the group name "OCCSENSOR" as an internal static field.
 */
namespace OnelineDrawing
{
    class olOccupancySensor : olBase
    {
        internal static string groupName = "OCCSENSOR";
    }
}
