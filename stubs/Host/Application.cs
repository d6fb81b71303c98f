// Stand-in of the CAD host's application and documents (ApplicationServices), and of what the host keeps
// behind its native module AcDxNotify.arx: the tables of a document, block reference monitors called
// after a commit, and timers run by the host's idle step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        private Document m_document;

        public DocumentCollectionEventArgs(Document document) { m_document = document; }

        public Document Document { get { return m_document; } }
    }

    public static class Application
    {
        private static DocumentCollection s_documentManager = new DocumentCollection();

        public static DocumentCollection DocumentManager { get { return s_documentManager; } }

        /// <summary>
        /// The host's idle step: calls the timers attached to each document. The example host and the
        /// tests call it in place of the 30-second clock.
        /// </summary>
        public static void RunIdle()
        {
            foreach (Document doc in new List<Document>(s_documentManager.m_documents))
                foreach (IntPtr timer in new List<IntPtr>(doc.m_timers))
                    AcDxNotifyHost.Call(timer);
        }
    }

    public class DocumentCollection : IEnumerable
    {
        internal List<Document> m_documents = new List<Document>();
        private Document m_active;
        private int m_newCount;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentCreationCanceled;

        public int Count { get { return m_documents.Count; } }
        public IEnumerator GetEnumerator() { return m_documents.GetEnumerator(); }

        /// <summary>
        /// Setting it makes the document's database the working database and raises DocumentActivated.
        /// </summary>
        public Document MdiActiveDocument
        {
            get { return m_active; }
            set
            {
                m_active = value;
                HostApplicationServices.WorkingDatabase = value == null ? null : value.Database;
                if (value != null)
                    Raise(DocumentActivated, value);
            }
        }

        /// <summary>
        /// Reads the drawing file; DocumentCreationCanceled and null when it can't be read.
        /// </summary>
        public Document Open(string fileName)
        {
            Database db = new Database(false, false);
            Document doc = new Document(Path.GetFullPath(fileName), db);
            try
            {
                db.ReadDwgFile(fileName);
            }
            catch (System.Exception)
            {
                Raise(DocumentCreationCanceled, doc);
                return null;
            }
            return Add(doc);
        }

        /// <summary>
        /// A new empty drawing, not yet saved.
        /// </summary>
        public Document Add()
        {
            return Add(new Document("Drawing" + (++m_newCount) + ".dwg", new Database(true, false)));
        }

        private Document Add(Document doc)
        {
            m_documents.Add(doc);
            Raise(DocumentCreated, doc);
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            Raise(DocumentToBeDestroyed, doc);
            m_documents.Remove(doc);
            if (m_active == doc)
                MdiActiveDocument = m_documents.Count > 0 ? m_documents[m_documents.Count - 1] : null;
        }

        private void Raise(DocumentCollectionEventHandler handler, Document doc)
        {
            if (handler != null)
                handler(this, new DocumentCollectionEventArgs(doc));
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        private string m_name;
        private Database m_database;
        private GCHandle m_handle;
        internal List<KeyValuePair<IntPtr, ObjectIdCollection>> m_monitors = new List<KeyValuePair<IntPtr, ObjectIdCollection>>();
        internal List<IntPtr> m_timers = new List<IntPtr>();

        internal Document(string name, Database database)
        {
            m_name = name;
            m_database = database;
        }

        /// <summary>
        /// The drawing's full path.
        /// </summary>
        public string Name { get { return m_name; } }
        public Database Database { get { return m_database; } }

        public DocumentLock LockDocument() { return new DocumentLock(); }

        public void CloseAndDiscard() { Application.DocumentManager.Close(this); }

        /// <summary>
        /// The pointer the native module is handed; the host turns it back into this document.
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

        /// <summary>
        /// Calls, once each, the monitors whose ids hold a changed object, one of its owners, or the
        /// block record that a changed block reference references.
        /// </summary>
        internal void OnCommitted(List<DBObject> changed)
        {
            foreach (KeyValuePair<IntPtr, ObjectIdCollection> monitor in new List<KeyValuePair<IntPtr, ObjectIdCollection>>(m_monitors))
            {
                if (!m_monitors.Contains(monitor))
                    continue;
                foreach (DBObject obj in changed)
                {
                    bool hit = obj is BlockReference && monitor.Value.Contains(((BlockReference)obj).BlockTableRecord);
                    for (DBObject owner = obj; !hit && owner != null; owner = owner.OwnerId.Target)
                        hit = monitor.Value.Contains(owner.ObjectId);
                    if (hit)
                    {
                        AcDxNotifyHost.Call(monitor.Key);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The host's side of the native module: LoadModule hands these callbacks to AcDxNotify.arx, whose
    /// entry points forward to them.
    /// </summary>
    internal static class AcDxNotifyHost
    {
        private delegate int AttachFunc(IntPtr doc, IntPtr ids, IntPtr func);
        private delegate int DetachFunc(IntPtr doc, IntPtr func);
        private delegate int IdsFunc(IntPtr doc, IntPtr ids);
        private delegate int TimerFunc(IntPtr doc, IntPtr func, int interval, int attach);
        private delegate void Callback();

        private static AttachFunc s_attach = Attach;
        private static DetachFunc s_detach = Detach;
        private static IdsFunc s_tableIds = TableIds;
        private static IdsFunc s_tableBlockRecordIds = TableBlockRecordIds;
        private static TimerFunc s_timer = Timer;

        [DllImport("AcDxNotify.arx")]
        private static extern void acdxStubSetHost(AttachFunc attach, DetachFunc detach, IdsFunc tableIds,
            IdsFunc tableBlockRecordIds, TimerFunc timer);

        internal static void Load()
        {
            acdxStubSetHost(s_attach, s_detach, s_tableIds, s_tableBlockRecordIds, s_timer);
        }

        /// <summary>
        /// Mono hands back the plug-in's own delegate for a pointer made from one, so it is invoked
        /// whatever its type.
        /// </summary>
        internal static void Call(IntPtr func)
        {
            Marshal.GetDelegateForFunctionPointer(func, typeof(Callback)).DynamicInvoke();
        }

        private static Document Doc(IntPtr doc) { return (Document)GCHandle.FromIntPtr(doc).Target; }
        private static ObjectIdCollection Ids(IntPtr ids) { return (ObjectIdCollection)GCHandle.FromIntPtr(ids).Target; }

        /// <summary>
        /// The ids are copied: the watched list is fixed at attach time.
        /// </summary>
        private static int Attach(IntPtr doc, IntPtr ids, IntPtr func)
        {
            List<ObjectId> copy = new List<ObjectId>();
            foreach (ObjectId id in Ids(ids))
                copy.Add(id);
            Doc(doc).m_monitors.Add(new KeyValuePair<IntPtr, ObjectIdCollection>(func, new ObjectIdCollection(copy)));
            return 1;
        }

        private static int Detach(IntPtr doc, IntPtr func)
        {
            Doc(doc).m_monitors.RemoveAll(m => m.Key == func);
            return 1;
        }

        /// <summary>
        /// The document's tables that aren't erased.
        /// </summary>
        private static int TableIds(IntPtr doc, IntPtr ids)
        {
            foreach (DBObject obj in Doc(doc).Database.Objects)
                if (obj is Table && !obj.IsErased)
                    Ids(ids).Add(obj.ObjectId);
            return 1;
        }

        /// <summary>
        /// The block records of the document's tables that aren't erased.
        /// </summary>
        private static int TableBlockRecordIds(IntPtr doc, IntPtr ids)
        {
            foreach (DBObject obj in Doc(doc).Database.Objects)
                if (obj is Table && !obj.IsErased)
                    Ids(ids).Add(((Table)obj).BlockTableRecord);
            return 1;
        }

        private static int Timer(IntPtr doc, IntPtr func, int interval, int attach)
        {
            Doc(doc).m_timers.Remove(func);
            if (attach != 0)
                Doc(doc).m_timers.Add(func);
            return 1;
        }
    }
}
