/*
 * Holds "SWITCH", the group name that AddDevices and AddSwitches test devices against.
 */
namespace OnelineDrawing
{
    class olSwitch : olBase
    {
        internal static string groupName = "SWITCH";
    }
}
