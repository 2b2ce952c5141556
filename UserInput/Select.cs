/*
 * Wraps the active document's editor selection calls: select all, window or crossing window, and
 * single or multiple picks. Every call goes through Value, which turns any status other than OK
 * into null, so callers must check for null before using the set. GetFilter builds a filter only
 * for the two text types.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AC = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace UserInput
{
    public class Select
    {
        // TEXT and text select texts, the others every entity
        public enum FilterType { TEXT, text, SYMBOL, none, EntGeneral }

        public static SelectionSet AllObjects(FilterType filterType)
        {
            return Value(Editor().SelectAll(GetFilter(filterType)));
        }

        public static SelectionSet AllObjects(Point3d lowerLeft, Point3d upperRight, bool crossing, FilterType filterType)
        {
            // A window takes only objects fully inside the corners, while a crossing window also
            // takes those that touch its edge.
            if (crossing) return Value(Editor().SelectCrossingWindow(lowerLeft, upperRight, GetFilter(filterType)));
            return Value(Editor().SelectWindow(lowerLeft, upperRight, GetFilter(filterType)));
        }

        public static SelectionSet Object(FilterType filterType, string message)
        {
            return Pick(filterType, message, true);
        }

        public static SelectionSet Objects(FilterType filterType, string message)
        {
            return Pick(filterType, message, false);
        }

        private static SelectionSet Pick(FilterType filterType, string message, bool singleOnly)
        {
            PromptSelectionOptions options = new PromptSelectionOptions();
            options.MessageForAdding = "\n" + message + ": ";
            // With SingleOnly, the prompt ends after the first pick, which Object relies on for a
            // single answer.
            options.SingleOnly = singleOnly;
            return Value(Editor().GetSelection(options, GetFilter(filterType)));
        }

        private static SelectionSet Value(PromptSelectionResult result)
        {
            if (result.Status != PromptStatus.OK) return null;
            return result.Value;
        }

        private static SelectionFilter GetFilter(FilterType filterType)
        {
            if (filterType != FilterType.TEXT && filterType != FilterType.text) return null;
            // Group code 0 is the entity type, and "TEXT" matches single-line text, not MTEXT.
            return new SelectionFilter(new TypedValue[] { new TypedValue((int)DxfCode.Start, "TEXT") });
        }

        private static Editor Editor()
        {
            // The editor is fetched on every call, so selections follow whichever document is
            // active at that moment.
            return AC.DocumentManager.MdiActiveDocument.Editor;
        }
    }
}
