/*
 * An empty class that declares no members.
 */
namespace OnelineDrawing
{
    class LayoutBorder
    {
    }
}
