/*
 * Checks how extraction settings survive serialization and how a DrawingDataSet turns them into
 * rows. It covers which drawings are read, from disk or from an open document, which objects
 * match, which columns appear, and how a report's tracking table detects changes. Rows is the
 * shared path: it wraps settings in a Template, builds a DrawingDataSet and extracts. It then
 * either copies the first table or builds a change tracking table through DxBlockDataReport.
 * Describe flattens settings to one string so each round trip needs one assert, and Compared calls
 * the monitor's private table-to-string method to get the string the monitor compares.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace Tests
{
    public class ExtractionTests
    {
        /// <summary>
        /// Settings read from a stream, or copied through a template's bytes, keep their lists and table.
        /// </summary>
        [Fact]
        public void SettingsRoundTrip()
        {
            // Two files, one folder, an added object and property, and a tracking table, so every
            // part of the settings goes through the round trip.
            DxExtractionSettings settings = TestHost.Settings("/X/A.dwg", "/X/B.dwg");
            DxFileReference folder = new DxFileReference();
            folder.Set(null, "/X/SUB");
            settings.DrawingList.Folders.Add(new DxFolder(folder));
            settings.Objects.Add(BlockReferenceTypeDescriptor.GetKeyName("WINDOW"));
            settings.Properties.Add("AcDxObjectTypeGlobalName");
            DataTable table = settings.TrackingTable = new DataTable("DrawingData");
            table.Columns.Add("Handle");
            table.Columns.Add("PRICE");
            table.Rows.Add("1A", "100");
            // The second row gives only the handle, leaving PRICE empty, which Describe renders as
            // "2B ".
            table.Rows.Add("2B");

            // Passing null lets SaveToStream create the stream and return it through the ref
            // parameter.
            Stream stream = null;
            DxExtractionSettings.SaveToStream(settings, ref stream);
            // The object and property lists begin with TestHost.Settings' defaults, the DOOR
            // reference, the price property and the type name, followed by the additions.
            string expected = "/X/A.dwg|/X/B.dwg|folder /X/SUB|BlockReference:DOOR|BlockReference:WINDOW|"
                + TestHost.PriceProperty + "|AcDxObjectTypeName|AcDxObjectTypeGlobalName|1A 100,2B ,";
            Assert.Equal(expected, Describe(DxExtractionSettings.LoadFromStream(stream, null)));
            // Copying through a template's byte array must give the same result as the stream.
            Assert.Equal(expected, Describe(Template.FromByteArray(new Template(settings).ToByteArray()).ExtractSettings));
            settings.TrackingTable = null;
            // A null tracking table stays null through the template rather than becoming an empty
            // table.
            Assert.Null(Template.FromByteArray(new Template(settings).ToByteArray()).ExtractSettings.TrackingTable);
        }

        /// <summary>
        /// A data set has a row (Handle, Id, properties) per included reference of the listed files and folders.
        /// </summary>
        [Fact]
        public void ExtractsIncludedReferencesFromFilesAndFolders()
        {
            TestHost.Start();
            // The folder reference below names sub by its bare name, relative to folder.
            string folder = TestHost.Folder(), sub = TestHost.Folder(folder);
            Database db = TestHost.Drawing(Path.Combine(folder, "A.dwg"), "1", "2", "3");
            TestHost.Drawing(Path.Combine(sub, "B.dwg"), "4");
            // A file that is not a drawing sits in the folder; it must add no rows and cause no
            // failure.
            File.WriteAllText(Path.Combine(sub, "notes.txt"), "x");
            DxExtractionSettings settings = TestHost.Settings(db.Filename);
            DxFileReference fr = new DxFileReference();
            fr.Set(folder, Path.GetFileName(sub));
            settings.DrawingList.Folders.Add(new DxFolder(fr));

            DataTable rows = Rows(settings);
            // Columns run Handle, Id, then the settings' properties in order.
            Assert.Equal("Handle Id " + TestHost.PriceProperty + " AcDxObjectTypeName", string.Join(" ", rows.Columns.Cast<DataColumn>()));
            // A's three rows come first, then B's from the folder.
            Assert.Equal("1 2 3 4", Prices(rows));
            Assert.Equal("DOOR DOOR DOOR DOOR", Prices(rows, "AcDxObjectTypeName"));
            // Handle is hexadecimal text; turned back into an ObjectId in A, it must match the Id
            // column. Only the first three rows come from A.
            foreach (DataRow row in rows.Rows.Cast<DataRow>().Take(3))
                Assert.Equal(db.GetObjectId(false, new Handle(Convert.ToInt64((string)row["Handle"], 16)), 0).ToString(), row["Id"]);
        }

        /// <summary>
        /// Object types match case-blind, and a property an object lacks gives null.
        /// </summary>
        [Fact]
        public void TypesMatchCaseBlindAndMissingPropertiesAreNull()
        {
            TestHost.Start();
            Database db = TestHost.Drawing(Path.Combine(TestHost.Folder(), "A.dwg"), "5");
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // A second DOOR reference with no values given, so it lacks the price.
                TestHost.Insert(trans, db, ((BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead))["DOOR"]);
                trans.Commit();
            }
            // Saved back to its own file, because the drawing is read from disk here.
            db.SaveAs(db.Filename);
            DxExtractionSettings settings = TestHost.Settings(db.Filename);
            // A lowercase key still matches the DOOR references, which shows matching ignores
            // case.
            settings.Objects[0] = "blockreference:door";

            DataTable rows = Rows(settings);
            // "5 " because the missing price is DBNull, which joins as empty.
            Assert.Equal("5 ", Prices(rows));
            Assert.Equal(DBNull.Value, rows.Rows[1][TestHost.PriceProperty]);
        }

        /// <summary>
        /// An open drawing is read with its unsaved edits, a closed one from its file; a missing one throws.
        /// </summary>
        [Fact]
        public void OpenDrawingsAreReadFromMemory()
        {
            TestHost.Start();
            string folder = TestHost.Folder(), a = Path.Combine(folder, "A.dwg"), b = Path.Combine(folder, "B.dwg");
            TestHost.Drawing(a, "1", "2");
            TestHost.Drawing(b, "5");
            DxExtractionSettings settings = TestHost.Settings(a, b);
            Document doc = Application.DocumentManager.Open(a);
            try
            {
                using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
                {
                    // Model space enumerates its entity ids; the first two are A's references.
                    var ids = ((IEnumerable)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead)).Cast<ObjectId>().ToArray();
                    // The first price becomes 9 and the second reference is erased, neither saved.
                    TestHost.SetAttribute((BlockReference)trans.GetObject(ids[0], OpenMode.ForRead), "9");
                    trans.GetObject(ids[1], OpenMode.ForWrite).Erase();
                    trans.Commit();
                }
                // A is open and read from memory, so 9 and no 2; B is closed and gives 5 from
                // disk.
                Assert.Equal("9 5", Prices(Rows(settings)));
            }
            finally
            {
                doc.CloseAndDiscard();
            }
            // After discarding, A is read from its file again.
            Assert.Equal("1 2 5", Prices(Rows(settings)));
            File.Delete(b);
            // A missing listed file fails the whole extraction rather than being skipped.
            Assert.ThrowsAny<Exception>(() => Rows(settings));
        }

        /// <summary>
        /// A report's tracking table, kept in a template, compares equal to unchanged data only.
        /// </summary>
        [Fact]
        public void ReportTrackingTableFindsChanges()
        {
            TestHost.Start();
            string a = Path.Combine(TestHost.Folder(), "A.dwg");
            TestHost.Drawing(a, "1", "2", "3");
            DxExtractionSettings settings = TestHost.Settings(a);
            // The tracking table comes from the report built over the extracted data.
            settings.TrackingTable = Rows(settings, true);
            DataTable kept = Template.FromByteArray(new Template(settings).ToByteArray()).ExtractSettings.TrackingTable;
            // Clone copies only the schema. Rows are added in reverse order with column 1 set to
            // "other", so equal strings show the comparison ignores row order and that column.
            DataTable shuffled = kept.Clone();
            foreach (DataRow row in kept.Rows.Cast<DataRow>().Reverse())
                shuffled.Rows.Add(row[0], "other", row[2], row[3]);
            Assert.Equal(Compared(kept), Compared(shuffled));
            Assert.Equal(Compared(kept), Compared(Rows(settings, true)));
            // Changing one price must make a fresh tracking table compare different.
            TestHost.Drawing(a, "1", "7", "3");
            Assert.NotEqual(Compared(kept), Compared(Rows(settings, true)));
        }

        /// <summary>
        /// The data provider gives a drawing's rows as table XML and its xrefs; missing input gives nulls.
        /// </summary>
        [Fact]
        public void ProviderExtractsFileDataAndXrefs()
        {
            TestHost.Start();
            // X lies in a folder other than A's, and Y points at a path that does not exist.
            string folder = TestHost.Folder(), a = Path.Combine(folder, "A.dwg"), x = Path.Combine(TestHost.Folder(), "X.dwg");
            Database db = TestHost.Drawing(x, "1", "2");
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForWrite);
                // Two xref records are added to X's drawing, which is then saved as A, so A holds
                // prices 1 and 2 and both xrefs.
                bt.Add(new BlockTableRecord { Name = "X", PathName = x });
                bt.Add(new BlockTableRecord { Name = "Y", PathName = "/NO/Y.dwg" });
                trans.Commit();
            }
            db.SaveAs(a);
            Stream settings = null, s;
            // The settings list no drawings; the provider is given the drawing directly.
            DxExtractionSettings.SaveToStream(TestHost.Settings(), ref settings);
            ArrayList xrefs;
            DxExtractorDataProvider provider = new DxExtractorDataProvider(new DxDrawingDataExtractor());
            provider.ExtractData(out s, a, settings, out xrefs);
            DataTable rows = new DataTable();
            rows.ReadXml(s);
            Assert.Equal("1 2", Prices(rows));
            // Xrefs come back as full paths; Y, not found at /NO, is listed under A's folder with
            // its file name.
            Assert.Equal(new[] { x, Path.Combine(folder, "Y.dwg") }, xrefs.Cast<string>());
            // A null drawing gives null data and null xrefs rather than an exception.
            provider.ExtractData(out s, null, settings, out xrefs);
            Assert.Null(s);
            Assert.Null(xrefs);
        }

        /// <summary>
        /// Files, folders prefixed "folder ", objects and properties are joined with "|", then each
        /// tracking row's values are joined with spaces and ended by a comma.
        /// </summary>
        private static string Describe(IDxExtractionSettings settings)
        {
            DxDrawingList list = settings.DrawingList;
            return string.Join("|", list.Files.Cast<object>().Concat(list.Folders.Cast<IDxFolder>().Select(f => "folder " + f.Folder))
                .Concat(settings.Objects.Cast<object>()).Concat(settings.Properties.Cast<object>())) + "|"
                + string.Concat(settings.TrackingTable.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray) + ","));
        }

        /// <summary>
        /// The data set is disposed on return, so the table is copied out. In report mode the
        /// report is updated in FinalizeOutputPane mode and its tracking table is returned instead.
        /// </summary>
        private static DataTable Rows(IDxExtractionSettings settings, bool report = false)
        {
            using (DrawingDataSet dataSet = new DrawingDataSet(new Template(settings)))
            {
                dataSet.Extract(false);
                if (!report)
                    return dataSet.Tables[0].Copy();
                DxBlockDataReport dataReport = new DxBlockDataReport(dataSet);
                dataReport.Mode = DxBlockDataReport.ReportMode.FinalizeOutputPane;
                dataReport.Update();
                return dataReport.BuildChangeTrackingTable();
            }
        }

        /// <summary>
        /// Column values are joined with spaces in row order; DBNull joins as empty.
        /// </summary>
        private static string Prices(DataTable rows, string name = TestHost.PriceProperty)
        {
            return string.Join(" ", rows.Rows.Cast<DataRow>().Select(r => r[name]));
        }

        /// <summary>
        /// GetUninitializedObject gives a DxTableMonitor without running a constructor, on which
        /// the private DataTableToString is invoked by reflection.
        /// </summary>
        private static string Compared(DataTable table)
        {
            return (string)typeof(DxTableMonitor).GetMethod("DataTableToString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(FormatterServices.GetUninitializedObject(typeof(DxTableMonitor)), new object[] { table });
        }
    }
}
