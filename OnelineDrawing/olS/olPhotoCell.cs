/*
 * Holds the group name "PHOTOCELL" as an internal static field.
 */
namespace OnelineDrawing
{
    class olPhotoCell : olBase
    {
        internal static string groupName = "PHOTOCELL";
    }
}
