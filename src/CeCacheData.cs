/*
 * Serves extracted drawing data from a hidden cache database kept in the drawing's folder, and
 * falls back to fresh extraction through the data provider when the cache is missing or stale. The
 * constructor fixes the drawing, the settings stream, the database path and the schema stream.
 * GetData and IsCacheUpToDate each open a CacheEngineOperator and work on the table whose name is
 * the hash of the settings stream. Rows are keyed by drawing and file name: the host row carries
 * the data, and xref rows only record each file's size and timestamp, so a change to any of those
 * files invalidates the cache. GetDataFromFile fills the xref list that InsertData then writes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// CeCacheData is the internal class designed for our product to implement caching support to specific 
    /// dxf operations (like predefined queries). So the details of the implementation of the caching are 
    /// transparent to consumers.
    /// </summary>
    public class CeCacheData
    {
        // Constructor.
        public CeCacheData(ICeDataProvider iDP,
            string filename,
            Stream stream)
        {
            // The provider may be null, as CeCacheEngine.IsCacheUpToDate passes; GetDataFromFile
            // then yields a null stream and InsertData writes nothing.
            m_iDataProvider = iDP;
            if (filename == null || filename.Length == 0)
            {
                throw new ArgumentNullException("File name is empty");
            }
            m_fi = new FileInfo(filename);

            if (!m_fi.Exists)
            {
                throw new FileNotFoundException("File not found: " + filename);
            }

            if (stream == null)
            {
                throw new ArgumentException("The input stream is null");
            }

            m_dxSettingStream = stream;

            // The cache file sits beside the drawing, e.g. C:\Work\plan.dwg gives
            // C:\Work\AcadCache.db, so the drawings in one folder share one file and are told
            // apart by the DrawingName column.
            m_strMDBPath = m_fi.DirectoryName + "\\" + m_strCacheName;
            m_strProvider = string.Format(m_strConnStringFmt, m_strMDBPath);

            // Read Marshalled DataSet for Cache Engine
            byte[] b = Encoding.Default.GetBytes(m_xmlTableSchema.ToCharArray());
            // The schema text is wrapped in a stream here and handed to each CacheEngineOperator,
            // whose base constructor parses it; DrawingName and XrefName have TableKey 1 and
            // together form the table's primary key.
            m_XmlStream = new MemoryStream(b);
        }

        /// <summary>
        /// Returns extracted data in s and reports in the result how it was obtained: from the
        /// cache, or by extracting and then storing it in a new database, a new table or a new or
        /// replaced record.
        /// </summary>
        public ReturnValue GetData(out Stream s)
        {
            ReturnValue ret = ReturnValue.Other;
            bool bDataExtracted = false;

            s = null;

            try
            {
                if (!File.Exists(m_strMDBPath))
                {
                    // get internal stream first
                    try
                    {
                        // Extraction runs before the seed database is written, so even when
                        // seeding fails with DbNotCreated the caller still receives the extracted
                        // stream.
                        GetDataFromFile(out s);
                        bDataExtracted = true;
                    }
                    catch (Exception)
                    {
                        // A failed extraction is rethrown with this marker message so that the
                        // outer catch can tell it apart and skip a second attempt; s is already
                        // null at this point.
                        throw new Exception("errInGetDataFromFile");
                    }

                    // extract template MDB file
                    if (!AdoOutput.extractSeedFileFromResource(AdoOutput.OutputType.mdb, m_strMDBPath))
                    {
                        return ReturnValue.DbNotCreated;
                    }

                    // fill data
                    m_ceOperator = new CacheEngineOperator(m_strProvider, m_XmlStream);
                    // Open, create the table, then insert, in that order: CreateTable and
                    // InsertData both issue commands on the connection opened here.
                    m_ceOperator.OpenConnection();
                    CreateTable();
                    InsertData(s);
                    ret = ReturnValue.NewDb;

                    // hide database
                    File.SetAttributes(m_strMDBPath, FileAttributes.Hidden);
                }
                else
                {
                    m_ceOperator = new CacheEngineOperator(m_strProvider, m_XmlStream);
                    m_ceOperator.OpenConnection();

                    // The table name comes from the content of the settings stream, so different
                    // settings are kept in separate tables within the same file.
                    string strTableName = GetHashCodeString(m_dxSettingStream);

                    if (m_ceOperator.IsTableExist(strTableName))
                    {
                        // get data from DB
                        byte[] b = GetCache(strTableName);

                        // A null result from GetCache means that no valid host row was found, or
                        // that a recorded file has changed or is gone.
                        if (b != null)
                        {
                            s = new MemoryStream(b);
                            ret = ReturnValue.DataMatched;
                        }
                        else
                        {
                            //the time stamp of some primitives are changed, delete these data and insert new 
                            //ones to the DB
                            CacheEngine ce = new CacheEngine();
                            ce.DrawingName = m_fi.FullName;
                            // With XrefName left null, Delete builds its WHERE clause from
                            // DrawingName alone, so it targets the host and xref rows of this
                            // drawing together before fresh rows are inserted.
                            ce.XrefName = null;

                            int nRecord = m_ceOperator.Delete(ce, strTableName);
                            try
                            {
                                GetDataFromFile(out s);
                                bDataExtracted = true;
                            }
                            catch (Exception)
                            {
                                throw new Exception("errInGetDataFromFile");
                            }

                            InsertData(s);

                            // A positive delete count means old rows were replaced
                            // (RecordOutOfDate); zero means this table held no rows for the
                            // drawing yet (NewRecord).
                            if (nRecord >= 1)
                            {
                                ret = ReturnValue.RecordOutOfDate;
                            }
                            else
                            {
                                ret = ReturnValue.NewRecord;
                            }
                        }
                    }
                    else
                    {
                        // get internal stream first
                        try
                        {
                            GetDataFromFile(out s);
                            bDataExtracted = true;
                        }
                        catch (Exception)
                        {
                            throw new Exception("errInGetDataFromFile");
                        }

                        // The table is missing for these settings, so it is created in the
                        // existing file and filled from a fresh extraction.
                        CreateTable();
                        InsertData(s);
                        ret = ReturnValue.NewTable;
                    }
                }
            }
            catch (System.Exception e)
            {
                //if the error is not due to GetDataFromFile
                if (e.Message != "errInGetDataFromFile")
                {
                    // if no result, get it from file
                    if (!bDataExtracted)
                    {
                        // Any other failure, such as seeding, a database error or an insert, falls
                        // back to one direct extraction if none has succeeded yet; errors from
                        // this retry are swallowed, so s may be null, and ret keeps its last
                        // value, usually Other.
                        try
                        {
                            GetDataFromFile(out s);
                        }
                        catch (System.Exception) { }
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early DbNotCreated return and exceptions.
                if (m_ceOperator != null)
                {
                    m_ceOperator.CloseConnection();
                }
            }

            return ret;
        }

        /// <summary>
        /// Reports whether the cache can serve this drawing without extraction, and lists in
        /// staleFiles every recorded file that is missing or whose size or timestamp differs on
        /// disk.
        /// </summary>
        public bool IsCacheUpToDate(out List<string> staleFiles)
        {
            staleFiles = new List<string>();

            if (!File.Exists(m_strMDBPath))
            {
                return false;
            }

            m_ceOperator = new CacheEngineOperator(m_strProvider, m_XmlStream);
            m_ceOperator.OpenConnection();

            string strTableName = GetHashCodeString(m_dxSettingStream);
            if (!m_ceOperator.IsTableExist(strTableName))
            {
                m_ceOperator.CloseConnection();
                return false;
            }

            // The drawing name is upper-cased to match how InsertData stores it.
            ArrayList ceRecords = m_ceOperator.GetAllByDrawingName(m_fi.FullName.ToUpper(), strTableName);
            if (ceRecords == null || ceRecords.Count == 0)
            {
                m_ceOperator.CloseConnection();
                return false;
            }

            bool up_to_date = false;

            foreach (CacheEngine ce in ceRecords)
            {
                // The check starts only from the host row (XrefName equals the drawing itself)
                // when its timestamp and size match exactly; the (DrawingName, XrefName) key
                // allows at most one such row.
                if (ce.XrefName == m_fi.FullName.ToUpper() && IsEqualTime(ce.FileTimeStamp, m_fi.LastWriteTimeUtc) &&
                    ce.DataSize == m_fi.Length)
                {
                    up_to_date = true;

                    // verify all files
                    foreach (CacheEngine ceChild in ceRecords)
                    {
                        // Every row, the host included, is compared with its file on disk, and all
                        // mismatches are collected rather than stopping at the first.
                        string filename = ceChild.XrefName;
                        FileInfo fi = new FileInfo(filename);

                        if (!fi.Exists)
                        {
                            staleFiles.Add(filename);
                            continue;
                        }

                        if (!IsEqualTime(ceChild.FileTimeStamp, fi.LastWriteTimeUtc) ||
                            fi.Length != ceChild.DataSize)
                        {
                            staleFiles.Add(filename);
                        }
                    }
                }
            }

            m_ceOperator.CloseConnection();

            // When no host row matched, staleFiles stays empty but the result is still false, so
            // an empty list alone does not mean up to date.
            return (up_to_date && staleFiles.Count == 0);
        }

        //Internal functions

        // create the tables for caching
        private void CreateTable()
        {
            string str = GetHashCodeString(m_dxSettingStream);
            // generate a new CacheEngine object for GetPropertySchema function
            CacheEngine ce = new CacheEngine();

            // The empty CacheEngine only supplies its type name, which selects the "CacheEngine"
            // schema rows that become the column definitions.
            m_ceOperator.CreateTable(ce, str);
        }

        // get the hashcode string of a stream
        private static string GetHashCodeString(Stream s)
        {
            if (s == null)
            {
                return "";
            }

            // The whole stream is read from its start, whatever its current position, and the
            // position is left at its end.
            byte[] data = new byte[s.Length];
            s.Seek(0, SeekOrigin.Begin);
            s.Read(data, 0, (int)s.Length);

            string strBuf = Encoding.Default.GetString(data);

            // The cast to uint keeps the name to digits only: a hash of -5 becomes 4294967291.
            return ((uint)strBuf.GetHashCode()).ToString();
        }

        // insert filter data into cache data
        private void InsertData(Stream s)
        {
            if (s == null)
            {
                return;
            }

            // The stream is copied from its start, then rewound, so the caller receives s
            // positioned at the beginning.
            s.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[s.Length];
            s.Read(b, 0, (int)s.Length);
            s.Seek(0, SeekOrigin.Begin);

            ArrayList fileinfos = new ArrayList();
            // m_listXrefs comes from the most recent GetDataFromFile; when it is null, only the
            // host row is written.
            if (m_listXrefs != null)
            {
                foreach (string strFileName in m_listXrefs)
                {
                    fileinfos.Add(new FileInfo(strFileName));
                }
            }

            // The first is host file
            fileinfos.Insert(0, m_fi); // It has been verified earlier.

            // The host must come first: b is replaced by a single zero byte at the first xref and
            // never restored, so the rows handled before that point carry the data. For example,
            // PLAN.DWG with xref BASE.DWG yields the rows (PLAN, PLAN, data) and (PLAN, BASE,
            // {0}).
            foreach (FileInfo fi in fileinfos)
            {
                if (!fi.Exists)
                {
                    // A missing file stops the loop with FileNotFoundException; each Add before it
                    // has already been executed.
                    throw new FileNotFoundException();
                }

                // Put data empty for xref
                if (fi.FullName.ToUpper() != m_fi.FullName.ToUpper())
                {
                    // Xref rows store one zero byte instead of data; they exist so that their size
                    // and timestamp can be checked later.
                    b = new byte[1];
                    b[0] = 0;
                }

                CacheEngine ceTemp = new CacheEngine();

                ceTemp.CacheData = b;
                ceTemp.DataSize = (int)fi.Length;
                ceTemp.DrawingName = m_fi.FullName.ToUpper();
                // The timestamp is stored as FILETIME ticks in decimal, the exact format that
                // IsEqualTime compares against.
                ceTemp.FileTimeStamp = fi.LastWriteTimeUtc.ToFileTime().ToString();
                ceTemp.XrefName = fi.FullName.ToUpper();

                string strTableName = GetHashCodeString(m_dxSettingStream);

                m_ceOperator.Add(ceTemp, strTableName);
            }
        }
        /// <summary>
        /// Exact string match on tick counts, so any change to the write time, even a single 100 ns
        /// tick, counts as a change.
        /// </summary>
        private bool IsEqualTime(string a, DateTime b)
        {
            return a == b.ToFileTime().ToString();
        }

        // get data from cache
        private byte[] GetCache(string tablename)
        {
            // Returns the host row's data only when the host row and every xref row still match
            // their files on disk; otherwise it returns null.
            ArrayList records = m_ceOperator.GetAllByDrawingName(m_fi.FullName.ToUpper(), tablename);

            if (records == null || records.Count == 0)
            {
                return null;
            }

            foreach (CacheEngine ce in records)
            {
                if (ce.XrefName == m_fi.FullName.ToUpper() && IsEqualTime(ce.FileTimeStamp, m_fi.LastWriteTimeUtc) &&
                    ce.DataSize == m_fi.Length)
                {
                    // verify all child files
                    foreach (CacheEngine ceChild in records)
                    {
                        FileInfo fi = new FileInfo(ceChild.XrefName);

                        if (!fi.Exists)
                        {
                            // A recorded file that no longer exists rejects the whole cache entry.
                            return null;
                        }

                        if (!IsEqualTime(ceChild.FileTimeStamp, fi.LastWriteTimeUtc) ||
                            fi.Length != ceChild.DataSize)
                        {
                            return null;
                        }
                    }

                    // The data held by the host row is returned; xref rows hold only the single
                    // zero byte.
                    return ce.CacheData;
                }
            }

            return null;
        }

        /// <summary>
        /// Delegates to the provider, which returns both the data stream and the xref list that
        /// InsertData writes.
        /// </summary>
        private void GetDataFromFile(out Stream s)
        {
            try
            {
                if (m_iDataProvider != null)
                {
                    // Also replaces m_listXrefs, so InsertData must run after this call to record
                    // the right files.
                    m_iDataProvider.ExtractData(out s, m_fi.FullName, m_dxSettingStream, out m_listXrefs);
                }
                else
                {
                    s = null;
                }
            }
            catch (Exception e)
            {
                // s is cleared before the rethrow, so that callers never see a partial stream.
                s = null;
                throw e;
            }
        }

        // Internal fields

        protected static string m_strCacheName = "AcadCache.db";

        /// <summary>
        /// {0} is replaced with the cache database path, in quotes.
        /// </summary>
        protected static string m_strConnStringFmt = "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source='{0}'";


        protected CacheEngineOperator m_ceOperator;

        protected Stream m_XmlStream;

        protected string m_strProvider;
        protected string m_strMDBPath;

        protected FileInfo m_fi;

        protected ArrayList m_listXrefs;

        /// <summary>
        /// Its content names the cache table through GetHashCodeString, and it is also passed to
        /// the provider as the extraction settings.
        /// </summary>
        protected Stream m_dxSettingStream;
        //xml table schema for the database

        protected static string m_xmlTableSchema = @"<?xml version=""1.0"" standalone=""yes""?>" +
                @"<NewDataSet><CacheEngine><Name>DrawingName</Name>" +
                @"<DBName>DrawingName</DBName><TableKey>1</TableKey>" +
                @"<Seed>false</Seed>" +
                @"<Type>TEXT</Type><DotNetType>203</DotNetType>" +
                @"</CacheEngine><CacheEngine><Name>XrefName</Name>" +
                @"<DBName>XrefName</DBName><TableKey>1</TableKey><Seed>false</Seed>" +
                @"<Type>TEXT</Type><DotNetType>203</DotNetType></CacheEngine>" +
                @"<CacheEngine><Name>DataSize</Name><DBName>DataSize</DBName>" +
                @"<TableKey>0</TableKey><Seed>false</Seed>" +
                @"<Type>INTEGER</Type><DotNetType>3</DotNetType></CacheEngine>" +
                @"<CacheEngine><Name>FileTimeStamp</Name>" +
                @"<DBName>FileTimeStamp</DBName><TableKey>0</TableKey><Seed>false</Seed>" +
                @"<Type>VARCHAR(50)</Type><DotNetType>203</DotNetType></CacheEngine>" +
                @"<CacheEngine><Name>CacheData</Name><DBName>CacheData</DBName>" +
                @"<TableKey>0</TableKey><Seed>false</Seed>" +
                @"<Type>IMAGE</Type>" +
                @"<DotNetType>205</DotNetType></CacheEngine></NewDataSet>";

        protected ICeDataProvider m_iDataProvider;

        //internal return values for caching operation
        public enum ReturnValue
        {
            DataMatched = 0,    //Data matches the record in the DB
            DbNotCreated,       //when seed database is not extracted properly
            NewDb,              //Create new data in the virgin db
            NewTable,           //Create new custom predefined query setting table and to store in the DB
            NewRecord,          //Create new record in the custom table w/o changing the seed data
            RecordOutOfDate,    //Replace record in the custon table due to changed seed data
            Other               //Reserved for other failures
        }
    }
}
