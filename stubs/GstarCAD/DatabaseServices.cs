// Stand-in for the GstarCAD host's .NET API: Gssoft.Gscad.DatabaseServices (the in-memory drawing database).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare, OpenForReadAndAllShare }
    public enum DwgVersion { Current }
    public enum FindFileHint { Default }
    public enum DxfCode { Start = 0, Text = 1 }
    public enum LispDataType { Real = 5001, Int16 = 5003, Text = 5005, ListBegin = 5016, ListEnd = 5017 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly long _handle;
        internal ObjectId(Database db, long handle) { Database = db; _handle = handle; }
        public static ObjectId Null => default(ObjectId);
        public Database Database { get; }
        public Handle Handle => new Handle(_handle);
        public bool IsNull => Database == null;
        public bool IsValid => Object != null;
        public bool IsErased => Object != null && Object.IsErased;
        internal DBObject Object => Database != null && Database.Objects.TryGetValue(_handle, out var o) ? o : null;
        public bool Equals(ObjectId other) => Database == other.Database && _handle == other._handle;
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => _handle.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + _handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId> { }
    public class DBObjectCollection : List<DBObject> { }
    public class IntegerCollection : List<int> { }

    public class ObjectEventArgs : EventArgs
    {
        internal ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
        public Transaction StartOpenCloseTransaction() => new Transaction();
    }

    /// <summary>
    /// Objects are changed in place; ending without Commit puts back what each object held when this transaction first
    /// opened it for write, and erases the objects it added.
    /// </summary>
    public class Transaction : IDisposable
    {
        readonly List<DBObject> _added = new List<DBObject>();
        readonly Dictionary<DBObject, DBObject> _saved = new Dictionary<DBObject, DBObject>();
        bool _done;
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// forceOpenOnLockedLayer is ignored, and no layer lock is checked here; the host API
        /// refuses to open an entity on a locked layer for write unless that flag is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            var o = id.Object;
            if (o == null) throw new Runtime.Exception(id.IsNull ? ErrorStatus.NullObjectId : ErrorStatus.InvalidInput);
            if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            o.OpenedBy = this;
            if (mode == OpenMode.ForWrite) Save(o);
            return o;
        }
        internal void Save(DBObject o)
        {
            if (_saved.ContainsKey(o)) return;
            var saved = (DBObject)o.Clone();
            saved.IsErased = o.IsErased;
            _saved[o] = saved;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) _added.Add(obj); }
        public void Commit() => _done = true;
        public void Abort()
        {
            if (_done) return;
            _done = true;
            foreach (var s in _saved) s.Key.Restore(s.Value);
            foreach (var o in _added) o.IsErased = true;
        }
        public void Dispose() => Abort();
    }

    public class DBObject : Drawable
    {
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; internal set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public bool IsErased { get; internal set; }
        /// <summary>
        /// Always false in this stub; the host reports whether fields are attached to the object.
        /// </summary>
        public bool HasFields => false;
        public ObjectId ExtensionDictionary { get; private set; }
        internal Transaction OpenedBy;
        public void UpgradeOpen() => OpenedBy?.Save(this);
        /// <summary>Takes back the fields of the saved copy that its own class and those below DBObject declare, and IsErased.</summary>
        internal void Restore(DBObject saved)
        {
            for (Type t = GetType(); t != typeof(DBObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(saved));
            IsErased = saved.IsErased;
        }
        public void Erase() => Erase(true);
        /// <summary>
        /// Erasing works here whether or not the object was opened for write, unlike the host API,
        /// which throws when it is not open for write.
        /// </summary>
        public void Erase(bool erasing) => IsErased = erasing;
        public override object Clone()
        {
            var c = (DBObject)base.Clone();
            c.ObjectId = c.OwnerId = ObjectId.Null;
            c.IsErased = false;
            return c;
        }
        public RXClass GetRXClass() => new RXClass(GetType().Name, DxfName);
        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull) ExtensionDictionary = Database.Add(new DBDictionary(), ObjectId);
        }
    }

    /// <summary>A named table (blocks, layers, text styles): enumerates its records' ids.</summary>
    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        SymbolTableRecord Find(string name) => Ids.Select(i => (SymbolTableRecord)i.Object).FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
            var id = Database.Add(record, ObjectId);
            Ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
        public bool IsDependent => false;
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsPlottable { get; set; } = true;
        public Colors.Color Color { get; set; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public FontDescriptor Font { get; set; }
        public bool IsShapeFile => false;
        public bool IsVertical => false;
    }

    /// <summary>A block definition: enumerates the ids of its entities.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        public bool IsLayout => Name == ModelSpace || Name == PaperSpace;
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        public bool IsFromExternalReference => false;
        public bool IsDynamicBlock => false;
        /// <summary>
        /// The block record need not be open for write here, though the host API requires it before
        /// an entity is appended.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity, ObjectId);
            Ids.Add(id);
            Database.OnAppended(entity);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Ids.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBDictionary : DBObject
    {
        readonly Dictionary<string, ObjectId> _items = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => _items.TryGetValue(key, out var id) && !id.IsErased;
        public ObjectId GetAt(string key) => Contains(key) ? _items[key] : throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.ObjectId.IsNull) Database.Add(value, ObjectId);
            return _items[key] = value.ObjectId;
        }
        public void Remove(string key) => _items.Remove(key);
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IDisposable, IEnumerable<TypedValue>
    {
        readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Does nothing here; in the host API, disposing frees the buffer's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }

    public class HostApplicationServices
    {
        static Database _working;
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        /// <summary>The database set last, else the active document's.</summary>
        public static Database WorkingDatabase
        {
            get => _working ?? ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            set => _working = value;
        }
        /// <summary>
        /// Only the name as given is checked, relative to the working directory; the host also
        /// searches its support paths and the drawing's folder.
        /// </summary>
        public string FindFile(string fileName, Database database, FindFileHint hint)
            => File.Exists(fileName) ? Path.GetFullPath(fileName) : throw new Runtime.Exception(ErrorStatus.FileNotFound);
        /// <summary>
        /// Always false in this stub, so a user's cancel is never seen; the host reports whether
        /// the user pressed Escape.
        /// </summary>
        public bool UserBreak() => false;
    }

    /// <summary>
    /// A drawing held in memory. Its file is plain text, one entity a line (numbers use '.'):
    /// <c>TEXT layer x y height text</c>, <c>MTEXT layer x y height contents</c>, <c>LINE layer x1 y1 x2 y2</c>,
    /// <c>INSERT layer x y blockname</c> followed by its <c>ATTRIB layer x y height tag text</c> lines,
    /// <c>TABLE layer x y rows columns</c> followed by its <c>CELL row column text</c> lines,
    /// and <c>LAYER name [locked] [frozen] [off]</c>. A layer named by an entity is made if missing.
    /// Empty lines and lines starting with '#' are skipped. Entities go to model space.
    /// </summary>
    public class Database : IDisposable
    {
        internal readonly Dictionary<long, DBObject> Objects = new Dictionary<long, DBObject>();
        long _next;

        /// <summary>
        /// Both arguments are ignored: the default tables are always built, while the host, given
        /// buildDefaultDrawing false, makes an empty database meant to be filled by ReadDwgFile.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument) { Reset(); }

        public event EventHandler<ObjectEventArgs> ObjectAppended;
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public string Filename { get; private set; } = "";
        public string FingerprintGuid { get; } = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        public DwgVersion OriginalFileVersion => DwgVersion.Current;
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        internal ObjectId ModelSpaceId { get; private set; }
        internal ObjectId StandardStyleId { get; private set; }
        /// <summary>
        /// Always model space here, even where the host would give the current paper space layout.
        /// </summary>
        public ObjectId CurrentSpaceId => ModelSpaceId;

        /// <summary>Gives the object an id; an entity also gets the database's default text style.</summary>
        internal ObjectId Add(DBObject o, ObjectId owner)
        {
            o.ObjectId = new ObjectId(this, ++_next);
            o.OwnerId = owner;
            (o as Entity)?.SetDatabaseDefaults(this);
            Objects[_next] = o;
            return o.ObjectId;
        }

        internal void OnAppended(DBObject o) => ObjectAppended?.Invoke(this, new ObjectEventArgs(o));

        void Reset()
        {
            Objects.Clear();
            _next = 0x10;
            var bt = new BlockTable();
            BlockTableId = Add(bt, ObjectId.Null);
            ModelSpaceId = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var lt = new LayerTable();
            LayerTableId = Add(lt, ObjectId.Null);
            lt.Add(new LayerTableRecord { Name = "0" });
            var st = new TextStyleTable();
            TextStyleTableId = Add(st, ObjectId.Null);
            StandardStyleId = st.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });
            NamedObjectsDictionaryId = Add(new DBDictionary(), ObjectId.Null);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = new ObjectId(this, handle.Value);
            if (id.IsValid) return true;
            id = ObjectId.Null;
            return false;
        }

        /// <summary>
        /// The mode, code-page and password arguments are ignored, and the text form is read
        /// instead of a DWG file as the host would read.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            Reset();
            Filename = Path.GetFullPath(fileName);
            var ms = (BlockTableRecord)ModelSpaceId.Object;
            BlockReference insert = null;
            Table table = null;
            foreach (var raw in File.ReadAllLines(fileName, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = new Fields(line);
                string kind = f.Next().ToUpperInvariant();
                if (kind == "CELL") { table.Cells[(int)f.Num(), (int)f.Num()].TextString = f.Rest(); continue; }
                string layer = f.Next();
                var lt = (LayerTable)LayerTableId.Object;
                if (!lt.Has(layer)) lt.Add(new LayerTableRecord { Name = layer });
                if (kind == "LAYER")
                {
                    var flags = f.Rest().Split(' ');
                    var r = (LayerTableRecord)lt[layer].Object;
                    r.IsLocked = flags.Contains("locked");
                    r.IsFrozen = flags.Contains("frozen");
                    r.IsOff = flags.Contains("off");
                    continue;
                }
                var at = new Point3d(f.Num(), f.Num(), 0);
                Entity e;
                switch (kind)
                {
                    case "TEXT": e = new DBText { Position = at, Height = f.Num(), TextString = f.Rest() }; break;
                    case "MTEXT": e = new MText { Location = at, TextHeight = f.Num(), Contents = f.Rest() }; break;
                    case "LINE": e = new Line(at, new Point3d(f.Num(), f.Num(), 0)); break;
                    case "INSERT": e = insert = new BlockReference(at, BlockId(f.Rest())); break;
                    case "TABLE": e = table = new Table(); table.Position = at; table.SetSize((int)f.Num(), (int)f.Num()); break;
                    case "ATTRIB":
                        var a = new AttributeReference { Position = at, Height = f.Num(), Tag = f.Next(), TextString = f.Rest() };
                        a.Layer = layer;
                        insert.AttributeCollection.AppendAttribute(a);
                        continue;
                    default: throw new InvalidDataException("unknown entity line: " + line);
                }
                e.Layer = layer;
                ms.AppendEntity(e);
            }
        }

        /// <summary>The id of the named block definition, made empty if missing.</summary>
        ObjectId BlockId(string name)
        {
            var bt = (BlockTable)BlockTableId.Object;
            return bt.Has(name) ? bt[name] : bt.Add(new BlockTableRecord { Name = name });
        }

        /// <summary>
        /// The version argument is ignored, and the text form is written instead of a DWG file.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var layers = ((LayerTable)LayerTableId.Object).Select(i => (LayerTableRecord)i.Object)
                .Select(r => "LAYER " + r.Name + (r.IsLocked ? " locked" : "") + (r.IsFrozen ? " frozen" : "") + (r.IsOff ? " off" : ""));
            var lines = layers.Concat(((BlockTableRecord)ModelSpaceId.Object).Select(i => i.Object.ToString()));
            Filename = Path.GetFullPath(fileName);
            File.WriteAllText(fileName, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));
        }

        /// <summary>
        /// Does nothing here; the host uses it to load the whole file so the file can be closed.
        /// </summary>
        public void CloseInput(bool closeFile) { }
        public void Dispose() { }

        /// <summary>Reads the space-separated fields of one line of the text form.</summary>
        sealed class Fields
        {
            string _rest;
            public Fields(string line) { _rest = line; }
            public string Next()
            {
                _rest = _rest.TrimStart();
                int i = _rest.IndexOfAny(new[] { ' ', '\t' });
                string s = i < 0 ? _rest : _rest.Substring(0, i);
                _rest = i < 0 ? "" : _rest.Substring(i);
                return s;
            }
            public double Num() => double.Parse(Next(), CultureInfo.InvariantCulture);
            public string Rest() => _rest.Trim();
        }
    }
}
