namespace OnelineDrawing
{
    class LayoutBorder
    {
    }
}
