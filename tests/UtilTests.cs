/*
 * Tests for Util, XmlUtil, TypeDescription, DxDwgObjectEnumerators and the list view editing
 * classes, using drawings from TestHost and databases built in place. Private helpers add block
 * table records in committed transactions, open objects read-only, and copy objects through
 * BinaryFormatter so tests can compare a copy with its source. Each test builds its own databases,
 * so tests share only TestHost's folder and the application's open documents.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace Tests
{
    public class UtilTests
    {
        /// <summary>
        /// Serializable so RoundTrip can copy a DxDwgObjectEnumerators holding Items; the hash code
        /// is just Key, so two Items with the same Key share a hash however they differ.
        /// </summary>
        [System.Serializable]
        private class Item : IDxDwgObjectEnumerator
        {
            public int Key;
            public override int GetHashCode() { return Key; }
        }

        /// <summary>
        /// Serializes into memory and reads it back; the stream is rewound to 0 because Serialize
        /// leaves it at the end, where Deserialize would find no data.
        /// </summary>
        private static T RoundTrip<T>(T obj)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            stream.Position = 0;
            return (T)new BinaryFormatter().Deserialize(stream);
        }

        /// <summary>
        /// The handle as text, the form the tests use to build StringToObjectId input.
        /// </summary>
        private static string H(ObjectId id) { return id.Handle.ToString(); }

        /// <summary>
        /// Adds a record with an optional PathName and XData and commits, so that later
        /// transactions and Util calls see it; returns the new record's id.
        /// </summary>
        private static ObjectId AddBlock(Database db, string name, string xref = null, ResultBuffer xdata = null)
        {
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord btr = new BlockTableRecord { Name = name, PathName = xref, XData = xdata };
                ObjectId id = ((BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(btr);
                trans.Commit();
                return id;
            }
        }

        /// <summary>
        /// Opens read-only inside a transaction that ends without a commit before the caller uses
        /// the object.
        /// </summary>
        private static T Open<T>(ObjectId id) where T : DBObject
        {
            using (Transaction trans = id.Database.TransactionManager.StartTransaction())
                return (T)trans.GetObject(id, OpenMode.ForRead);
        }

        /// <summary>
        /// Takes the first id enumerated from model space; First throws if the drawing has no
        /// entities.
        /// </summary>
        private static ObjectId FirstEntity(Database db)
        {
            return Open<BlockTableRecord>(Util.ModelSpaceId(db)).Cast<ObjectId>().First();
        }

        /// <summary>
        /// Handles resolve in the drawing, "XREF|ENTITY" in the xref's, which names its owner; failures give Null.
        /// </summary>
        [Fact]
        public void StringToObjectIdResolvesHandlesAndXrefs()
        {
            string path = Path.Combine(TestHost.Folder(), "X.dwg");
            ObjectId entity = FirstEntity(TestHost.Drawing(path, "1"));
            Database host = TestHost.Drawing(null);
            // gone points at "X.dwg0", a file this test never writes.
            ObjectId xref = AddBlock(host, "X", path), gone = AddBlock(host, "G", path + "0");
            ObjectId window = FirstEntity(host);
            Assert.Equal(window, Util.StringToObjectId(host, H(window)));
            // The left handle picks the xref record in host; the right handle is then looked up in
            // the drawing that record points to.
            ObjectId id = Util.StringToObjectId(host, H(xref) + "|" + H(entity));
            Assert.Equal(Path.GetFullPath(path), id.Database.Filename);
            Assert.Equal(entity.Handle, id.Handle);
            Assert.Equal(xref, Util.GetOwnerXrefBtrId(id, host));
            // In order: an unknown handle, an unknown owner, an xref whose file is absent, an
            // owner that is an entity and not an xref, and an entity handle absent from X.dwg.
            foreach (string s in new[] { "FF", "FF|1", H(gone) + "|1", H(window) + "|1", H(xref) + "|FF" })
                Assert.Equal(ObjectId.Null, Util.StringToObjectId(host, s));
        }

        /// <summary>
        /// TryGetAt finds a block by name, else false and a null id; only model space is model space.
        /// </summary>
        [Fact]
        public void BlockLookupsFindRecordsAndModelSpace()
        {
            Database db = TestHost.Drawing(null);
            ObjectId block = AddBlock(db, "B"), id;
            BlockTable bt = Open<BlockTable>(db.BlockTableId);
            // "b" finds the record named "B", so name lookup ignores case.
            Assert.True(Util.TryGetAt(out id, bt, "b") && id == block);
            // On failure the out id is also set to null, not left at its earlier value.
            Assert.False(Util.TryGetAt(out id, bt, "NONE") || !id.IsNull);
            Assert.True(Util.IsModelSpaceId(SymbolUtilityServices.GetBlockModelSpaceId(db)));
            Assert.False(Util.IsModelSpaceId(block) || Util.IsModelSpaceId(ObjectId.Null));
        }

        /// <summary>
        /// An open drawing's database gives its document and name, else its file name; keys are lower case.
        /// </summary>
        [Fact]
        public void DatabaseFilenameAndDocFollowTheOpenDrawings()
        {
            // The file is written as A.DWG, then opened as a.dwg and read again into a separate
            // Database.
            string path = Path.Combine(TestHost.Folder(), "A.DWG");
            TestHost.Drawing(path);
            Database other = new Database(false, true);
            other.ReadDwgFile(path);
            Document doc = Application.DocumentManager.Open(path.Replace("A.DWG", "a.dwg"));
            try
            {
                // other is a different Database instance from doc.Database, yet the same file
                // leads to the document.
                Assert.Same(doc, Util.GetDatabaseDoc(other));
                Assert.Equal(doc.Name, Util.GetDatabaseFilename(other));
                // Keys are the lower-cased path, so "...A.DWG" lowered matches the document opened
                // as a.dwg.
                Assert.Same(doc.Database, Util.GetOpenDrawings()[path.ToLower()]);
            }
            finally { doc.CloseAndDiscard(); }
            // Once the document is closed, no document is found and the name falls back to
            // other.Filename.
            Assert.Null(Util.GetDatabaseDoc(other));
            Assert.Equal(other.Filename, Util.GetDatabaseFilename(other));
        }

        /// <summary>
        /// An anonymous block gives the handle in its AcDbBlockRepBTag xdata, others the null handle.
        /// </summary>
        [Fact]
        public void DynamicBlockHandleComesFromAnonymousBlockXdata()
        {
            Database db = new Database(true, false);
            ObjectId dyn = AddBlock(db, "DYN");
            // Xdata under the AcDbBlockRepBTag application holding the handle of DYN.
            ResultBuffer xdata = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "AcDbBlockRepBTag"),
                new TypedValue((int)DxfCode.ExtendedDataHandle, H(dyn)));
            Assert.Equal(dyn.Handle, Util.GetDynamicBlockHandleFromAnonymousBlock(Open<BlockTableRecord>(AddBlock(db, "*U1", null, xdata))));
            // "N" carries the xdata but has no anonymous "*" name, and "*U2" is anonymous without
            // xdata; both give handle 0.
            foreach (ObjectId id in new[] { AddBlock(db, "N", null, xdata), AddBlock(db, "*U2") })
                Assert.Equal(0, Util.GetDynamicBlockHandleFromAnonymousBlock(Open<BlockTableRecord>(id)).Value);
        }

        /// <summary>
        /// Leading, repeated or trailing delimiters make no empty tokens; names and the .dxe extension ignore case.
        /// </summary>
        [Fact]
        public void StringHelpersSplitAndMatchNames()
        {
            // Splitting " ,a, b,,;c d ;e;," on ',' and ';' trims each token (" b" gives "b", "c d
            // " gives "c d") and keeps inner spaces.
            Assert.Equal(new object[] { "a", "b", "c d", "e" }, Util.ConvertStringToTokens(" ,a, b,,;c d ;e;,", ",;").ToArray());
            Assert.Empty(Util.ConvertStringToTokens("", ","));
            var names = new System.Collections.ArrayList { "Door", "Window" };
            Assert.True(Util.ExistsInStringArray(names, "WINDOW") && Util.IsDxeFile("/A/B.DXE"));
            Assert.False(Util.ExistsInStringArray(names, "Wall") || Util.IsDxeFile("/A/B.dwg"));
        }

        /// <summary>
        /// Type descriptions are equal by names; a serialized copy keeps the names, not the extractor.
        /// </summary>
        [Fact]
        public void TypeDescriptionEqualsByNamesAndDropsExtractor()
        {
            // Extractor does not take part in equality, so the comparison copies leave it unset.
            var td = new TypeDescription { AssemblyName = "A", TypeName = "T", Extractor = new DxDrawingDataExtractor() };
            Assert.True(td.Equals(new TypeDescription { AssemblyName = "A", TypeName = "T" }));
            Assert.False(td.Equals(new TypeDescription { AssemblyName = "A", TypeName = "U" }));
            var copy = RoundTrip(td);
            Assert.True(copy.Equals(td) && copy.Extractor == null);
        }

        /// <summary>
        /// Items are kept by hash code (an equal one replaces and removes) and survive serialization.
        /// </summary>
        [Fact]
        public void DxDwgObjectEnumeratorsKeyItemsByHashCode()
        {
            // first is added twice, then second with the same Key 1 replaces it; Keys 2 and 3
            // follow.
            var items = new DxDwgObjectEnumerators();
            Item first = new Item { Key = 1 }, second = new Item { Key = 1 };
            foreach (Item item in new[] { first, first, second, new Item { Key = 2 }, new Item { Key = 3 } })
                items.Add(item);
            // A fresh Item with Key 3 removes the stored one, since only the hash code is matched.
            items.Remove(new Item { Key = 3 });
            Assert.Equal(new object[] { second }, items.Cast<object>().Where(o => ((Item)o).Key == 1));
            // After the round trip two items remain, with Keys 1 and 2.
            Assert.Equal(new[] { 1, 2 }, RoundTrip(items).Cast<Item>().Select(o => o.Key).OrderBy(k => k));
        }

        /// <summary>
        /// XmlUtil reads back what it writes, a rewritten attribute with its new value; an unknown type reads as
        /// string; a non-integer value or a missing or empty element gives false.
        /// </summary>
        [Fact]
        public void XmlUtilReadsBackWhatItWrites()
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.AppendChild(doc.CreateElement("n"));
            XmlUtil.AddAttribute(node, "i", 1);
            // Writing "i" again replaces its value, so the node ends with four attributes: i, s, t
            // and u.
            XmlUtil.AddAttribute(node, "i", 7);
            XmlUtil.AddAttribute(node, "s", "x1");
            XmlUtil.AddAttribute(node, "t", typeof(int));
            // "No.T" names no loadable type, so it reads back as typeof(string).
            XmlUtil.AddAttribute(node, "u", "No.T");
            XmlUtil.AddElement(node, "c", "text");
            XmlUtil.AddElement(node, "e");
            int i = 0, j = 5;
            string s = null, c = null;
            System.Type t = null, u = null;
            Assert.True(XmlUtil.GetAttributeValue(node, "i", ref i) && XmlUtil.GetAttributeValue(node, "s", ref s)
                && XmlUtil.GetAttributeValue(node, "t", ref t) && XmlUtil.GetAttributeValue(node, "u", ref u)
                && XmlUtil.GetChildNodeValue(node, "c", ref c));
            Assert.Equal(new object[] { 4, 7, "x1", typeof(int), typeof(string), "text" }, new object[] { node.Attributes.Count, i, s, t, u, c });
            // "x1" is not an integer, "none" is missing and "e" is empty; each read returns false.
            Assert.False(XmlUtil.GetAttributeValue(node, "s", ref j) || XmlUtil.GetChildNodeValue(node, "none", ref c)
                || XmlUtil.GetChildNodeValue(node, "e", ref c));
            // Failed reads leave the ref values alone: j keeps 5 and c keeps "text".
            Assert.True(j == 5 && c == "text");
        }

        /// <summary>
        /// A column header gives its ExListView; cell edit arguments name the cell.
        /// </summary>
        [Fact]
        public void ListViewCellEditingKnowsItsPlace()
        {
            using (ExListView list = new ExListView())
            {
                ExColumnHeader header = new ExColumnHeader();
                list.Columns.Add(header);
                // Adding the header to Columns links it to its list view.
                Assert.Same(list, header.ListView);
            }
            // The constructor takes row, column and then label.
            ListViewCellEditEventArgs e = new ListViewCellEditEventArgs(3, 2, "new");
            Assert.Equal(new object[] { 3, 2, "new" }, new object[] { e.RowIndex, e.ColumnIndex, e.Label });
        }
    }
}
