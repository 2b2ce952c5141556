// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices): the drawing database held in memory,
// its objects keyed by handle, its tables and named-objects dictionary, and transactions. Written from the
// project's callers; not AutoCAD. Transactions here do not roll back: every change is made at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DwgVersion { Current = 0, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }

    public class RXClass
    {
        public string Name { get; }
        public string DxfName { get; }
        internal RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
    }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long value) { Value = value; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        internal readonly DBObject Object;
        internal ObjectId(DBObject obj) { Object = obj; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public bool IsValid => Object != null && Object.Database != null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object == null ? new Handle(0) : Object.Handle;
        public Database Database => Object?.Database;
        public RXClass ObjectClass => Object == null ? new RXClass("", "") : Object.Class;
        /// <summary>
        /// This stub opens the object directly, with no transaction and the mode ignored, unlike
        /// AutoCAD, where ObjectId.GetObject works through the top transaction and fails when none
        /// is open.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Transaction.Open(this);
        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => Object == null ? "(0)" : "(" + Object.Handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class IdMapping : IDisposable
    {
        public void Dispose() { }
    }

    public abstract class DBObject : IDisposable
    {
        internal Database Db;
        internal long HandleValue;
        internal DBObject Owner;
        internal abstract RXClass Class { get; }
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public Database Database => Db;
        public ObjectId OwnerId => Owner?.ObjectId ?? ObjectId.Null;
        public Handle Handle => new Handle(HandleValue);
        public bool IsErased { get; internal set; }
        public ResultBuffer XData { get; set; }
        /// <summary>Open modes are not kept: every open object can be changed.</summary>
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing) { IsErased = erasing; }
        public void Dispose() { }
        public object Clone() => CloneData(null);

        /// <summary>A copy of this object's own data, not yet in a database.</summary>
        internal virtual DBObject CloneData(Cloner cloner)
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Db = null; copy.HandleValue = 0; copy.Owner = null; copy.IsErased = false;
            if (XData != null) copy.XData = new ResultBuffer(XData.AsArray());
            return copy;
        }
    }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
    }

    public class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public enum DxfCode
    {
        Invalid = -9999, Start = 0, Text = 1, XTextString = 3, BlockName = 2, LayerName = 8, Int16 = 70, Real = 40,
        LayoutName = 410, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataInteger16 = 1070,
    }

    public class Xrecord : DBObject
    {
        internal override RXClass Class => new RXClass("AcDbXrecord", "XRECORD");
        public ResultBuffer Data { get; set; }
    }

    public class DBDictionary : DBObject, IEnumerable<KeyValuePair<string, ObjectId>>
    {
        internal override RXClass Class => new RXClass("AcDbDictionary", "DICTIONARY");
        internal readonly SortedDictionary<string, DBObject> Entries = new SortedDictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => Entries.TryGetValue(key, out var o) && !o.IsErased;
        public ObjectId GetAt(string key)
        {
            if (!Contains(key)) throw new AcException(ErrorStatus.KeyNotFound, key);
            return Entries[key].ObjectId;
        }
        public ObjectId SetAt(string key, DBObject value)
        {
            if (Entries.TryGetValue(key, out var old) && old != value) old.IsErased = true;
            Entries[key] = value;
            return Db.Register(value, this);
        }
        public int Count => Entries.Values.Count(o => !o.IsErased);
        public IEnumerator<KeyValuePair<string, ObjectId>> GetEnumerator() =>
            Entries.Where(e => !e.Value.IsErased).Select(e => new KeyValuePair<string, ObjectId>(e.Key, e.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<SymbolTableRecord> Records = new List<SymbolTableRecord>();
        internal SymbolTableRecord Find(string name) =>
            name == null ? null : Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => Records.Any(r => !r.IsErased && r.ObjectId == id);
        public ObjectId this[string name]
        {
            get
            {
                var r = Find(name);
                if (r == null) throw new AcException(ErrorStatus.KeyNotFound, name);
                return r.ObjectId;
            }
        }
        public ObjectId Add(SymbolTableRecord record)
        {
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name)) throw new AcException(ErrorStatus.DuplicateKey, record.Name ?? "");
            Records.Add(record);
            return Db.Register(record, this);
        }
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable { internal override RXClass Class => new RXClass("AcDbBlockTable", "TABLE"); }
    public class LayerTable : SymbolTable { internal override RXClass Class => new RXClass("AcDbLayerTable", "TABLE"); }
    public class LinetypeTable : SymbolTable { internal override RXClass Class => new RXClass("AcDbLinetypeTable", "TABLE"); }
    public class TextStyleTable : SymbolTable { internal override RXClass Class => new RXClass("AcDbTextStyleTable", "TABLE"); }
    public class RegAppTable : SymbolTable { internal override RXClass Class => new RXClass("AcDbRegAppTable", "TABLE"); }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30,
        LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70,
        LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100, LineWeight106 = 106, LineWeight120 = 120,
        LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211,
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        internal override RXClass Class => new RXClass("AcDbLayerTableRecord", "LAYER");
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Colors.Transparency Transparency { get; set; } = new Colors.Transparency(255);
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
        internal override RXClass Class => new RXClass("AcDbRegAppTableRecord", "APPID");
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        internal override RXClass Class => new RXClass("AcDbTextStyleTableRecord", "STYLE");
        public double PriorSize { get; set; } = 0.2;
        public double ObliquingAngle { get; set; }
        public double XScale { get; set; } = 1;
        public double TextSize { get; set; }
        public bool IsVertical { get; set; }
        public bool IsShapeFile { get; set; }
        public int FlagBits { get; set; }
        public GraphicsInterface.FontDescriptor Font { get; set; } = new GraphicsInterface.FontDescriptor("Arial", false, false, 0, 0);
    }

    /// <summary>A linetype: its dashes (negative for gaps), with text placed on some of them.</summary>
    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal override RXClass Class => new RXClass("AcDbLinetypeTableRecord", "LTYPE");
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        internal double[] Dashes = new double[0];
        internal string[] Texts = new string[0];
        internal string[] ShapeStyles = new string[0];
        public int NumDashes
        {
            get => Dashes.Length;
            set { Array.Resize(ref Dashes, value); Array.Resize(ref Texts, value); Array.Resize(ref ShapeStyles, value); }
        }
        public void SetDashLengthAt(int index, double length) => Dashes[index] = length;
        public void SetTextAt(int index, string text) => Texts[index] = text;
        public void SetShapeStyleAt(int index, ObjectId styleId) => ShapeStyles[index] = (styleId.Object as TextStyleTableRecord)?.Name;
        /// <summary>
        /// This setter and the four after it drop their values in this stub, unlike AutoCAD, which
        /// keeps the shape number, offset, scale, orientation and rotation on the linetype.
        /// </summary>
        public void SetShapeNumberAt(int index, int number) { }
        public void SetShapeOffsetAt(int index, Vector2d offset) { }
        public void SetShapeScaleAt(int index, double scale) { }
        public void SetShapeIsUcsOrientedAt(int index, bool isUcsOriented) { }
        public void SetShapeRotationAt(int index, double rotation) { }
        internal override DBObject CloneData(Cloner cloner)
        {
            var copy = (LinetypeTableRecord)base.CloneData(cloner);
            copy.Dashes = (double[])Dashes.Clone(); copy.Texts = (string[])Texts.Clone(); copy.ShapeStyles = (string[])ShapeStyles.Clone();
            return copy;
        }
    }

    public class Layout : DBObject
    {
        internal override RXClass Class => new RXClass("AcDbLayout", "LAYOUT");
        public ObjectId BlockTableRecordId { get; internal set; }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        /// <summary>
        /// Always "Model" in this stub, while AutoCAD gives the name of the active layout.
        /// </summary>
        public string CurrentLayout => "Model";
        /// <summary>
        /// The name is ignored: every call gives the working database's model layout, made on first
        /// use, whereas AutoCAD looks the layout up by name.
        /// </summary>
        public ObjectId GetLayoutId(string name)
        {
            var db = HostApplicationServices.WorkingDatabase;
            var ms = (BlockTableRecord)db.ModelSpace;
            if (db.ModelLayout == null)
            {
                db.ModelLayout = new Layout { BlockTableRecordId = ms.ObjectId };
                db.Register(db.ModelLayout, null);
            }
            return db.ModelLayout.ObjectId;
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase
        {
            get => workingDatabase ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => workingDatabase = value;
        }
        private static Database workingDatabase;
    }

    public class Transaction : IDisposable
    {
        internal static DBObject Open(ObjectId id)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.NullObjectId, "null object id");
            if (id.IsErased) throw new AcException(ErrorStatus.WasErased, "object " + id.Handle + " was erased");
            return id.Object;
        }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>An entity on a locked layer opens for write only when forced.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var obj = openErased ? id.Object : Open(id);
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && obj is Entity e && (e.Context?.Layers.Find(e.Layer) as LayerTableRecord)?.IsLocked == true)
                throw new AcException(ErrorStatus.OnLockedLayer, "object " + id.Handle + " is on a locked layer");
            return obj;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (!add) obj.IsErased = true; }
        public void Commit() { }
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    /// <summary>The drawing: its objects by handle, its tables and its header values.</summary>
    public class Database : IDisposable
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        internal long NextHandle = 0x20;
        internal BlockTable Blocks;
        internal LayerTable Layers;
        internal LinetypeTable Linetypes;
        internal TextStyleTable Styles;
        internal RegAppTable RegApps;
        internal DBDictionary NamedObjects;
        internal Layout ModelLayout;
        internal string ClayerName = "0";
        internal string TextstyleName = "Standard";
        /// <summary>The entity most recently added to model space, for the editor's SelectLast.</summary>
        internal Entity LastEntity;

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public string Filename { get; internal set; } = "";
        public double Userr3 { get; set; }
        public int Useri3 { get; set; }

        /// <summary>
        /// Both arguments are ignored and a default drawing is always built, unlike AutoCAD, where
        /// buildDefaultDrawing false gives an empty database to read a file into.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            Reset();
        }

        internal void Reset()
        {
            Objects.Clear(); NextHandle = 0x20; LastEntity = null; ModelLayout = null;
            Blocks = new BlockTable(); Register(Blocks, null);
            Layers = new LayerTable(); Register(Layers, null);
            Linetypes = new LinetypeTable(); Register(Linetypes, null);
            Styles = new TextStyleTable(); Register(Styles, null);
            RegApps = new RegAppTable(); Register(RegApps, null);
            NamedObjects = new DBDictionary(); Register(NamedObjects, null);
            Blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            Blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            Layers.Add(new LayerTableRecord { Name = "0" });
            foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" })
                Linetypes.Add(new LinetypeTableRecord { Name = lt, AsciiDescription = lt == "Continuous" ? "Solid line" : "" });
            Styles.Add(new TextStyleTableRecord { Name = "Standard" });
            ClayerName = "0"; TextstyleName = "Standard"; Userr3 = 0; Useri3 = 0;
        }

        internal ObjectId Register(DBObject obj, DBObject owner)
        {
            if (obj.Db != this)
            {
                obj.Db = this;
                obj.HandleValue = NextHandle++;
                Objects[obj.HandleValue] = obj;
            }
            obj.Owner = owner;
            return obj.ObjectId;
        }

        internal DBObject GetByHandle(long handle) => Objects.TryGetValue(handle, out var o) && !o.IsErased ? o : null;
        internal BlockTableRecord ModelSpace => (BlockTableRecord)Blocks.Find(BlockTableRecord.ModelSpace);

        public ObjectId BlockTableId => Blocks.ObjectId;
        public ObjectId LayerTableId => Layers.ObjectId;
        public ObjectId LinetypeTableId => Linetypes.ObjectId;
        public ObjectId TextStyleTableId => Styles.ObjectId;
        public ObjectId RegAppTableId => RegApps.ObjectId;
        public ObjectId NamedObjectsDictionaryId => NamedObjects.ObjectId;
        /// <summary>
        /// Always model space in this stub; in AutoCAD it is paper space's block when a layout is
        /// current.
        /// </summary>
        public ObjectId CurrentSpaceId => ModelSpace.ObjectId;
        public ObjectId Clayer
        {
            get => Layers.Find(ClayerName)?.ObjectId ?? Layers["0"];
            set => ClayerName = ((LayerTableRecord)Transaction.Open(value)).Name;
        }
        public ObjectId Textstyle
        {
            get => Styles.Find(TextstyleName)?.ObjectId ?? Styles["Standard"];
            set => TextstyleName = ((TextStyleTableRecord)Transaction.Open(value)).Name;
        }

        /// <summary>Loads a linetype from a .lin file: a line "*NAME[,description]" and its pattern line after it.</summary>
        public void LoadLineTypeFile(string lineTypeName, string fileName)
        {
            if (!File.Exists(fileName)) throw new AcException(ErrorStatus.FileNotFound, fileName);
            var lines = File.ReadAllLines(fileName);
            bool found = false;
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("*")) continue;
                var head = lines[i].Substring(1).Split(new[] { ',' }, 2);
                string name = head[0].Trim();
                if (lineTypeName != "*" && !string.Equals(name, lineTypeName, StringComparison.OrdinalIgnoreCase)) continue;
                found = true;
                if (Linetypes.Has(name)) continue;
                var ltr = new LinetypeTableRecord { Name = name, AsciiDescription = head.Length > 1 ? head[1].Trim() : "" };
                if (i + 1 < lines.Length) DrawingFile.ParsePattern(ltr, lines[i + 1]);
                Linetypes.Add(ltr);
            }
            if (!found) throw new AcException(ErrorStatus.UndefinedLineType, lineTypeName);
        }

        /// <summary>Makes (or redefines) block <paramref name="blockName"/> from the model space of another drawing.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            // The preserveSourceDatabase argument has no effect in this stub.
            var btr = (BlockTableRecord)Blocks.Find(blockName);
            if (btr == null) { btr = new BlockTableRecord { Name = blockName }; Blocks.Add(btr); }
            else { foreach (var e in btr.Entities) e.Erase(); btr.Entities.Clear(); btr.Visibility = null; }
            new Cloner(dataBase, this).CopyBlockContents(dataBase.ModelSpace, btr);
            return btr.ObjectId;
        }

        /// <summary>A new drawing whose model space holds the contents of one block.</summary>
        public Database Wblock(ObjectId blockId)
        {
            var target = new Database(true, true);
            new Cloner(this, target).CopyBlockContents((BlockTableRecord)Transaction.Open(blockId), target.ModelSpace);
            return target;
        }

        /// <summary>
        /// basePoint and cloning are ignored in this stub, while AutoCAD uses basePoint as the new
        /// drawing's insertion base.
        /// </summary>
        public void Wblock(Database outputDatabase, ObjectIdCollection outObjIds, Point3d basePoint, DuplicateRecordCloning cloning)
        {
            var cloner = new Cloner(this, outputDatabase);
            foreach (var id in outObjIds) cloner.CloneInto((Entity)Transaction.Open(id), outputDatabase.ModelSpace);
        }

        /// <summary>
        /// The mapping is left empty, and cloning and deferTranslation are ignored, unlike AutoCAD,
        /// which records each source and clone id pair in the IdMapping.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            var owner = (BlockTableRecord)Transaction.Open(id);
            var cloner = new Cloner(this, owner.Db);
            foreach (var oid in identifiers) cloner.CloneInto((Entity)Transaction.Open(oid), owner);
        }

        public void DeepCloneObjects(ObjectIdCollection objectIds, ObjectId owner, IdMapping idMap, bool deferXlation) =>
            WblockCloneObjects(objectIds, owner, idMap, DuplicateRecordCloning.Ignore, deferXlation);

        /// <summary>
        /// The share or open mode, the code-page flag and the password are ignored in both
        /// overloads, while AutoCAD applies them when opening the file.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password) => ReadDwgFile(fileName);
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName);
        private void ReadDwgFile(string fileName)
        {
            if (!File.Exists(fileName)) throw new AcException(ErrorStatus.FileNotFound, fileName);
            DrawingFile.Read(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }
        /// <summary>
        /// Does nothing in this stub; in AutoCAD it reads in the rest of the file and, when asked,
        /// closes it.
        /// </summary>
        public void CloseInput(bool closeInput) { }

        /// <summary>
        /// The version argument is ignored in this stub, while AutoCAD writes the file in that DWG
        /// version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Write(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        public void Dispose() { }
    }
}
