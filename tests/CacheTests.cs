/*
 * Exercises settings-file storage, the data manager's reload check, settings-file references held
 * in a drawing, and the cache engine that keeps extracted drawing data in an AcadCache.db beside
 * the drawing. Each test builds its drawings and settings through TestHost in a fresh folder. It
 * then reads results back through the same public entry points a caller would use. Helpers
 * serialize settings to a stream, build an extractor description, call CeCacheData directly to see
 * which case it took, and count rows in a database file through the OLE DB bridge. Prices reduces
 * extracted table XML to a sorted, comma-joined string, so assertions do not depend on row order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.OleDb64;
using Xunit;
using Rv = Autodesk.AutoCAD.DataExtraction.CeCacheData.ReturnValue;

namespace Tests
{
    public class CacheTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the host is started before each one; the
        /// tests need it for drawings, folders and the document manager.
        /// </summary>
        public CacheTests()
        {
            TestHost.Start();
        }

        /// <summary>
        /// Saving to a new settings file makes it from the seed, saving again updates its one row, and loading reads it back.
        /// </summary>
        [Fact]
        public void SettingsFileSavesAndLoads()
        {
            string dxe = Path.Combine(TestHost.Folder(), "S.dxe");
            DxExtractionSettings settings = TestHost.Settings("/X/A.dwg");
            // The first save finds no file and makes one from the seed. The second save, after a
            // property is removed, must replace the same row rather than add one, which the row
            // count at the end checks.
            DxMsAccessDAL.GetDAL().SaveData(settings, dxe);
            settings.Properties.Remove("AcDxObjectTypeName");
            DxMsAccessDAL.GetDAL().SaveData(settings, dxe);

            DxExtractionSettings read = (DxExtractionSettings)DxMsAccessDAL.GetDAL().LoadData(dxe);
            // Only the price property is left, because the second save dropped the type-name
            // property; the loaded list reflects the last save, not the first.
            Assert.Equal(new object[] { TestHost.PriceProperty }, read.Properties.ToArray());
            Assert.Equal(settings.Objects.ToArray(), read.Objects.ToArray());
            Assert.Equal("/X/A.dwg", read.DrawingList.Files[0].ToString());
            Assert.Equal(dxe, read.Filename);
            // One settings row after two saves, so a repeated save replaces its row.
            Assert.Equal(1, Rows(dxe, "SELECT * FROM [DxSettings]"));
        }

        /// <summary>
        /// Loading a settings file without a settings row gives null; a missing file throws.
        /// </summary>
        [Fact]
        public void SettingsFileWithoutRowOrMissing()
        {
            string dxe = Path.Combine(TestHost.Folder(), "S.dxe");
            // The seed file plus an empty settings table gives a readable database that has no
            // settings row.
            Assert.True(AdoOutput.extractSeedFileFromResource(AdoOutput.OutputType.mdb, dxe));
            Rows(dxe, "CREATE TABLE [DxSettings] ([Property] TEXT NOT NULL PRIMARY KEY, [Value] IMAGE)");
            // Both the DAL and the manager return null for a file without a row rather than
            // throwing.
            Assert.Null(DxMsAccessDAL.GetDAL().LoadData(dxe));
            Assert.Null(DxDataManager.GetManager().LoadData(dxe));

            // A missing path is told apart from a file without a row: it throws instead of
            // returning null.
            Assert.Throws<FileNotFoundException>(() => DxMsAccessDAL.GetDAL().LoadData(dxe + ".missing"));
        }

        /// <summary>
        /// The data manager keeps the settings read while the file's time and size stay, and reads them again when either changes.
        /// </summary>
        [Fact]
        public void DataManagerRereadsChangedFile()
        {
            string dxe = Path.Combine(TestHost.Folder(), "S.dxe");
            DxExtractionSettings settings = TestHost.Settings("/X/A.dwg");
            settings.Save(dxe);
            IDxDataManager manager = DxDataManager.GetManager();
            IDxExtractionSettings first = manager.LoadData(dxe);
            // File unchanged, so the very same instance comes back.
            Assert.Same(first, manager.LoadData(dxe));

            // The write time is moved back, not forward, and still counts as a change, so any
            // difference in time triggers a reread.
            File.SetLastWriteTimeUtc(dxe, File.GetLastWriteTimeUtc(dxe).AddMinutes(-5));
            IDxExtractionSettings second = manager.LoadData(dxe);
            Assert.NotSame(first, second);

            // The current time is kept so that, after the next save, only the size differs.
            DateTime time = File.GetLastWriteTimeUtc(dxe);
            for (int i = 0; i < 500; ++i)
                settings.Properties.Add("Extra");
            settings.Save(dxe);
            // The 500 extra entries must change the saved size; otherwise the test could not show
            // that size alone forces a reread.
            Assert.NotEqual(((DxExtractionSettings)second).Filesize, new FileInfo(dxe).Length);
            // Restoring the old time leaves size as the only change.
            File.SetLastWriteTimeUtc(dxe, time);
            IDxExtractionSettings third = manager.LoadData(dxe);
            Assert.NotSame(second, third);
            Assert.Contains("Extra", third.Properties.Cast<string>());
        }

        /// <summary>
        /// A settings file reference stored in the working drawing loads the settings, resolved against the drawing's folder.
        /// </summary>
        [Fact]
        public void DrawingReferenceLoadsSettings()
        {
            string folder = TestHost.Folder();
            TestHost.Settings("/X/A.dwg").Save(Path.Combine(folder, "S.dxe"));
            Database db = TestHost.Drawing(Path.Combine(folder, "D.dwg"));
            // The working database is swapped here and restored in finally, because AddDxDataEntry
            // without a database argument writes into the working drawing.
            Database working = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = db;
                DxFileReference fr = new DxFileReference();
                // A null base with a bare name makes a relative reference, resolved later against
                // the drawing's folder.
                fr.Set(null, "S.dxe");
                ObjectId id = DxDataManager.AddDxDataEntry(fr);

                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // The new entry is owned by the ACAD_DXFILE dictionary in the named objects
                    // dictionary.
                    Assert.Equal(nod.GetAt("ACAD_DXFILE"), trans.GetObject(id, OpenMode.ForRead).OwnerId);
                }
                Database other = TestHost.Drawing(null);
                // The overload taking a database adds the entry to that database instead of the
                // working one.
                Assert.Same(other, DxDataManager.AddDxDataEntry(other, fr).Database);

                // Loading by object id resolves the relative S.dxe against D.dwg's folder and
                // finds the file saved above.
                IDxExtractionSettings settings = DxDataManager.GetManager().LoadData(id);
                Assert.Equal("/X/A.dwg", settings.DrawingList.Files[0].ToString());
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = working;
            }
        }

        /// <summary>
        /// After a settings file and its drawings move into subfolders, the moved file's drawing and folder references point at the new places.
        /// </summary>
        [Fact]
        public void AdjustDxFileReferenceFollowsMovedFiles()
        {
            // The old folder is where the files lived and moved is the new root; only the settings
            // file is actually written, under moved/SET.
            string old = TestHost.Folder(), moved = TestHost.Folder();
            string dxe = Path.Combine(old, "S.dxe"), a = Path.Combine(old, "A.dwg");
            string b = Path.Combine(old, "D", "B.dwg");
            DxExtractionSettings settings = TestHost.Settings(a);
            DxFileReference dir = new DxFileReference();
            dir.Set(null, Path.GetDirectoryName(b));
            settings.DrawingList.Folders.Add(new DxFolder(dir));
            Directory.CreateDirectory(Path.Combine(moved, "SET"));
            // The saved settings still point at old/A.dwg and the folder old/D.
            settings.Save(Path.Combine(moved, "SET", "S.dxe"));

            // Each key is an old full path and each value the subfolder of the new root it went
            // to. GONE.DXE names a settings file that does not exist, and the run must not fail on
            // it.
            Dictionary<string, string> namepairs = new Dictionary<string, string>();
            namepairs[Path.Combine(old, "GONE.DXE")] = "SET";
            namepairs[dxe] = "SET";
            namepairs[a] = "DWG";
            // The folder reference follows the file inside it: b's entry moves old/D to
            // moved/DWG2, as the last assert checks.
            namepairs[b] = "DWG2";
            Util.AdjustDxFileReference(moved, namepairs);

            IDxExtractionSettings read = DxExtractionSettings.FromFile(Path.Combine(moved, "SET", "S.dxe"));
            Assert.Equal(Path.Combine(moved, "DWG", "A.dwg"), read.DrawingList.Files[0].ToString());
            Assert.Equal(Path.Combine(moved, "DWG2"), ((IDxFolder)read.DrawingList.Folders[0]).Folder.ToString());
        }

        /// <summary>
        /// The cache engine extracts a drawing into a new cache file beside it and then serves the cached data; ignoreCache makes no cache.
        /// </summary>
        [Fact]
        public void CacheEngineCachesExtractedData()
        {
            // A.DWG sits in a fresh folder, and the cache file is expected beside it as
            // AcadCache.db.
            string drawing = Path.Combine(TestHost.Folder("/DXCACHE"), "A.DWG");
            TestHost.Drawing(drawing, "100", "250");
            // One settings stream serves every call, so the cache always sees the same settings.
            Stream settings = SettingsStream(drawing);
            ICeCacheEngine engine = CeCacheManager.GetCacheEngine();
            List<string> stale;
            // No cache file exists yet, so the cache cannot be up to date.
            Assert.False(engine.IsCacheUpToDate(drawing, settings, out stale));

            // The final true is ignoreCache: data is extracted directly and no AcadCache.db is
            // written, as the next assert checks.
            string ignored = Read(engine.GetData(drawing, settings, Td(), true));
            Assert.Equal("100,250", Prices(ignored));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(drawing), "AcadCache.db")));
            // A description that only names the extractor, as after its serialization, makes one.
            TypeDescription named = new TypeDescription { AssemblyName = typeof(DxDrawingDataExtractor).Assembly.FullName, TypeName = typeof(DxDrawingDataExtractor).FullName };
            // A description holding only assembly and type names, with no extractor instance, must
            // give the same data as one holding a live extractor.
            Assert.Equal(ignored, Read(new CeCacheEngine().GetData(drawing, settings, named, true)));
            // With no description at all there is nothing to extract with, and the result is null.
            Assert.Null(engine.GetData(drawing, settings, null, true));

            // Without ignoreCache, the first read extracts and creates the cache file, and its
            // data must equal the uncached extraction.
            string first = Read(engine.GetData(drawing, settings, Td()));
            Assert.Equal(ignored, first);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(drawing), "AcadCache.db")));
            Assert.True(engine.IsCacheUpToDate(drawing, settings, out stale));
            // The overload without an extractor can only return this data from the cache filled
            // just above.
            Assert.Equal(first, Read(engine.GetData(drawing, settings)));
        }

        /// <summary>
        /// An open drawing is cached from its file, without its unsaved edits.
        /// </summary>
        [Fact]
        public void OpenDrawingIsCachedFromItsFile()
        {
            string drawing = Path.Combine(TestHost.Folder("/DXCACHE"), "D.DWG");
            TestHost.Drawing(drawing, "5");
            Document doc = Application.DocumentManager.Open(drawing);
            try
            {
                // This edit changes only the open document in memory. The cached price stays 5, so
                // the engine reads the saved file.
                TestHost.SetPrice(doc.Database, "55");
                Assert.Equal("5", Prices(Read(CeCacheManager.GetCacheEngine().GetData(drawing, SettingsStream(drawing), Td()))));
            }
            finally
            {
                // Discarding keeps the edit out of the file.
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// The cache answers each case: new file, match, changed drawing, other settings, another drawing of the same folder.
        /// </summary>
        [Fact]
        public void CacheDataReturnValues()
        {
            string folder = TestHost.Folder("/DXCACHE");
            string a = Path.Combine(folder, "A.DWG"), b = Path.Combine(folder, "B.DWG");
            TestHost.Drawing(a, "100");
            TestHost.Drawing(b, "7");
            Stream settings = SettingsStream(a);
            string data;
            // First call: no cache file, so NewDb; the identical second call finds the stored
            // record, so DataMatched.
            Assert.Equal(Rv.NewDb, Get(a, settings, out data));
            Assert.Equal(Rv.DataMatched, Get(a, settings, out data));
            Assert.Equal("100", Prices(data));

            // Rewriting A with another price changes its file, so its record is out of date and is
            // extracted again; the next call matches.
            TestHost.Drawing(a, "100", "300");
            Assert.Equal(Rv.RecordOutOfDate, Get(a, settings, out data));
            Assert.Equal("100,300", Prices(data));
            Assert.Equal(Rv.DataMatched, Get(a, settings, out data));
            Assert.Equal("100,300", Prices(data));

            // B shares the folder, and so the cache file, but has no record yet: NewRecord.
            Assert.Equal(Rv.NewRecord, Get(b, settings, out data));
            Assert.Equal("7", Prices(data));
            // Settings listing A and B differ from the stored ones, so a second table is made
            // (NewTable), while the original settings still match theirs.
            Assert.Equal(Rv.NewTable, Get(a, SettingsStream(a, b), out data));
            Assert.Equal(Rv.DataMatched, Get(a, settings, out data));
            // Two tables in sqlite_master, one per distinct settings rather than one per drawing.
            Assert.Equal(2, Rows(Path.Combine(folder, "AcadCache.db"), "SELECT * FROM sqlite_master WHERE type = 'table'"));
        }

        /// <summary>
        /// A changed xref makes the cache stale, is listed, and the next read extracts again.
        /// </summary>
        [Fact]
        public void ChangedXrefMakesCacheStale()
        {
            string folder = TestHost.Folder("/DXCACHE");
            string a = Path.Combine(folder, "A.DWG"), x = Path.Combine(folder, "X.DWG");
            // X is an empty drawing, used only as the xref target.
            TestHost.Drawing(x);
            // Built in memory without a file name, then saved as A with an xref record pointing at
            // X's path.
            Database db = TestHost.Drawing(null, "5");
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForWrite);
                BlockTableRecord xref = new BlockTableRecord();
                xref.Name = "X";
                xref.PathName = x;
                bt.Add(xref);
                trans.Commit();
            }
            db.SaveAs(a);
            Stream settings = SettingsStream(a);
            string data;
            Assert.Equal(Rv.NewDb, Get(a, settings, out data));
            ICeCacheEngine engine = CeCacheManager.GetCacheEngine();
            List<string> stale;
            Assert.True(engine.IsCacheUpToDate(a, settings, out stale));

            // Moving X's write time forward makes A's cache stale even though A itself is
            // unchanged.
            File.SetLastWriteTimeUtc(x, File.GetLastWriteTimeUtc(x).AddMinutes(1));
            Assert.False(engine.IsCacheUpToDate(a, settings, out stale));
            // The stale list names the changed xref by its full path.
            Assert.Equal(new[] { x }, stale);
            // A is extracted again with the same price, and the record is refreshed so the cache
            // is up to date once more.
            Assert.Equal(Rv.RecordOutOfDate, Get(a, settings, out data));
            Assert.Equal("5", Prices(data));
            Assert.True(engine.IsCacheUpToDate(a, settings, out stale));
        }

        /// <summary>
        /// Saves settings for the given drawings into a new memory stream; the ref parameter allows
        /// SaveToStream to hand back a stream it made, as when null is passed.
        /// </summary>
        private static Stream SettingsStream(params string[] drawings)
        {
            Stream s = new MemoryStream();
            DxExtractionSettings.SaveToStream(TestHost.Settings(drawings), ref s);
            return s;
        }

        /// <summary>
        /// A description holding a live extractor instance.
        /// </summary>
        private static TypeDescription Td()
        {
            TypeDescription td = new TypeDescription();
            td.Extractor = new DxDrawingDataExtractor();
            return td;
        }

        /// <summary>
        /// Calls CeCacheData directly, not through the engine, so the test sees which case the
        /// cache took along with the data read from the returned stream.
        /// </summary>
        private static Rv Get(string drawing, Stream settings, out string data)
        {
            Stream s;
            Rv ret = new CeCacheData(new DxExtractorDataProvider(new DxDrawingDataExtractor()), drawing, settings).GetData(out s);
            data = Read(s);
            return ret;
        }

        private static string Read(Stream s)
        {
            // Reads the rest of the stream as text; the data is table XML, which Prices parses.
            return new StreamReader(s).ReadToEnd();
        }

        // The sorted PRICE values of extracted data.
        private static string Prices(string data)
        {
            // Values are sorted before joining; for example prices 250 and 100 give "100,250".
            DataTable table = new DataTable();
            table.ReadXml(new StringReader(data));
            return string.Join(",", table.Rows.Cast<DataRow>().Select(r => (string)r[TestHost.PriceProperty]).OrderBy(p => p));
        }

        // Runs the SQL on the database file through the database bridge; the number of rows it reads.
        private static int Rows(string file, string sql)
        {
            // Only the data source is named, so the same helper opens both the .dxe settings file
            // and the AcadCache.db cache.
            using (OleDbConnection conn = new OleDbConnection("Data Source=" + file))
            {
                conn.Open();
                // Also runs statements that return no rows, such as CREATE TABLE, which then count
                // 0.
                OleDbDataReader dr = new OleDbCommand(sql, conn).ExecuteReader();
                int n = 0;
                while (dr.Read())
                    n++;
                return n;
            }
        }
    }
}
