/*
 * Holds the group name "BRIDGE" as an internal static field.
 */
namespace OnelineDrawing
{
    class olBridge : olBase
    {
        internal static string groupName = "BRIDGE";
    }
}
