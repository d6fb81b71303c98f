// Stand-in of the CAD host's database objects (DatabaseServices): the members the plug-in, the example
// host and the tests call, kept plain and in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DxfCode
    {
        Text = 1,
        Int16 = 70,
        ExtendedDataRegAppName = 1001,
        ExtendedDataHandle = 1005
    }

    public enum DuplicateRecordCloning { Ignore }

    public enum ContentType { NoneContent, BlockContent, MTextContent }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits, Angular, Distance, Area }

    [Serializable]
    public struct TypedValue
    {
        private short m_typeCode;
        private object m_value;

        public TypedValue(int typeCode, object value)
        {
            m_typeCode = (short)typeCode;
            m_value = value;
        }

        public short TypeCode { get { return m_typeCode; } }
        public object Value { get { return m_value; } }
    }

    [Serializable]
    public class ResultBuffer : IEnumerable
    {
        private List<TypedValue> m_values = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values) { m_values.AddRange(values); }

        public void Add(TypedValue value) { m_values.Add(value); }
        public TypedValue[] AsArray() { return m_values.ToArray(); }
        public ResultBufferEnumerator GetEnumerator() { return new ResultBufferEnumerator(m_values.GetEnumerator()); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ResultBufferEnumerator : IEnumerator
    {
        private IEnumerator<TypedValue> m_inner;

        internal ResultBufferEnumerator(IEnumerator<TypedValue> inner) { m_inner = inner; }

        public TypedValue Current { get { return m_inner.Current; } }
        object IEnumerator.Current { get { return Current; } }
        public bool MoveNext() { return m_inner.MoveNext(); }
        public void Reset() { m_inner.Reset(); }
    }

    [Serializable]
    public class DBObject : IDisposable
    {
        [NonSerialized] internal Database m_db;
        internal long m_handle;
        internal ObjectId m_ownerId;
        private bool m_erased;
        private ObjectId m_extensionDictionary;
        private ResultBuffer m_xdata;

        public Database Database { get { return m_db; } }
        public ObjectId ObjectId { get { return m_db == null ? ObjectId.Null : new ObjectId(m_db, m_handle); } }
        public ObjectId Id { get { return ObjectId; } }
        public Handle Handle { get { return new Handle(m_handle); } }
        public ObjectId OwnerId { get { return m_ownerId; } }
        public bool IsErased { get { return m_erased; } }
        public ObjectId ExtensionDictionary { get { return m_extensionDictionary; } }

        public ResultBuffer XData
        {
            get { return m_xdata; }
            // The setter replaces the whole buffer in this stub, and it needs no registered
            // application names. In AutoCAD, setting XData replaces only the xdata of the
            // applications named in the buffer and keeps the others. It also requires each of
            // those names to be registered.
            set { m_xdata = value; }
        }

        public void Erase() { Erase(true); }

        /// <summary>
        /// Erase(false) brings an erased object back, as undoing its erasure does.
        /// </summary>
        public void Erase(bool erasing)
        {
            UpgradeOpen();
            m_erased = erasing;
        }

        /// <summary>
        /// The open transaction records the object as changed, and undoes it on abort.
        /// </summary>
        public void UpgradeOpen()
        {
            if (m_db != null && m_db.TransactionManager.TopTransaction != null)
                m_db.TransactionManager.TopTransaction.WillModify(this);
        }

        /// <summary>
        /// This does nothing in this stub, so the object stays writable. AutoCAD's DowngradeOpen
        /// reopens the object for read.
        /// </summary>
        public void DowngradeOpen() { }

        public void CreateExtensionDictionary()
        {
            // This stub does not check the open mode. AutoCAD requires the object to be open for
            // write here and throws eNotOpenForWrite otherwise.
            if (m_extensionDictionary.IsNull)
                m_extensionDictionary = m_db.AddObject(new DBDictionary(), ObjectId);
        }

        /// <summary>
        /// The xdata that follows the application's name, that name included; null when there is none.
        /// </summary>
        public ResultBuffer GetXDataForApplication(string appName)
        {
            if (m_xdata == null)
                return null;
            ResultBuffer rb = null;
            foreach (TypedValue tv in m_xdata)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                {
                    if (rb != null)
                        break;
                    if (string.Equals(tv.Value as string, appName, StringComparison.OrdinalIgnoreCase))
                        rb = new ResultBuffer();
                }
                if (rb != null)
                    rb.Add(tv);
            }
            return rb;
        }

        public void Dispose() { }
    }

    [Serializable]
    public class Xrecord : DBObject
    {
        private ResultBuffer m_data;

        public ResultBuffer Data
        {
            get { return m_data; }
            set { m_data = value; }
        }
    }

    [Serializable]
    public class HyperLink
    {
        private string m_name;
        private string m_description;

        public string Name { get { return m_name; } set { m_name = value; } }
        public string Description { get { return m_description; } set { m_description = value; } }

        /// <summary>
        /// The description, else the name.
        /// </summary>
        public string DisplayString { get { return string.IsNullOrEmpty(m_description) ? m_name : m_description; } }
    }

    [Serializable]
    public class HyperLinkCollection
    {
        private List<HyperLink> m_links = new List<HyperLink>();

        public int Count { get { return m_links.Count; } }
        public HyperLink this[int index] { get { return m_links[index]; } }
        public void Add(HyperLink link) { m_links.Add(link); }
    }

    [Serializable]
    public class Entity : DBObject
    {
        private HyperLinkCollection m_hyperlinks = new HyperLinkCollection();

        public HyperLinkCollection Hyperlinks { get { return m_hyperlinks; } }
    }

    [Serializable]
    public class MText : Entity
    {
        private string m_contents;

        public string Contents { get { return m_contents; } set { m_contents = value; } }
    }

    [Serializable]
    public class DBText : Entity
    {
        private string m_textString;

        public string TextString { get { return m_textString; } set { m_textString = value; } }
    }

    [Serializable]
    public class AttributeReference : DBText
    {
        private string m_tag;
        private MText m_mtext;

        public string Tag { get { return m_tag; } set { m_tag = value; } }
        public bool IsMTextAttribute { get { return m_mtext != null; } }
        public MText MTextAttribute { get { return m_mtext; } set { m_mtext = value; } }
    }

    [Serializable]
    public class AttributeDefinition : DBText
    {
        private string m_tag;
        private bool m_constant;
        private MText m_mtext;

        public string Tag { get { return m_tag; } set { m_tag = value; } }
        public bool Constant { get { return m_constant; } set { m_constant = value; } }
        public bool IsMTextAttributeDefinition { get { return m_mtext != null; } }
        public MText MTextAttributeDefinition { get { return m_mtext; } set { m_mtext = value; } }
    }

    [Serializable]
    public class AttributeCollection : IEnumerable
    {
        private List<ObjectId> m_ids = new List<ObjectId>();
        [NonSerialized] internal BlockReference m_owner;

        public int Count { get { return m_ids.Count; } }
        public IEnumerator GetEnumerator() { return m_ids.GetEnumerator(); }

        /// <summary>
        /// Adds the attribute to the block reference's database, owned by the block reference.
        /// </summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            ObjectId id = m_owner.Database.AddObject(attribute, m_owner.ObjectId);
            m_ids.Add(id);
            return id;
        }
    }

    [Serializable]
    public class DynamicBlockReferenceProperty
    {
        private string m_name;
        private DynamicBlockReferencePropertyUnitsType m_unitsType;
        private object m_value;
        private bool m_show;

        public DynamicBlockReferenceProperty(string name, DynamicBlockReferencePropertyUnitsType unitsType, object value, bool show)
        {
            m_name = name;
            m_unitsType = unitsType;
            m_value = value;
            m_show = show;
        }

        public string PropertyName { get { return m_name; } }
        public DynamicBlockReferencePropertyUnitsType UnitsType { get { return m_unitsType; } }
        public object Value { get { return m_value; } set { m_value = value; } }
        public bool Show { get { return m_show; } }
    }

    [Serializable]
    public class DynamicBlockReferencePropertyCollection : IEnumerable
    {
        private List<DynamicBlockReferenceProperty> m_properties = new List<DynamicBlockReferenceProperty>();

        public int Count { get { return m_properties.Count; } }
        public DynamicBlockReferenceProperty this[int index] { get { return m_properties[index]; } }
        public void Add(DynamicBlockReferenceProperty property) { m_properties.Add(property); }
        public IEnumerator GetEnumerator() { return m_properties.GetEnumerator(); }
    }

    [Serializable]
    public class BlockReference : Entity
    {
        private ObjectId m_blockTableRecord;
        private ObjectId m_dynamicBlockTableRecord;
        private AttributeCollection m_attributes = new AttributeCollection();
        private DynamicBlockReferencePropertyCollection m_dynamicProperties = new DynamicBlockReferencePropertyCollection();

        public BlockReference(ObjectId blockTableRecord) { m_blockTableRecord = blockTableRecord; }

        public ObjectId BlockTableRecord
        {
            get { return m_blockTableRecord; }
            set { m_blockTableRecord = value; }
        }

        public string Name { get { return ((SymbolTableRecord)m_blockTableRecord.Target).Name; } }

        /// <summary>
        /// A reference of a dynamic block has dynamic properties, and its block record may be an
        /// anonymous one made from the dynamic block.
        /// </summary>
        public bool IsDynamicBlock { get { return m_dynamicProperties.Count > 0; } }

        public ObjectId DynamicBlockTableRecord
        {
            get { return m_dynamicBlockTableRecord.IsNull ? m_blockTableRecord : m_dynamicBlockTableRecord; }
            set { m_dynamicBlockTableRecord = value; }
        }

        public AttributeCollection AttributeCollection
        {
            get
            {
                m_attributes.m_owner = this;
                return m_attributes;
            }
        }

        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get { return m_dynamicProperties; } }
    }

    /// <summary>
    /// A table is a block reference of its own anonymous "*T" block record, made when it is appended.
    /// </summary>
    [Serializable]
    public class Table : BlockReference
    {
        public Table() : base(ObjectId.Null) { }
    }

    [Serializable]
    public class MLeaderStyle : DBObject
    {
        private ContentType m_contentType;

        public ContentType ContentType { get { return m_contentType; } set { m_contentType = value; } }
    }

    [Serializable]
    public class MLeader : Entity
    {
        private ObjectId m_style;
        private ObjectId m_blockContentId;
        private List<ObjectId> m_attributeDefinitions = new List<ObjectId>();
        private List<AttributeReference> m_attributes = new List<AttributeReference>();

        public ObjectId MLeaderStyle { get { return m_style; } set { m_style = value; } }
        public ObjectId BlockContentId { get { return m_blockContentId; } set { m_blockContentId = value; } }

        public void SetBlockAttribute(ObjectId attributeDefinitionId, AttributeReference attribute)
        {
            m_attributeDefinitions.Add(attributeDefinitionId);
            m_attributes.Add(attribute);
        }

        /// <summary>
        /// The attribute last set for the block content's definition; one with the definition's text when unset.
        /// </summary>
        public AttributeReference GetBlockAttribute(ObjectId attributeDefinitionId)
        {
            int index = m_attributeDefinitions.LastIndexOf(attributeDefinitionId);
            if (index >= 0)
                return m_attributes[index];
            AttributeDefinition definition = (AttributeDefinition)attributeDefinitionId.Target;
            AttributeReference attribute = new AttributeReference();
            attribute.Tag = definition.Tag;
            attribute.TextString = definition.TextString;
            return attribute;
        }
    }

    [Serializable]
    public class PdfReference : Entity
    {
    }

    [Serializable]
    public class SymbolTableRecord : DBObject
    {
        private string m_name;

        public string Name { get { return m_name; } set { m_name = value; } }
    }

    [Serializable]
    public class SymbolTable : DBObject, IEnumerable
    {
        private List<ObjectId> m_records = new List<ObjectId>();

        /// <summary>
        /// Throws Runtime.Exception(KeyNotFound) when no record has the name.
        /// </summary>
        public ObjectId this[string name]
        {
            get
            {
                ObjectId id = Find(name);
                if (id.IsNull)
                    throw new Runtime.Exception(ErrorStatus.KeyNotFound);
                return id;
            }
        }

        public bool Has(string name) { return !Find(name).IsNull; }

        private ObjectId Find(string name)
        {
            foreach (ObjectId id in this)
                if (string.Equals(((SymbolTableRecord)id.Target).Name, name, StringComparison.OrdinalIgnoreCase))
                    return id;
            return ObjectId.Null;
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            // A record whose name is already in the table is still added in this stub. Lookups
            // then find the first such record. AutoCAD's Add throws eDuplicateRecordName instead.
            ObjectId id = Database.AddObject(record, ObjectId);
            m_records.Add(id);
            return id;
        }

        /// <summary>
        /// Erased records are left out.
        /// </summary>
        public IEnumerator GetEnumerator() { return m_records.FindAll(id => !id.IsErased).GetEnumerator(); }
    }

    [Serializable]
    public class BlockTable : SymbolTable
    {
    }

    [Serializable]
    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";

        private List<ObjectId> m_entities = new List<ObjectId>();
        private string m_pathName;
        [NonSerialized] private Database m_xrefDatabase;

        public bool IsAnonymous { get { return Name.StartsWith("*") && Name != ModelSpace; } }
        public bool IsFromExternalReference { get { return !string.IsNullOrEmpty(m_pathName); } }

        /// <summary>
        /// The saved path of an xref's drawing; a block record with a path is an xref.
        /// </summary>
        public string PathName { get { return m_pathName; } set { m_pathName = value; } }

        public bool HasAttributeDefinitions
        {
            get
            {
                foreach (ObjectId id in this)
                    if (id.Target is AttributeDefinition)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Appends the entity; a table gets its own anonymous "*T" block record here.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            ObjectId id = Database.AddObject(entity, ObjectId);
            m_entities.Add(id);
            if (entity is Table && ((Table)entity).BlockTableRecord.IsNull)
            {
                BlockTable bt = (BlockTable)Database.BlockTableId.Target;
                BlockTableRecord btr = new BlockTableRecord();
                int n = 1;
                while (bt.Has("*T" + n))
                    n++;
                btr.Name = "*T" + n;
                ((Table)entity).BlockTableRecord = bt.Add(btr);
            }
            return id;
        }

        /// <summary>
        /// Erased entities are left out.
        /// </summary>
        public IEnumerator GetEnumerator() { return m_entities.FindAll(id => !id.IsErased).GetEnumerator(); }

        /// <summary>
        /// The xref's drawing, read from PathName once; null when the file isn't there.
        /// </summary>
        public Database GetXrefDatabase(bool includeUnresolved)
        {
            if (m_xrefDatabase == null && IsFromExternalReference && File.Exists(m_pathName))
            {
                m_xrefDatabase = new Database(false, true);
                m_xrefDatabase.ReadDwgFile(m_pathName);
            }
            return m_xrefDatabase;
        }

        /// <summary>
        /// The block references of this record that aren't erased.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // Both arguments are ignored in this stub, and only references pointing straight at
            // this record are returned. In AutoCAD, passing false for directOnly also brings in
            // references nested inside other blocks.
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (DBObject obj in Database.Objects)
                if (obj is BlockReference && !obj.IsErased && ((BlockReference)obj).BlockTableRecord == ObjectId)
                    ids.Add(obj.ObjectId);
            return ids;
        }
    }

    [Serializable]
    public class DBDictionary : DBObject
    {
        /// <summary>
        /// Keys here are compared by the default ordinal comparer, so they are case-sensitive in
        /// Contains, GetAt and SetAt. AutoCAD's dictionary keys are case-insensitive. This stub
        /// also never checks that the dictionary is open for write before SetAt changes it.
        /// </summary>
        private Dictionary<string, ObjectId> m_entries = new Dictionary<string, ObjectId>();
        private DuplicateRecordCloning m_mergeStyle;

        public DuplicateRecordCloning MergeStyle { get { return m_mergeStyle; } set { m_mergeStyle = value; } }

        public bool Contains(string key) { return m_entries.ContainsKey(key); }

        public ObjectId GetAt(string key)
        {
            ObjectId id;
            if (!m_entries.TryGetValue(key, out id))
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            return id;
        }

        /// <summary>
        /// Adds obj to the database under this dictionary; the key "*" makes a fresh anonymous key.
        /// </summary>
        public ObjectId SetAt(string key, DBObject obj)
        {
            if (key == "*")
            {
                int n = 1;
                while (m_entries.ContainsKey("*A" + n))
                    n++;
                key = "*A" + n;
            }
            ObjectId id = obj.Database == null ? Database.AddObject(obj, ObjectId) : obj.ObjectId;
            m_entries[key] = id;
            return id;
        }
    }
}
