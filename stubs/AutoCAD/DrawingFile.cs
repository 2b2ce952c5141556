// Stand-in for AutoCAD's managed API: copying objects between drawings, and the stand-in's own plain-text
// drawing format (one object per line, "KIND key=value ...", see README). Not AutoCAD and not DWG.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Copies entities into a block, bringing the layers, linetypes, styles and blocks they name.</summary>
    internal class Cloner
    {
        private readonly Database source, target;
        internal Cloner(Database source, Database target) { this.source = source; this.target = target; }

        internal Entity CloneInto(Entity entity, BlockTableRecord owner)
        {
            var copy = (Entity)entity.CloneData(this);
            if (source != target)
            {
                foreach (var e in new[] { entity }.Concat((entity as BlockReference)?.Attributes ?? new List<AttributeReference>()))
                {
                    Ensure(source.Layers, target.Layers, e.LayerName);
                    Ensure(source.Linetypes, target.Linetypes, e.LinetypeName);
                    Ensure(source.Styles, target.Styles, (e as DBText)?.StyleName ?? (e as MText)?.StyleName);
                }
                if (entity is BlockReference br) EnsureBlock(br.BlockName);
            }
            owner.AppendEntity(copy);
            return copy;
        }

        internal void CopyBlockContents(BlockTableRecord from, BlockTableRecord to)
        {
            var map = new Dictionary<Entity, Entity>();
            foreach (var e in from.Entities.Where(e => !e.IsErased).ToList()) map[e] = CloneInto(e, to);
            if (from.Visibility == null) return;
            to.Visibility = new VisibilityParameter { Name = from.Visibility.Name };
            foreach (var state in from.Visibility.States)
                to.Visibility.States.Add(new KeyValuePair<string, HashSet<Entity>>(state.Key, new HashSet<Entity>(state.Value.Where(map.ContainsKey).Select(e => map[e]))));
        }

        void Ensure(SymbolTable from, SymbolTable to, string name)
        {
            // A record whose name the target already has is left as it is and the source's version
            // is dropped, as with AutoCAD's DuplicateRecordCloning.Ignore; this stub offers no
            // other mode.
            if (name == null || to.Has(name)) return;
            var record = from.Find(name);
            if (record != null) to.Add((SymbolTableRecord)record.CloneData(this));
        }

        void EnsureBlock(string name)
        {
            if (name == null || target.Blocks.Has(name)) return;
            var block = (BlockTableRecord)source.Blocks.Find(name);
            if (block == null) return;
            var copy = new BlockTableRecord { Name = block.Name };
            target.Blocks.Add(copy);
            CopyBlockContents(block, copy);
        }
    }

    /// <summary>The stand-in's drawing file: plain text, one object per line.</summary>
    internal static class DrawingFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------- writing ----------
        internal static void Write(Database db, string fileName)
        {
            var sb = new StringBuilder("QUAVAVAN DRAWING\n");
            // Only these four header values are saved, while a DWG header keeps many more
            // variables.
            Line(sb, "HEADER", ("userr3", Num(db.Userr3)), ("useri3", db.Useri3.ToString(Inv)), ("clayer", db.ClayerName), ("textstyle", db.TextstyleName));
            // A layer's linetype is not written, so it is not kept across a save and read as it is
            // in a DWG.
            foreach (LayerTableRecord l in Live(db.Layers))
                Line(sb, "LAYER", ("name", l.Name), ("color", l.Color.ColorIndex.ToString(Inv)), ("off", Flag(l.IsOff)), ("frozen", Flag(l.IsFrozen)),
                    ("locked", Flag(l.IsLocked)), ("plot", l.IsPlottable ? null : "0"), ("lweight", ((int)l.LineWeight).ToString(Inv)),
                    ("alpha", l.Transparency.Alpha == 255 ? null : l.Transparency.Alpha.ToString(Inv)));
            foreach (LinetypeTableRecord t in Live(db.Linetypes))
                Line(sb, "LTYPE", ("name", t.Name), ("desc", t.AsciiDescription), ("length", t.PatternLength == 0 ? null : Num(t.PatternLength)), ("pattern", Pattern(t)));
            foreach (TextStyleTableRecord s in Live(db.Styles))
                Line(sb, "STYLE", ("name", s.Name), ("font", s.Font.TypeFace), ("bold", Flag(s.Font.Bold)), ("size", Num(s.TextSize)), ("prior", Num(s.PriorSize)),
                    ("xscale", Num(s.XScale)), ("flags", s.FlagBits.ToString(Inv)));
            foreach (var r in Live(db.RegApps)) Line(sb, "REGAPP", ("name", r.Name));
            // Only Xrecords held directly in the named objects dictionary are saved; other objects
            // there are dropped on save, while a DWG save keeps them.
            foreach (var entry in db.NamedObjects.Entries.Where(e => !e.Value.IsErased && e.Value is Xrecord))
                Line(sb, "XRECORD", ("key", entry.Key), ("data", Values(((Xrecord)entry.Value).Data)));
            var blocks = Live(db.Blocks).Cast<BlockTableRecord>().ToList();
            // Layout blocks other than model space, such as paper space, are not written, so what
            // they hold is lost on save, unlike in AutoCAD.
            foreach (var b in blocks.Where(b => !b.IsLayout).Concat(blocks.Where(b => b.Name == BlockTableRecord.ModelSpace)))
            {
                Line(sb, "BLOCK", ("name", b.Name));
                if (b.Visibility != null) Line(sb, "VISIBILITY", ("name", b.Visibility.Name), ("states", string.Join(",", b.Visibility.States.Select(s => s.Key))));
                foreach (var e in b.Entities.Where(e => !e.IsErased))
                {
                    WriteEntity(sb, e, b);
                    if (e is BlockReference br) foreach (var a in br.Attributes.Where(a => !a.IsErased)) WriteEntity(sb, a, null);
                }
            }
            File.WriteAllText(fileName, sb.ToString());
        }

        static IEnumerable<SymbolTableRecord> Live(SymbolTable t) => t.Records.Where(r => !r.IsErased);

        static void WriteEntity(StringBuilder sb, Entity e, BlockTableRecord owner)
        {
            var f = new List<(string, string)> { ("handle", e.Handle.ToString()), ("layer", e.LayerName), ("color", e.ColorValue?.ToString(Inv)),
                ("ltype", e.LinetypeName), ("ltscale", e.LinetypeScale == 1 ? null : Num(e.LinetypeScale)),
                ("lweight", e.LineWeight == LineWeight.ByLayer ? null : ((int)e.LineWeight).ToString(Inv)), ("visible", e.Visible ? null : "0"),
                ("xdata", e.XData == null ? null : Values(e.XData)) };
            if (owner?.Visibility != null)
            {
                var hidden = owner.Visibility.States.Where(s => s.Value.Contains(e)).Select(s => s.Key).ToList();
                if (hidden.Count > 0) f.Add(("hidein", string.Join(",", hidden)));
            }
            string kind;
            switch (e)
            {
                case Line l: kind = "LINE"; f.Add(("from", Pt(l.StartPoint))); f.Add(("to", Pt(l.EndPoint))); break;
                case Arc a: kind = "ARC"; f.Add(("center", Pt(a.Center))); f.Add(("radius", Num(a.Radius))); f.Add(("start", Num(a.StartAngle))); f.Add(("end", Num(a.EndAngle))); f.Add(("normal", Vec(a.Normal))); break;
                case Circle c: kind = "CIRCLE"; f.Add(("center", Pt(c.Center))); f.Add(("radius", Num(c.Radius))); break;
                case Polyline p:
                    kind = "PLINE";
                    f.Add(("points", string.Join(";", p.Vertices.Select((v, i) => Num(v.X) + "," + Num(v.Y) + (p.Bulges[i] == 0 ? "" : "," + Num(p.Bulges[i]))))));
                    f.Add(("closed", Flag(p.Closed))); break;
                case Wipeout w: kind = "WIPEOUT"; f.Add(("points", string.Join(";", w.Boundary.Select(v => Num(v.X) + "," + Num(v.Y))))); break;
                case MText m:
                    kind = "MTEXT"; f.Add(("text", m.Contents)); f.Add(("at", Pt(m.Location))); f.Add(("height", Num(m.TextHeight))); f.Add(("width", Num(m.Width)));
                    f.Add(("attach", m.Attachment.ToString())); f.Add(("style", m.StyleName)); f.Add(("rot", Num(m.Rotation))); break;
                case BlockReference r:
                    kind = "INSERT"; f.Add(("block", r.BlockName)); f.Add(("at", Pt(r.Position)));
                    f.Add(("scale", Num(r.ScaleFactors.X) + "," + Num(r.ScaleFactors.Y) + "," + Num(r.ScaleFactors.Z))); f.Add(("rot", Num(r.Rotation))); f.Add(("vis", r.VisibilityState)); break;
                case DBText t:
                    kind = t is AttributeDefinition ? "ATTDEF" : t is AttributeReference ? "ATTRIB" : "TEXT";
                    if (t is AttributeDefinition d) { f.Add(("tag", d.Tag)); f.Add(("prompt", d.Prompt)); f.Add(("const", Flag(d.Constant))); f.Add(("invisible", Flag(d.Invisible))); }
                    if (t is AttributeReference ar) { f.Add(("tag", ar.Tag)); f.Add(("invisible", Flag(ar.Invisible))); }
                    f.Add(("text", t.TextString)); f.Add(("at", Pt(t.Position))); f.Add(("align", t.IsLeftBase ? null : Pt(t.AlignmentPoint)));
                    f.Add(("height", Num(t.Height))); f.Add(("hmode", t.HorizontalMode.ToString())); f.Add(("vmode", t.VerticalMode.ToString()));
                    f.Add(("style", t.StyleName)); f.Add(("rot", Num(t.Rotation))); f.Add(("wfactor", t.WidthFactor == 1 ? null : Num(t.WidthFactor))); break;
                // Entity kinds other than those above are skipped without a message, so saving
                // loses them, where AutoCAD's SaveAs keeps every object.
                default: return;
            }
            Line(sb, kind, f.ToArray());
        }

        static void Line(StringBuilder sb, string kind, params (string key, string value)[] fields)
        {
            sb.Append(kind);
            foreach (var (key, value) in fields)
                if (value != null) sb.Append(' ').Append(key).Append('=').Append(Quote(value));
            sb.Append('\n');
        }

        static string Quote(string v) =>
            v.Length > 0 && v.All(c => c > ' ' && c != '"' && c != '=' && c != '\\') ? v
            : "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
        static string Num(double d) => d.ToString("R", Inv);
        static string Flag(bool b) => b ? "1" : null;
        static string Pt(Point3d p) => Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z);
        static string Vec(Vector3d v) => Num(v.X) + "," + Num(v.Y) + "," + Num(v.Z);
        static string Values(ResultBuffer rb) => string.Join(";", rb.AsArray().Select(v => v.TypeCode.ToString(Inv) + ":" + Convert.ToString(v.Value, Inv)));
        static string Pattern(LinetypeTableRecord t) => t.NumDashes == 0 ? null : string.Join(",", Enumerable.Range(0, t.NumDashes).Select(i =>
            Num(t.Dashes[i]) + (string.IsNullOrEmpty(t.Texts[i]) ? "" : ",[\"" + t.Texts[i] + "\"," + (t.ShapeStyles[i] ?? "STANDARD") + "]")));

        /// <summary>Reads a .lin pattern line ("A,dash,[\"text\",style,...],-gap,...") into dashes and their texts.</summary>
        internal static void ParsePattern(LinetypeTableRecord ltr, string line)
        {
            var dashes = new List<double>(); var texts = new List<string>(); var styles = new List<string>();
            int i = 0;
            if (line.StartsWith("A,", StringComparison.OrdinalIgnoreCase)) i = 2;
            while (i < line.Length)
            {
                if (line[i] == '[')
                {
                    int close = line.IndexOf(']', i);
                    var parts = line.Substring(i + 1, (close < 0 ? line.Length : close) - i - 1).Split(',');
                    if (dashes.Count > 0) { texts[texts.Count - 1] = parts[0].Trim('"'); styles[styles.Count - 1] = parts.Length > 1 ? parts[1] : null; }
                    i = close < 0 ? line.Length : close + 1;
                }
                else
                {
                    int comma = line.IndexOf(',', i);
                    string item = line.Substring(i, (comma < 0 ? line.Length : comma) - i).Trim();
                    if (item.Length > 0 && double.TryParse(item, NumberStyles.Float, Inv, out var d)) { dashes.Add(d); texts.Add(null); styles.Add(null); }
                    i = comma < 0 ? line.Length : comma;
                }
                if (i < line.Length && line[i] == ',') i++;
            }
            ltr.NumDashes = dashes.Count;
            for (int k = 0; k < dashes.Count; k++) { ltr.Dashes[k] = dashes[k]; ltr.Texts[k] = texts[k]; ltr.ShapeStyles[k] = styles[k]; }
            ltr.PatternLength = dashes.Sum(Math.Abs);
        }

        // ---------- reading ----------
        internal static void Read(Database db, string fileName)
        {
            db.Reset();
            BlockTableRecord block = null; BlockReference lastInsert = null;
            var given = new List<(DBObject, long)>();
            int lineNumber = 0;
            foreach (var raw in File.ReadAllLines(fileName))
            {
                lineNumber++;
                var text = raw.Trim();
                if (text.Length == 0 || text.StartsWith("#") || text == "QUAVAVAN DRAWING") continue;
                try
                {
                    var (kind, f) = Parse(text);
                    string Get(string key, string dflt = null) => f.TryGetValue(key, out var v) ? v : dflt;
                    switch (kind)
                    {
                        case "HEADER":
                            db.Userr3 = D(Get("userr3", "0")); db.Useri3 = int.Parse(Get("useri3", "0"), Inv);
                            db.ClayerName = Get("clayer", "0"); db.TextstyleName = Get("textstyle", "Standard"); break;
                        case "LAYER":
                            var layer = (LayerTableRecord)db.Layers.Find(Get("name")) ?? (LayerTableRecord)Added(db.Layers, new LayerTableRecord { Name = Get("name") });
                            layer.Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, short.Parse(Get("color", "7"), Inv));
                            layer.IsOff = Get("off") == "1"; layer.IsFrozen = Get("frozen") == "1"; layer.IsLocked = Get("locked") == "1"; layer.IsPlottable = Get("plot") != "0";
                            layer.LineWeight = (LineWeight)int.Parse(Get("lweight", "-3"), Inv);
                            layer.Transparency = new Colors.Transparency(byte.Parse(Get("alpha", "255"), Inv)); break;
                        case "LTYPE":
                            var lt = (LinetypeTableRecord)db.Linetypes.Find(Get("name")) ?? (LinetypeTableRecord)Added(db.Linetypes, new LinetypeTableRecord { Name = Get("name") });
                            lt.AsciiDescription = Get("desc", "");
                            if (Get("pattern") != null) ParsePattern(lt, Get("pattern"));
                            if (Get("length") != null) lt.PatternLength = D(Get("length")); break;
                        case "STYLE":
                            var st = (TextStyleTableRecord)db.Styles.Find(Get("name")) ?? (TextStyleTableRecord)Added(db.Styles, new TextStyleTableRecord { Name = Get("name") });
                            // Italic, character set and pitch are not stored and always read back
                            // as false, 0 and 0.
                            st.Font = new GraphicsInterface.FontDescriptor(Get("font", "Arial"), Get("bold") == "1", false, 0, 0);
                            st.TextSize = D(Get("size", "0")); st.PriorSize = D(Get("prior", "0.2")); st.XScale = D(Get("xscale", "1")); st.FlagBits = int.Parse(Get("flags", "0"), Inv); break;
                        case "REGAPP":
                            if (!db.RegApps.Has(Get("name"))) db.RegApps.Add(new RegAppTableRecord { Name = Get("name") }); break;
                        case "XRECORD":
                            db.NamedObjects.SetAt(Get("key"), new Xrecord { Data = ParseValues(Get("data", "")) }); break;
                        case "BLOCK":
                            block = (BlockTableRecord)db.Blocks.Find(Get("name")) ?? (BlockTableRecord)Added(db.Blocks, new BlockTableRecord { Name = Get("name") }); break;
                        case "VISIBILITY":
                            block.Visibility = new VisibilityParameter { Name = Get("name", "Visibility1") };
                            foreach (var s in Get("states", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                block.Visibility.States.Add(new KeyValuePair<string, HashSet<Entity>>(s, new HashSet<Entity>())); break;
                        default:
                            var entity = NewEntity(kind, Get);
                            if (entity is AttributeReference attribute)
                            {
                                if (lastInsert == null) throw new FormatException("ATTRIB without an INSERT before it");
                                lastInsert.AttributeCollection.AppendAttribute(attribute);
                            }
                            else
                            {
                                if (block == null) throw new FormatException("an entity before any BLOCK line");
                                block.AppendEntity(entity);
                                lastInsert = entity as BlockReference;
                                foreach (var s in Get("hidein", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                    block.Visibility?.Hidden(s)?.Add(entity);
                            }
                            if (Get("handle") != null) given.Add((entity, Convert.ToInt64(Get("handle"), 16)));
                            break;
                    }
                }
                catch (System.Exception ex) when (!(ex is AcException))
                {
                    throw new AcException(ErrorStatus.DwgNeedsRecovery, $"{fileName} line {lineNumber}: {ex.Message}");
                }
            }
            // give the entities the handles written in the file; the others keep fresh ones above them
            long top = given.Count == 0 ? 0 : given.Max(g => g.Item2);
            if (given.Select(g => g.Item2).Distinct().Count() != given.Count) throw new AcException(ErrorStatus.DwgNeedsRecovery, fileName + ": a handle is used twice");
            // Only entities carry a handle in the file; layers, linetypes, styles, blocks,
            // registered applications and Xrecords get new handles on each read, where a DWG keeps
            // every object's handle.
            foreach (var (obj, _) in given) db.Objects.Remove(obj.HandleValue);
            var reserved = new HashSet<long>(given.Select(g => g.Item2));
            foreach (var obj in db.Objects.Values.Where(o => reserved.Contains(o.HandleValue)).ToList())
            {
                db.Objects.Remove(obj.HandleValue);
                obj.HandleValue = Math.Max(db.NextHandle, top + 1); db.NextHandle = obj.HandleValue + 1;
                db.Objects[obj.HandleValue] = obj;
            }
            foreach (var (obj, handle) in given) { obj.HandleValue = handle; db.Objects[handle] = obj; }
            db.NextHandle = Math.Max(db.NextHandle, top + 1);
            db.LastEntity = db.ModelSpace.Entities.LastOrDefault(e => !e.IsErased);
        }

        static DBObject Added(SymbolTable table, SymbolTableRecord record) { table.Add(record); return record; }

        static Entity NewEntity(string kind, Func<string, string, string> get)
        {
            Entity e;
            switch (kind)
            {
                case "LINE": e = new Line(P(get("from", "0,0,0")), P(get("to", "0,0,0"))); break;
                case "ARC": e = new Arc(P(get("center", "0,0,0")), V(get("normal", "0,0,1")), D(get("radius", "0")), D(get("start", "0")), D(get("end", "0"))); break;
                // A circle's normal is not stored, and reading always gives it the Z axis, unlike
                // AutoCAD, where a circle keeps its normal.
                case "CIRCLE": e = new Circle(P(get("center", "0,0,0")), Vector3d.ZAxis, D(get("radius", "0"))); break;
                case "PLINE":
                    var pl = new Polyline { Closed = get("closed", null) == "1" };
                    foreach (var v in get("points", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var c = v.Split(',').Select(D).ToArray();
                        // Vertex widths are always read as zero and the polyline's elevation is
                        // not stored, unlike AutoCAD's lightweight polyline, which keeps both.
                        pl.AddVertexAt(pl.NumberOfVertices, new Point2d(c[0], c[1]), c.Length > 2 ? c[2] : 0, 0, 0);
                    }
                    e = pl; break;
                case "WIPEOUT":
                    var w = new Wipeout();
                    w.Boundary = get("points", "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => v.Split(',').Select(D).ToArray()).Select(c => new Point2d(c[0], c[1])).ToList();
                    e = w; break;
                case "MTEXT":
                    e = new MText
                    {
                        Contents = get("text", ""), Location = P(get("at", "0,0,0")), TextHeight = D(get("height", "0.2")), Width = D(get("width", "0")),
                        Attachment = (AttachmentPoint)Enum.Parse(typeof(AttachmentPoint), get("attach", "TopLeft")), StyleName = get("style", null), Rotation = D(get("rot", "0")),
                    };
                    break;
                case "INSERT":
                    var s = get("scale", "1,1,1").Split(',').Select(D).ToArray();
                    e = new BlockReference
                    {
                        BlockName = get("block", ""), Position = P(get("at", "0,0,0")), Rotation = D(get("rot", "0")),
                        ScaleFactors = new Scale3d(s[0], s.Length > 1 ? s[1] : s[0], s.Length > 2 ? s[2] : s[0]), VisibilityState = get("vis", null),
                    };
                    break;
                case "TEXT": case "ATTDEF": case "ATTRIB":
                    var t = kind == "TEXT" ? new DBText() : kind == "ATTDEF"
                        ? new AttributeDefinition { Tag = get("tag", ""), Prompt = get("prompt", ""), Constant = get("const", null) == "1", Invisible = get("invisible", null) == "1" }
                        : (DBText)new AttributeReference { Tag = get("tag", ""), Invisible = get("invisible", null) == "1" };
                    t.TextString = get("text", ""); t.Position = P(get("at", "0,0,0")); t.Height = D(get("height", "0.2"));
                    t.HorizontalMode = (TextHorizontalMode)Enum.Parse(typeof(TextHorizontalMode), get("hmode", "TextLeft"));
                    t.VerticalMode = (TextVerticalMode)Enum.Parse(typeof(TextVerticalMode), get("vmode", "TextBase"));
                    if (get("align", null) != null) t.AlignmentPoint = P(get("align", null));
                    // The oblique angle is neither written nor read, while AutoCAD text keeps it.
                    t.StyleName = get("style", null); t.Rotation = D(get("rot", "0")); t.WidthFactor = D(get("wfactor", "1"));
                    e = t; break;
                default: throw new FormatException("unknown object kind " + kind);
            }
            e.LayerName = get("layer", null); e.LinetypeName = get("ltype", null);
            if (get("color", null) != null) e.ColorValue = short.Parse(get("color", null), Inv);
            e.LinetypeScale = D(get("ltscale", "1"));
            e.LineWeight = (LineWeight)int.Parse(get("lweight", "-1"), Inv);
            e.Visible = get("visible", null) != "0";
            if (get("xdata", null) != null) e.XData = ParseValues(get("xdata", null));
            return e;
        }

        static (string, Dictionary<string, string>) Parse(string line)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int i = line.IndexOf(' ');
            string kind = (i < 0 ? line : line.Substring(0, i)).ToUpperInvariant();
            i = i < 0 ? line.Length : i;
            while (i < line.Length)
            {
                while (i < line.Length && line[i] == ' ') i++;
                if (i >= line.Length) break;
                int eq = line.IndexOf('=', i);
                if (eq < 0) throw new FormatException("expected key=value at: " + line.Substring(i));
                string key = line.Substring(i, eq - i);
                i = eq + 1;
                var value = new StringBuilder();
                if (i < line.Length && line[i] == '"')
                {
                    for (i++; i < line.Length && line[i] != '"'; i++)
                    {
                        if (line[i] == '\\' && i + 1 < line.Length)
                        {
                            char n = line[++i];
                            value.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                        }
                        else value.Append(line[i]);
                    }
                    i++;
                }
                else
                    for (; i < line.Length && line[i] != ' '; i++) value.Append(line[i]);
                fields[key] = value.ToString();
            }
            return (kind, fields);
        }

        static ResultBuffer ParseValues(string text)
        {
            var rb = new ResultBuffer();
            foreach (var item in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = item.IndexOf(':');
                int code = int.Parse(item.Substring(0, colon), Inv);
                string v = item.Substring(colon + 1);
                object value = code >= 1060 && code <= 1071 || code >= 60 && code <= 99 ? (object)short.Parse(v, Inv)
                    : code >= 1010 && code <= 1059 || code >= 10 && code <= 59 ? D(v) : v;
                rb.Add(new TypedValue(code, value));
            }
            return rb;
        }

        static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);
        static Point3d P(string s) { var c = s.Split(',').Select(D).ToArray(); return new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0); }
        static Vector3d V(string s) { var p = P(s); return new Vector3d(p.X, p.Y, p.Z); }
    }
}
