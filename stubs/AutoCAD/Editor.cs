// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.EditorInput): the command-line editor. Prompts read
// one answer a line from the host's input; selections are computed from the drawing. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptOptions
    {
        public string Message { get; set; }
        public PromptOptions(string message) { Message = message; }
    }
    public class PromptStringOptions : PromptOptions
    {
        public bool AllowSpaces { get; set; }
        public PromptStringOptions(string message) : base(message) { }
    }
    public class PromptIntegerOptions : PromptOptions
    {
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public PromptIntegerOptions(string message) : base(message) { }
    }
    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public string MessageForRemoval { get; set; } = "\nRemove objects: ";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
    }

    public class PromptResult
    {
        public PromptStatus Status { get; }
        public string StringResult { get; }
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text; }
    }
    public class PromptIntegerResult : PromptResult
    {
        public int Value { get; }
        internal PromptIntegerResult(PromptStatus status, int value) : base(status, value.ToString(CultureInfo.InvariantCulture)) { Value = value; }
    }
    public class PromptPointResult : PromptResult
    {
        public Point3d Value { get; }
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status, "") { Value = value; }
    }
    public class PromptSelectionResult
    {
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
        internal PromptSelectionResult(SelectionSet set) { Value = set; Status = set == null ? PromptStatus.Cancel : set.Count == 0 ? PromptStatus.Error : PromptStatus.OK; }
    }

    public class SelectedObject
    {
        public ObjectId ObjectId { get; }
        internal SelectedObject(ObjectId id) { ObjectId = id; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>, IDisposable
    {
        private readonly List<SelectedObject> items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { items = ids.Select(i => new SelectedObject(i)).ToList(); }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => items.Count;
        public SelectedObject this[int index] => items[index];
        public ObjectId[] GetObjectIds() => items.Select(i => i.ObjectId).ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>Keeps the entities whose type (code 0, a comma list with * wildcards), layer (8) or block name (2) match.</summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] values) { this.values = values; }
        /// <summary>
        /// Only type codes 0, 8, 2 and 410 are tested in this stub, and a value with any other
        /// code, including -4 operator groups, lets every entity through, whereas AutoCAD filters
        /// on those codes; for code 410 every owner other than model space reads as "Layout1"
        /// rather than its real layout name.
        /// </summary>
        internal bool Matches(Entity e)
        {
            foreach (var v in values)
            {
                string wanted = Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                string actual = v.TypeCode == 0 ? e.Class.DxfName : v.TypeCode == 8 ? e.Layer : v.TypeCode == 2 ? (e as BlockReference)?.Name
                    : v.TypeCode == 410 ? (e.Owner == e.Db.ModelSpace ? "Model" : "Layout1") : null;
                if (actual != null && !wanted.Split(',').Any(w => Wild(w.Trim(), actual))) return false;
            }
            return true;
        }
        static bool Wild(string pattern, string text) =>
            System.Text.RegularExpressions.Regex.IsMatch(text, "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    public class Editor
    {
        private readonly Document document;
        /// <summary>The block open in the block editor, if any.</summary>
        internal BlockTableRecord EditedBlock;
        internal Editor(Document document) { this.document = document; }
        Database Db => document.Database;
        BlockTableRecord Space => EditedBlock ?? Db.ModelSpace;

        public void WriteMessage(string message, params object[] parameter) =>
            Host.Write(parameter == null || parameter.Length == 0 ? message : string.Format(message, parameter));

        // ---------- prompts ----------
        public PromptResult GetString(PromptStringOptions options)
        {
            var answer = Host.Read(options.Message);
            return answer == null ? new PromptResult(PromptStatus.Cancel, "") : new PromptResult(PromptStatus.OK, options.AllowSpaces ? answer : answer.Split(' ')[0]);
        }
        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var answer = Host.Read(options.Message);
                if (answer == null) return new PromptIntegerResult(PromptStatus.Cancel, 0);
                if (answer.Trim() == "") return new PromptIntegerResult(PromptStatus.None, 0);
                if (!int.TryParse(answer.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) WriteMessage("\nRequires an integer value.");
                else if (value == 0 && !options.AllowZero) WriteMessage("\nValue must be nonzero.");
                else if (value < 0 && !options.AllowNegative) WriteMessage("\nValue must be positive.");
                else return new PromptIntegerResult(PromptStatus.OK, value);
            }
        }

        /// <summary>
        /// This stub accepts only typed absolute coordinates as "x,y" or "x,y,z" and re-prompts on
        /// anything else; AutoCAD also takes a picked point and relative (@) or polar input.
        /// </summary>
        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                var answer = Host.Read(message);
                if (answer == null) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (answer.Trim() == "") return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                if (TryPoint(answer, out var p)) return new PromptPointResult(PromptStatus.OK, p);
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        internal static bool TryPoint(string text, out Point3d point)
        {
            var c = text.Split(',').Select(s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (double?)d : null).ToList();
            point = Point3d.Origin;
            if (c.Count < 2 || c.Count > 3 || c.Any(x => x == null)) return false;
            point = new Point3d(c[0].Value, c[1].Value, c.Count > 2 ? c[2].Value : 0);
            return true;
        }

        /// <summary>Reads the handles of the picked objects, separated by spaces.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var answer = Host.Read(options.MessageForAdding);
            if (answer == null) return new PromptSelectionResult(null);
            var picked = new List<ObjectId>();
            foreach (var token in answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var obj = long.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h) ? Db.GetByHandle(h) as Entity : null;
                if (obj == null || !Space.Entities.Contains(obj)) { WriteMessage("\n*Invalid selection*: " + token); continue; }
                if (filter != null && !filter.Matches(obj)) continue;
                if (!picked.Contains(obj.ObjectId)) picked.Add(obj.ObjectId);
                if (options.SingleOnly) break;
            }
            WriteMessage($"\n{picked.Count} found");
            return new PromptSelectionResult(new SelectionSet(picked));
        }

        // ---------- selections computed from the drawing ----------
        IEnumerable<Entity> Candidates(SelectionFilter filter, BlockTableRecord space = null) => (space ?? Space).Entities.Where(e => !e.IsErased && (filter == null || filter.Matches(e))).ToList();
        public PromptSelectionResult SelectAll() => SelectAll(null);
        /// <summary>Outside the block editor, the objects of model space and of paper space.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter) => new PromptSelectionResult(new SelectionSet(Candidates(filter)
            .Concat(EditedBlock == null ? Candidates(filter, (BlockTableRecord)Db.Blocks.Find(BlockTableRecord.PaperSpace)) : new Entity[0]).Select(e => e.ObjectId)));
        public PromptSelectionResult SelectLast()
        {
            var last = Db.LastEntity;
            return new PromptSelectionResult(new SelectionSet(last == null || last.IsErased ? new ObjectId[0] : new[] { last.ObjectId }));
        }
        /// <summary>Objects lying wholly inside the window.</summary>
        public PromptSelectionResult SelectWindow(Point3d corner1, Point3d corner2, SelectionFilter filter) =>
            new PromptSelectionResult(new SelectionSet(Candidates(filter).Where(e => e.Bounds is Extents3d b && Inside(b.MinPoint, corner1, corner2) && Inside(b.MaxPoint, corner1, corner2)).Select(e => e.ObjectId)));
        /// <summary>Objects inside or crossing the window.</summary>
        public PromptSelectionResult SelectCrossingWindow(Point3d corner1, Point3d corner2, SelectionFilter filter) =>
            SelectCrossingPolygon(new Point3dCollection { corner1, new Point3d(corner2.X, corner1.Y, 0), corner2, new Point3d(corner1.X, corner2.Y, 0) }, filter);
        /// <summary>Objects whose extents lie inside or cross the polygon.</summary>
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) =>
            new PromptSelectionResult(new SelectionSet(Candidates(filter).Where(e => e.Bounds is Extents3d b && Crosses(b, polygon)).Select(e => e.ObjectId)));

        static bool Inside(Point3d p, Point3d c1, Point3d c2) =>
            p.X >= Math.Min(c1.X, c2.X) && p.X <= Math.Max(c1.X, c2.X) && p.Y >= Math.Min(c1.Y, c2.Y) && p.Y <= Math.Max(c1.Y, c2.Y);
        static bool Crosses(Extents3d box, Point3dCollection polygon)
        {
            if (polygon.Any(p => Inside(p, box.MinPoint, box.MaxPoint))) return true;
            var corners = new[] { box.MinPoint, new Point3d(box.MaxPoint.X, box.MinPoint.Y, 0), box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0) };
            if (corners.Any(c => InPolygon(c, polygon))) return true;
            for (int i = 0; i < polygon.Count; i++)
                for (int k = 0; k < 4; k++)
                    if (SegmentsCross(polygon[i], polygon[(i + 1) % polygon.Count], corners[k], corners[(k + 1) % 4])) return true;
            return false;
        }
        static bool InPolygon(Point3d p, Point3dCollection poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }
        static bool SegmentsCross(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double Cross(Point3d o, Point3d p, Point3d q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return d1 * d2 <= 0 && d3 * d4 <= 0;
        }

        /// <summary>
        /// Empty body in this stub: nothing is regenerated, while AutoCAD's Regen regenerates the
        /// drawing display.
        /// </summary>
        public void Regen() { }

        // ---------- built-in commands ----------
        /// <summary>Runs a built-in command; "\" pauses for the user's answer.</summary>
        public void Command(params object[] parameter)
        {
            var args = parameter.ToList();
            string name = Convert.ToString(args[0], CultureInfo.InvariantCulture).TrimStart('_', '.', '-').ToUpperInvariant();
            string Arg(int i) => i < args.Count ? Convert.ToString(args[i], CultureInfo.InvariantCulture) : "";
            switch (name)
            {
                case "INSERT": Insert(Arg(1), Arg(2), Arg(3), Arg(4), Arg(5)); break;
                case "REGEN": case "REGENALL": WriteMessage("\nRegenerating model."); break;
                // ZOOM is accepted but changes no view in this stub, unlike AutoCAD, where it
                // zooms the current viewport.
                case "ZOOM": break;
                case "TOOLPALETTES": Windows.ToolPalette.ToolPaletteManager.Manager.Show(); break;
                case "BEDIT":
                    EditedBlock = (BlockTableRecord)Db.Blocks.Find(Arg(1)) ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, Arg(1));
                    break;
                case "BPARAMETER":
                    EditedBlock.Visibility = new VisibilityParameter { Name = Arg(3), Current = "VisibilityState0" };
                    EditedBlock.Visibility.States.Add(new KeyValuePair<string, HashSet<Entity>>("VisibilityState0", new HashSet<Entity>()));
                    break;
                case "BVSTATE": VisibilityState(Arg(1).ToUpperInvariant(), Arg(2), Arg(3)); break;
                case "BVHIDE":
                    var vis = EditedBlock.Visibility;
                    foreach (var state in vis.States.Where(s => Arg(3).ToUpperInvariant() == "ALL" || s.Key == vis.Current))
                        foreach (var id in ((SelectionSet)args[1]).GetObjectIds()) state.Value.Add((Entity)id.Object);
                    break;
                case "BCLOSE": EditedBlock = null; break;
                // Any command name outside this switch throws InvalidInput in this stub, whereas
                // AutoCAD's Editor.Command runs any command.
                default: throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "unknown command " + name);
            }
        }

        void VisibilityState(string option, string state, string how)
        {
            var vis = EditedBlock.Visibility;
            if (option == "NEW")
            {
                var hidden = how.ToUpperInvariant() == "HIDE" ? new HashSet<Entity>(EditedBlock.Entities)
                    : how.ToUpperInvariant() == "CURRENT" ? new HashSet<Entity>(vis.Hidden(vis.Current)) : new HashSet<Entity>();
                vis.States.Add(new KeyValuePair<string, HashSet<Entity>>(state, hidden));
                vis.Current = state;
            }
            else if (option == "SET") vis.Current = state;
            else if (option == "DELETE")
            {
                vis.States.RemoveAll(s => s.Key == state);
                if (vis.Current == state) vis.Current = vis.States.FirstOrDefault().Key;
            }
        }

        /// <summary>INSERT: a block name or a drawing file; then the point, X and Y scale, rotation and, as ATTREQ says, the attributes.</summary>
        void Insert(string blockName, string point, string xScale, string yScale, string rotation)
        {
            var block = (BlockTableRecord)Db.Blocks.Find(blockName);
            if (block == null && (File.Exists(blockName) || File.Exists(blockName + ".dwg")))
            {
                string file = File.Exists(blockName) ? blockName : blockName + ".dwg";
                string name = Path.GetFileNameWithoutExtension(file);
                block = (BlockTableRecord)Db.Blocks.Find(name);
                if (block == null)
                {
                    var source = new Database(false, true);
                    source.ReadDwgFile(file, FileShare.Read, true, "");
                    block = (BlockTableRecord)Transaction.Open(Db.Insert(name, source, true));
                }
            }
            if (block == null) { WriteMessage($"\nBlock \"{blockName}\" not found."); return; }
            Point3d at;
            if (point == "\\")
            {
                var picked = GetPoint("\nSpecify insertion point: ");
                if (picked.Status != PromptStatus.OK) return;
                at = picked.Value;
            }
            else if (!TryPoint(point, out at)) at = Point3d.Origin;
            double x = Number(xScale, "\nEnter X scale factor <1>: ", 1), y = Number(yScale, "\nEnter Y scale factor <use X scale factor>: ", x);
            double r = Number(rotation, "\nSpecify rotation angle <0>: ", 0) * Math.PI / 180;
            var br = new BlockReference(at, block.ObjectId) { ScaleFactors = new Scale3d(x, y, x), Rotation = r };
            br.SetDatabaseDefaults(Db);
            Space.AppendEntity(br);
            bool ask = Convert.ToInt32(ApplicationServices.Core.Application.GetSystemVariable("ATTREQ"), CultureInfo.InvariantCulture) != 0;
            foreach (var def in block.Entities.OfType<AttributeDefinition>().Where(d => !d.IsErased && !d.Constant).ToList())
            {
                var att = new AttributeReference();
                att.SetAttributeFromBlock(def, br.BlockTransform);
                if (ask)
                {
                    var value = Host.Read("\n" + (string.IsNullOrEmpty(def.Prompt) ? def.Tag : def.Prompt) + " <" + def.TextString + ">: ");
                    if (!string.IsNullOrEmpty(value)) att.TextString = value;
                }
                br.AttributeCollection.AppendAttribute(att);
            }
        }

        double Number(string given, string prompt, double dflt)
        {
            string text = given == "\\" ? Host.Read(prompt) : given;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : dflt;
        }
    }
}
