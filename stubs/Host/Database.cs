// Stand-in of the CAD host's drawing database (DatabaseServices): drawings held in memory, objects kept
// by handle, nested transactions that undo when disposed without Commit, and drawing files in a plain
// XML format of the stand-in's own (DataContractSerializer over the objects' fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    [Serializable]
    public struct Handle
    {
        private long m_value;

        public Handle(long value) { m_value = value; }

        public long Value { get { return m_value; } }

        public override string ToString() { return m_value.ToString("X"); }
    }

    /// <summary>
    /// An object's handle in its database. Files keep the handle only; reading binds it to the database
    /// being read.
    /// </summary>
    [Serializable]
    public struct ObjectId : ISerializable
    {
        public static readonly ObjectId Null = new ObjectId();

        private Database m_db;
        private long m_handle;

        internal ObjectId(Database db, long handle)
        {
            m_db = db;
            m_handle = handle;
        }

        private ObjectId(SerializationInfo info, StreamingContext context)
        {
            m_handle = info.GetInt64("Handle");
            m_db = m_handle == 0 ? null : Database.Loading;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Handle", m_handle);
        }

        public bool IsNull { get { return m_db == null; } }
        public Database Database { get { return m_db; } }
        public Handle Handle { get { return new Handle(m_handle); } }
        public bool IsValid { get { return Target != null; } }
        public bool IsErased { get { return IsValid && Target.IsErased; } }

        /// <summary>
        /// True when the object or one of its owners is erased.
        /// </summary>
        public bool IsEffectivelyErased
        {
            get
            {
                for (DBObject obj = Target; obj != null; obj = obj.OwnerId.Target)
                    if (obj.IsErased)
                        return true;
                return false;
            }
        }

        internal DBObject Target { get { return m_db == null ? null : m_db.Find(m_handle); } }

        public static bool operator ==(ObjectId a, ObjectId b) { return a.m_db == b.m_db && a.m_handle == b.m_handle; }
        public static bool operator !=(ObjectId a, ObjectId b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is ObjectId && this == (ObjectId)obj; }
        public override int GetHashCode() { return m_handle.GetHashCode(); }
        public override string ToString() { return "(" + m_handle + ")"; }
    }

    public class ObjectIdCollection : IEnumerable
    {
        private List<ObjectId> m_ids = new List<ObjectId>();
        private GCHandle m_handle;

        public ObjectIdCollection() { }
        internal ObjectIdCollection(IEnumerable<ObjectId> ids) { m_ids.AddRange(ids); }

        public int Count { get { return m_ids.Count; } }
        public ObjectId this[int index] { get { return m_ids[index]; } }
        public int Add(ObjectId id) { m_ids.Add(id); return m_ids.Count - 1; }
        public bool Contains(ObjectId id) { return m_ids.Contains(id); }
        public IEnumerator GetEnumerator() { return m_ids.GetEnumerator(); }

        /// <summary>
        /// The pointer the native module is handed; the host turns it back into this collection.
        /// </summary>
        public IntPtr UnmanagedObject
        {
            get
            {
                if (!m_handle.IsAllocated)
                    m_handle = GCHandle.Alloc(this, GCHandleType.Weak);
                return GCHandle.ToIntPtr(m_handle);
            }
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            return ((BlockTable)db.BlockTableId.Target)[BlockTableRecord.ModelSpace];
        }
    }

    [Serializable]
    public class Database : IDisposable
    {
        /// <summary>
        /// The database whose file or snapshot is being read, so that the ids read bind to it.
        /// </summary>
        [ThreadStatic] internal static Database Loading;

        private Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 1;
        private ObjectId m_blockTableId;
        private ObjectId m_namedObjectsDictionaryId;
        [NonSerialized] private string m_filename = "";
        [NonSerialized] private TransactionManager m_transactionManager;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            m_transactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing)
                return;
            // The default drawing here holds only the block table with model space and the named
            // objects dictionary. AutoCAD's default drawing also has paper space layouts, layer 0
            // and its other symbol tables, so code that looks those up finds nothing in this stub.
            BlockTable bt = new BlockTable();
            m_blockTableId = AddObject(bt, ObjectId.Null);
            BlockTableRecord ms = new BlockTableRecord();
            ms.Name = BlockTableRecord.ModelSpace;
            bt.Add(ms);
            m_namedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
        }

        public ObjectId BlockTableId { get { return m_blockTableId; } }
        public ObjectId NamedObjectsDictionaryId { get { return m_namedObjectsDictionaryId; } }
        public TransactionManager TransactionManager { get { return m_transactionManager; } }
        public string Filename { get { return m_filename; } }
        public string OriginalFileName { get { return m_filename; } }

        /// <summary>
        /// Throws Runtime.Exception(UnknownHandle) when no object has the handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (Find(objHandle.Value) == null)
                throw new Runtime.Exception(ErrorStatus.UnknownHandle);
            return new ObjectId(this, objHandle.Value);
        }

        public void SaveAs(string fileName)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
                Serializer.WriteObject(writer, this);
            m_filename = Path.GetFullPath(fileName);
        }

        public void ReadDwgFile(string fileName)
        {
            Database read;
            Loading = this;
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                    read = (Database)Serializer.ReadObject(stream);
            }
            finally
            {
                Loading = null;
            }
            m_objects = read.m_objects;
            m_nextHandle = read.m_nextHandle;
            m_blockTableId = read.m_blockTableId;
            m_namedObjectsDictionaryId = read.m_namedObjectsDictionaryId;
            foreach (DBObject obj in m_objects.Values)
                obj.m_db = this;
            m_filename = Path.GetFullPath(fileName);
        }

        /// <summary>
        /// This does nothing in this stub, and the objects stay in memory. AutoCAD's Dispose frees
        /// the native drawing.
        /// </summary>
        public void Dispose()
        {
        }

        internal IEnumerable<DBObject> Objects { get { return m_objects.Values; } }

        internal DBObject Find(long handle)
        {
            DBObject obj;
            m_objects.TryGetValue(handle, out obj);
            return obj;
        }

        /// <summary>
        /// Gives obj a handle in this database and the owner; the open transaction undoes it on abort.
        /// </summary>
        internal ObjectId AddObject(DBObject obj, ObjectId ownerId)
        {
            obj.m_db = this;
            obj.m_handle = m_nextHandle++;
            obj.m_ownerId = ownerId;
            m_objects[obj.m_handle] = obj;
            if (m_transactionManager.TopTransaction != null)
                m_transactionManager.TopTransaction.m_added.Add(obj);
            return obj.ObjectId;
        }

        internal void RemoveObject(DBObject obj)
        {
            m_objects.Remove(obj.m_handle);
        }

        /// <summary>
        /// Copies obj's fields into bytes, so that an aborted transaction can put them back.
        /// </summary>
        internal static byte[] Snapshot(DBObject obj)
        {
            MemoryStream stream = new MemoryStream();
            Serializer.WriteObject(stream, obj);
            return stream.ToArray();
        }

        internal static void Restore(DBObject obj, byte[] snapshot)
        {
            Loading = obj.m_db;
            DBObject copy;
            try
            {
                copy = (DBObject)Serializer.ReadObject(new MemoryStream(snapshot));
            }
            finally
            {
                Loading = null;
            }
            for (Type t = obj.GetType(); t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized)
                        f.SetValue(obj, f.GetValue(copy));
        }

        private static DataContractSerializer s_serializer;

        private static DataContractSerializer Serializer
        {
            get
            {
                if (s_serializer == null)
                {
                    List<Type> known = new List<Type>();
                    known.Add(typeof(Database));
                    foreach (Type t in typeof(DBObject).Assembly.GetTypes())
                        if (typeof(DBObject).IsAssignableFrom(t))
                            known.Add(t);
                    s_serializer = new DataContractSerializer(typeof(object), known);
                }
                return s_serializer;
            }
        }
    }

    public class TransactionManager
    {
        private Database m_db;
        internal Transaction m_top;

        internal TransactionManager(Database db) { m_db = db; }

        public Transaction TopTransaction { get { return m_top; } }

        public Transaction StartTransaction()
        {
            m_top = new Transaction(m_db, m_top);
            return m_top;
        }
    }

    /// <summary>
    /// Transactions nest. Commit hands the changes to the outer transaction; the outermost commit tells
    /// the document's monitors. Dispose without Commit undoes what was opened for write or added.
    /// </summary>
    public class Transaction : IDisposable
    {
        private Database m_db;
        private Transaction m_outer;
        private bool m_ended;
        internal Dictionary<DBObject, byte[]> m_snapshots = new Dictionary<DBObject, byte[]>();
        internal List<DBObject> m_added = new List<DBObject>();

        internal Transaction(Database db, Transaction outer)
        {
            m_db = db;
            m_outer = outer;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        /// <summary>
        /// An erased object throws WasErased unless openErased is true.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject obj = id.Target;
            if (obj == null)
                throw new Runtime.Exception(id.IsNull ? ErrorStatus.NullObjectId : ErrorStatus.UnknownHandle);
            if (obj.IsErased && !openErased)
                throw new Runtime.Exception(ErrorStatus.WasErased);
            // An object opened ForRead comes back as the same writable object, with no snapshot
            // taken. Changing it without UpgradeOpen is therefore not undone on abort. AutoCAD
            // instead throws eNotOpenForWrite when an object opened for read is changed.
            if (mode == OpenMode.ForWrite)
                WillModify(obj);
            return obj;
        }

        /// <summary>
        /// This does nothing in this stub, because AddObject already records new objects with the
        /// top transaction. In AutoCAD this call is what ties a new object to the transaction, so
        /// that it is closed on commit and removed on abort.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        internal void WillModify(DBObject obj)
        {
            if (!m_snapshots.ContainsKey(obj) && !m_added.Contains(obj))
                m_snapshots[obj] = Database.Snapshot(obj);
        }

        public void Commit()
        {
            End();
            if (m_outer != null)
            {
                foreach (KeyValuePair<DBObject, byte[]> pair in m_snapshots)
                    if (!m_outer.m_snapshots.ContainsKey(pair.Key) && !m_outer.m_added.Contains(pair.Key))
                        m_outer.m_snapshots[pair.Key] = pair.Value;
                m_outer.m_added.AddRange(m_added);
                return;
            }
            List<DBObject> changed = new List<DBObject>(m_snapshots.Keys);
            changed.AddRange(m_added);
            foreach (Document doc in Application.DocumentManager)
                if (doc.Database == m_db)
                    doc.OnCommitted(changed);
        }

        public void Dispose()
        {
            if (m_ended)
                return;
            End();
            foreach (KeyValuePair<DBObject, byte[]> pair in m_snapshots)
                Database.Restore(pair.Key, pair.Value);
            foreach (DBObject obj in m_added)
                obj.Database.RemoveObject(obj);
        }

        private void End()
        {
            m_ended = true;
            m_db.TransactionManager.m_top = m_outer;
        }
    }
}
