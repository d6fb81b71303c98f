using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DataExtraction
{
    //This class provides extraction setting resolving services for dr. extraction
    public class DxDataManager : IDxDataManager
    {
        // Resident settings are for dwg files already opened.
        protected Hashtable m_files;

        public IDxExtractionSettings LoadData(String filename)
        {
            DxExtractionSettings setting;

            // We simply check whether or not cached. Assuming the incoming parametes are well formed.
            // Therefore the df file will only be updated when your reference record is updated.
            // For DWGs, they will be updated if the time stamp of file is updated. That's because
            // we have no info about end customers' project. Therefore, every project must be managed well
            // to ensure this.

            if (m_files.Contains(filename))
            {
                // There's already a record.

                setting = m_files[filename] as DxExtractionSettings;

                // Check whether or not time stamp is rolled. If not we deem that the setting is
                // not updated since last retrieval.
                System.IO.FileInfo fi = new System.IO.FileInfo(filename);

                // The in-memory copy is reused while the file's local write time and size are
                // unchanged. Otherwise it is loaded again.
                if (fi.LastWriteTime == setting.Timestamp && fi.Length == setting.Filesize)
                    return setting;
            }

            // Check if it's updated. If updated.
            setting = DxMsAccessDAL.GetDAL().LoadData(filename) as DxExtractionSettings;

            // Failed loads are not remembered, so the next call tries again.
            if (setting != null)
            {
                // We also load setting caches by file name.
                m_files[filename] = setting;
            }
            
            return setting;
        }

        // How this works
        // When a value is passed to a consumer, the value is an object id. It's actually pointed to
        // the Xrecord which contains a file reference node, such as:
        // <xml>
        //  <node type="fileRef" path="Sample/Sample.df" />
        // </xml>
        // This is a standard AutoCAD xrecord node, which contains this <path> string and argu attributes.

        public IDxExtractionSettings LoadData(ObjectId id)
        {
            // Load ACAD_DATA extraction dictionary.
            GetDxDataDictionary(true);

            Database db = id.Database;

            using (ReadOnlyTransaction t = new ReadOnlyTransaction(db))
            {
                using (Xrecord xr = (Xrecord)t.GetObject(id, true))
                {
                    IDxFileReference fr = new DxFileReference(xr);
                    // The reference is resolved against the drawing's folder; an unsaved drawing has
                    // none, so the current directory stands in.
                    string relative = fr.Resolve(db.Filename.Length == 0 ? System.Environment.CurrentDirectory :
                        System.IO.Path.GetDirectoryName(db.Filename));

                    return LoadData(relative);
                }
            }
        }

        // Internal methods.
        // Get setting reference from AutoCAD ACAD_DATA xrecord right beneath the root dictionary.
        public static ObjectId GetDxDataDictionary(bool bCreate)
        {
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            return GetDxDataDictionary(db, bCreate);
        }

        // Provide database parameter to avoid thread safety issues.
        public static ObjectId GetDxDataDictionary(Database db, bool bCreate)
        {
            TransactionManager tm = db.TransactionManager;
            ObjectId id = ObjectId.Null;

            using (Transaction t = tm.StartTransaction())
            {
                using (DBDictionary dict = (DBDictionary)t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead))
                {
                    if (dict.Contains(m_strDictionaryName))
                    {
                        id = dict.GetAt(m_strDictionaryName);
                    }
                    else if (bCreate)
                    {
                        dict.UpgradeOpen();
                        DBDictionary d = new DBDictionary();
                        // When the dictionary is cloned into another drawing, entries already
                        // present there are kept.
                        d.MergeStyle = DuplicateRecordCloning.Ignore;
                        id = dict.SetAt(m_strDictionaryName, d);
                        t.AddNewlyCreatedDBObject(d, true);
                        dict.DowngradeOpen();
                    }
                }

                // Committed even on a read-only lookup, so a newly created dictionary persists.
                t.Commit();
            }

            return id;
        }

        public static ObjectId AddDxDataEntry(IDxFileReference fr)
        {
            Database db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;

            return AddDxDataEntry(db, fr);
        }

        public static ObjectId AddDxDataEntry(Database db, IDxFileReference fr)
        {
            ObjectId id = ObjectId.Null;
            TransactionManager tm = db.TransactionManager;

            using (Transaction t = tm.StartTransaction())
            {
                id = AddDxDataEntry(t, db, fr);
                t.Commit();
            }

            return id;
        }

        // Provide "custom" settings embedded within a drawing.
        public static ObjectId AddDxDataEntry(Transaction t, IDxFileReference fr)
        {
            return AddDxDataEntry(t, Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase, fr);
        }

        // Provide "custom" settings embedded within the drawing db, which t belongs to.
        public static ObjectId AddDxDataEntry(Transaction t, Database db, IDxFileReference fr)
        {
            Xrecord data = new Xrecord();

            // If the reference can't be written, nothing is added to the drawing.
            if (fr.FileOut(data) != ErrorStatus.OK)
            {
                data.Dispose();
                return ObjectId.Null;
            }

            // AcDataDictionary for Hacad by default.
            ObjectId dataDictID = DxDataManager.GetDxDataDictionary(db, true);

            ObjectId id = ObjectId.Null;

            using (DBDictionary d = (DBDictionary)t.GetObject(dataDictID, OpenMode.ForWrite))
            {
                // We choose default presentation -- local custom fr to be the entry
                // Note that DWF style is also available.
                id = d.SetAt("*", data);
                t.AddNewlyCreatedDBObject(data, true);
            }

            return id;
        }

        // Internal fields.
        protected DxDataManager()
        {
            m_files = new Hashtable();
        }

        public static IDxDataManager GetManager()
        {
            if (m_singleton == null)
                m_singleton = new DxDataManager();

            return m_singleton;
        }

        protected static string m_strDictionaryName = "ACAD_DXFILE";

        protected static DxDataManager m_singleton;
    }
}
