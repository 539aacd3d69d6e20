// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): an in-memory
// drawing with object ids, transactions, symbol tables, dictionaries and layouts. Not AutoCAD;
// it lets the plug-in's code create and read a drawing without the host program.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, MangleName = 4 }

    public readonly struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public static ObjectId Null => default;
        public bool IsNull => Target == null;
        public bool IsValid => Target != null;
        public bool IsErased => Target != null && Target.IsErased;
        public Database Database => Target?.Database;
        public Handle Handle => Target?.Handle ?? default;
        public RXClass ObjectClass => Target == null ? null : RXObject.GetClass(Target.GetType());
        /// <summary>
        /// OldIdPtr here is the object's handle number, not the address of a native object as in
        /// AutoCAD.
        /// </summary>
        public IntPtr OldIdPtr => new IntPtr(Target?.Handle.Value ?? 0);
        /// <summary>
        /// Unlike AutoCAD, which opens through the top transaction and throws when none is active,
        /// this stub returns the object itself, needs no transaction and ignores the mode.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Target;
        public bool Equals(ObjectId other) => ReferenceEquals(Target, other.Target);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Target == null ? 0 : Target.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + (Target?.Handle.Value ?? 0) + ")";
    }

    public sealed class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids) { }
    }

    public sealed class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose() { }
    }

    public abstract class DBObject : DisposableWrapper
    {
        internal ObjectId ExtensionDictionaryId;
        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public ObjectId OwnerId { get; internal set; }
        public Handle Handle { get; internal set; }
        public bool IsErased { get; private set; }
        public bool IsNewObject => Database == null;
        public bool IsWriteEnabled { get; internal set; } = true;
        public ObjectId ExtensionDictionary => ExtensionDictionaryId.IsErased ? ObjectId.Null : ExtensionDictionaryId;
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            var d = new DBDictionary();
            Database.Add(d, ObjectId);
            ExtensionDictionaryId = d.ObjectId;
        }
        public void UpgradeOpen() { IsWriteEnabled = true; }
        /// <summary>
        /// Does nothing here, so IsWriteEnabled stays true, whereas AutoCAD returns the object to
        /// read-only.
        /// </summary>
        public void DowngradeOpen() { }
        public virtual void Erase() { Erase(true); }
        /// <summary>
        /// No check that the object is open for write, where AutoCAD throws; the object is also
        /// dropped from its owner's list, so Erase(false) un-flags it but does not put it back in
        /// the block or dictionary, unlike AutoCAD's unerase.
        /// </summary>
        public virtual void Erase(bool erasing)
        {
            IsErased = erasing;
            if (OwnerId.Target is BlockTableRecord owner && erasing) owner.Remove(ObjectId);
            if (OwnerId.Target is DBDictionary dict && erasing) dict.RemoveObject(ObjectId);
        }
        /// <summary>Copy with no id, as AutoCAD's Clone gives before the copy is added.</summary>
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.Database = null; copy.Handle = default; copy.OwnerId = ObjectId.Null; copy.ExtensionDictionaryId = ObjectId.Null; copy.IsErased = false;
            return copy;
        }
    }

    public sealed class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value) { Key = key; Value = value; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned => !Value.IsNull;
        /// <summary>
        /// Always true in this stub, whereas AutoCAD reports false for objects cloned only as
        /// dependents of the requested ones.
        /// </summary>
        public bool IsPrimary => true;
    }

    public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
    {
        readonly Dictionary<ObjectId, IdPair> pairs = new();
        internal void Add(ObjectId key, ObjectId value) => pairs[key] = new IdPair(key, value);
        internal bool Contains(ObjectId key) => pairs.ContainsKey(key);
        public IdPair this[ObjectId key] => pairs[key];
        public IEnumerator<IdPair> GetEnumerator() => pairs.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public sealed class Database : DisposableWrapper
    {
        long nextHandle = 1;
        internal readonly List<DBObject> Objects = new();

        /// <summary>
        /// Both arguments are ignored: the default tables, layer 0, Standard styles and both
        /// layouts are always built, unlike AutoCAD, where false gives an empty database meant for
        /// ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            var blocks = new BlockTable(); Add(blocks, ObjectId.Null); BlockTableId = blocks.ObjectId;
            var layers = new LayerTable(); Add(layers, ObjectId.Null); LayerTableId = layers.ObjectId;
            var styles = new TextStyleTable(); Add(styles, ObjectId.Null); TextStyleTableId = styles.ObjectId;
            var linetypes = new LinetypeTable(); Add(linetypes, ObjectId.Null); LinetypeTableId = linetypes.ObjectId;
            var named = new DBDictionary(); Add(named, ObjectId.Null); NamedObjectsDictionaryId = named.ObjectId;
            LayoutDictionaryId = named.SetAt("ACAD_LAYOUT", new DBDictionary());
            GroupDictionaryId = named.SetAt("ACAD_GROUP", new DBDictionary());
            var tableStyles = new DBDictionary(); named.SetAt("ACAD_TABLESTYLE", tableStyles);
            Tablestyle = tableStyles.SetAt("Standard", new TableStyle());
            LayerZero = layers.Add(new LayerTableRecord { Name = "0" });
            Clayer = LayerZero;
            Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard" });
            ContinuousLinetype = linetypes.Add(new LinetypeTableRecord { Name = "Continuous" });
            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace }; blocks.Add(model);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace }; blocks.Add(paper);
            var layouts = (DBDictionary)LayoutDictionaryId.Target;
            model.LayoutId = layouts.SetAt("Model", new Layout { LayoutName = "Model", TabOrder = 0, BlockTableRecordId = model.ObjectId, ModelType = true });
            paper.LayoutId = layouts.SetAt("Layout1", new Layout { LayoutName = "Layout1", TabOrder = 1, BlockTableRecordId = paper.ObjectId });
            // AutoCAD's constructor does not set the working database; this stub makes the first
            // database built the working one.
            HostApplicationServices.WorkingDatabase ??= this;
        }

        internal ObjectId Add(DBObject obj, ObjectId owner)
        {
            if (obj.Database == this) return obj.ObjectId;
            obj.Database = this; obj.OwnerId = owner; obj.Handle = new Handle(nextHandle++);
            Objects.Add(obj);
            return obj.ObjectId;
        }

        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId Tablestyle { get; set; }
        public ObjectId LayerZero { get; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId ContinuousLinetype { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public bool TileMode { get; set; } = true;
        public bool UndoRecording { get; set; } = true;
        public Guid FingerprintGuid { get; } = Guid.NewGuid();
        public string Filename { get; private set; } = "";
        public TransactionManager TransactionManager => transactions ??= new TransactionManager(this);
        TransactionManager transactions;

        internal BlockTableRecord ModelSpace => (BlockTableRecord)((BlockTable)BlockTableId.Target)[BlockTableRecord.ModelSpace].Target;

        /// <summary>Reads a drawing in the stand-in's own plain-text format (see DrawingFile).</summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new AcException(ErrorStatus.FileNotFound, fileName);
            DrawingFile.Read(this, fileName);
            Filename = fileName;
        }

        /// <summary>The stand-in reads the whole file at once, so there is nothing left to read.</summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// deferTranslation is ignored, and only block table records and entities can be cloned;
        /// anything else throws, while AutoCAD also clones layers, styles and dictionary objects.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, DuplicateRecordCloning cloning, bool deferTranslation)
        {
            foreach (var id in ids) CloneInto(id.Target, owner.Target, map, cloning);
        }

        ObjectId CloneInto(DBObject source, DBObject owner, IdMapping map, DuplicateRecordCloning cloning)
        {
            if (map.Contains(source.ObjectId)) return map[source.ObjectId].Value;
            if (source is BlockTableRecord block && owner is BlockTable table)
            {
                if (table.Has(block.Name) && cloning != DuplicateRecordCloning.MangleName)
                {
                    var existing = table[block.Name];
                    // With Replace the stub keeps the existing record and maps the source to a
                    // null id, whereas AutoCAD overwrites the existing record with the clone.
                    map.Add(source.ObjectId, cloning == DuplicateRecordCloning.Ignore ? existing : ObjectId.Null);
                    return existing;
                }
                var copy = new BlockTableRecord { Name = table.Has(block.Name) ? "$0$" + block.Name : block.Name, Origin = block.Origin };
                var copyId = table.Add(copy);
                map.Add(source.ObjectId, copyId);
                foreach (var child in block) CloneInto(child.Target, copy, map, cloning);
                return copyId;
            }
            if (source is Entity entity && owner is BlockTableRecord space)
            {
                var copy = (Entity)entity.Clone();
                if (copy is BlockReference reference && reference.BlockTableRecord.Database != owner.Database)
                    reference.BlockTableRecord = CloneInto(reference.BlockTableRecord.Target, owner.Database.BlockTableId.Target, map, cloning);
                if (!entity.LayerId.IsNull && entity.LayerId.Database != owner.Database) copy.Layer = entity.Layer;
                var copyId = space.AppendEntity(copy);
                if (entity is BlockReference sourceReference && copy is BlockReference copyReference)
                {
                    copyReference.Attributes = new AttributeCollection(copyReference);
                    foreach (ObjectId attribute in sourceReference.AttributeCollection)
                        copyReference.AttributeCollection.AppendAttribute((AttributeReference)((DBObject)attribute.Target).Clone());
                }
                map.Add(source.ObjectId, copyId);
                return copyId;
            }
            throw new AcException(ErrorStatus.NotApplicable, "Cannot clone " + source.GetType().Name);
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpace.ObjectId;
        public static ObjectId GetBlockPaperSpaceId(Database db) => ((BlockTable)db.BlockTableId.Target)[BlockTableRecord.PaperSpace];
    }

    public static class AssocArray
    {
        /// <summary>The stand-in has no associative arrays.</summary>
        public static bool IsAssociativeArray(ObjectId id) => false;
    }

    public sealed class TransactionManager
    {
        readonly Database db;
        internal TransactionManager(Database db) { this.db = db; }
        internal readonly Stack<Transaction> Open = new();
        public Transaction TopTransaction => Open.Count == 0 ? null : Open.Peek();
        public Transaction StartTransaction() { var t = new Transaction(this); Open.Push(t); return t; }
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public void QueueForGraphicsFlush() { }
        internal void Close(Transaction t) { if (Open.Count > 0 && Open.Peek() == t) Open.Pop(); }
    }

    /// <summary>Changes apply at once; a transaction that ends without Commit erases what it added.</summary>
    public class Transaction : DisposableWrapper
    {
        readonly TransactionManager manager;
        readonly List<DBObject> added = new();
        bool done;
        internal Transaction(TransactionManager manager) { this.manager = manager; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new AcException(ErrorStatus.InvalidInput, "eNullObjectId");
            if (id.IsErased && !openErased) throw new AcException(ErrorStatus.WasErased, "eWasErased");
            id.Target.IsWriteEnabled = mode == OpenMode.ForWrite;
            return id.Target;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) added.Add(obj); }
        public void Commit() { done = true; manager.Close(this); }
        public void Abort()
        {
            if (done) return;
            done = true;
            foreach (var obj in added) if (!obj.IsErased) obj.Erase();
            manager.Close(this);
        }
        public override void Dispose() { Abort(); base.Dispose(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        readonly List<ObjectId> records = new();
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => records.Contains(id) && !id.IsErased;
        public ObjectId this[string name] => Find(name) is { } r ? r.ObjectId : throw new AcException(ErrorStatus.KeyNotFound, name);
        SymbolTableRecord Find(string name) =>
            records.Select(r => (SymbolTableRecord)r.Target).FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new AcException(ErrorStatus.InvalidInput, "eDuplicateRecordName");
            var id = Database.Add(record, ObjectId);
            records.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => records.Where(r => !r.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTableRecord : SymbolTableRecord { public double TextSize { get; set; } public string FileName { get; set; } = "txt"; }
    public sealed class LinetypeTableRecord : SymbolTableRecord { }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public ObjectId LinetypeObjectId { get; set; }
        public string Description { get; set; } = "";
    }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        readonly List<ObjectId> entities = new();
        public Point3d Origin { get; set; }
        public UnitsValue Units { get; set; }
        public string Comments { get; set; } = "";
        public ObjectId LayoutId { get; internal set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// Fixed to false here; the stub has no external references, overlays or dynamic blocks,
        /// which AutoCAD reports from the record.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public bool IsDynamicBlock => false;
        public bool HasAttributeDefinitions => entities.Any(e => e.Target is AttributeDefinition);
        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity, ObjectId);
            if (entity.LayerId.IsNull) entity.LayerId = Database.Clayer;
            entities.Add(id);
            return id;
        }
        internal void Remove(ObjectId id) => entities.Remove(id);
        /// <summary>
        /// Both flags are ignored: only references whose block is this record and that are not
        /// erased are returned, while AutoCAD includes erased ones when asked.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool includeErased) =>
            new(Database.Objects.OfType<BlockReference>().Where(r => !r.IsErased && r.BlockTableRecord == ObjectId).Select(r => r.ObjectId));
        public IEnumerator<ObjectId> GetEnumerator() => entities.Where(e => !e.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        readonly List<DBDictionaryEntry> entries = new();
        List<DBDictionaryEntry> Live => entries.Where(e => !e.Value.IsErased).ToList();
        public int Count => Live.Count;
        public bool Contains(string key) => Live.Any(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        public bool Contains(ObjectId id) => Live.Any(e => e.Value == id);
        public ObjectId GetAt(string key) => Live.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))?.Value
            ?? throw new AcException(ErrorStatus.KeyNotFound, key);
        public ObjectId SetAt(string key, DBObject value)
        {
            // The object previously stored under the key is only unlinked, not erased, whereas
            // AutoCAD's SetAt erases the replaced object.
            entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            var id = Database.Add(value, ObjectId);
            entries.Add(new DBDictionaryEntry(key, id));
            return id;
        }
        public ObjectId Remove(string key)
        {
            var id = GetAt(key);
            entries.RemoveAll(e => e.Value == id);
            return id;
        }
        public void Remove(ObjectId id) => entries.RemoveAll(e => e.Value == id);
        internal void RemoveObject(ObjectId id) => entries.RemoveAll(e => e.Value == id);
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DxfCode { Text = 1, XRefPath = 1, AttributeTag = 2, BlockName = 2, LayerName = 8, Int16 = 70, Int32 = 90, Real = 40, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, BinaryChunk = 310, SoftPointerId = 330, Start = 0, Operator = -4 }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        readonly List<TypedValue> values = new();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Xrecord : DBObject
    {
        public bool XlateReferences { get; set; }
        ResultBuffer data;
        /// <summary>A copy goes in and out, as AutoCAD hands back a new buffer each time.</summary>
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data.AsArray());
            set => data = value == null ? null : new ResultBuffer(value.AsArray());
        }
    }

    public sealed class TableStyle : DBObject { public string Name { get; set; } = "Standard"; }
}
