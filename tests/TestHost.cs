// Shared set-up of the tests: the module started as the host starts it, and drawings made with the host
// stand-in. The tests share the host's singletons, so they don't run in parallel.
using System;
using System.IO;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Runtime;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TestHost
    {
        public const string PriceProperty = "BlockReferenceAttribute.PRICE";

        private static IExtensionApplication s_module;

        /// <summary>
        /// Loads the module once, through its ExtensionApplication attribute, as the host does.
        /// </summary>
        public static void Start()
        {
            if (s_module == null)
                s_module = ExtensionLoader.Load(typeof(DxApplication).Assembly.Location);
        }

        /// <summary>
        /// A new empty folder under root, by default the temporary folder; its name is upper case.
        /// </summary>
        public static string Folder(string root = null)
        {
            string folder = Path.Combine(root ?? Path.GetTempPath(), Guid.NewGuid().ToString("N").ToUpper());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A drawing with the blocks DOOR (attribute PRICE) and WINDOW, and in model space a DOOR
        /// reference for each price and one WINDOW reference; saved to path unless it is null.
        /// </summary>
        public static Database Drawing(string path, params string[] prices)
        {
            Database db = new Database(true, false);
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                ObjectId door = AddBlock(trans, db, "DOOR", "PRICE");
                ObjectId window = AddBlock(trans, db, "WINDOW");
                foreach (string price in prices)
                    Insert(trans, db, door, "PRICE", price);
                Insert(trans, db, window);
                trans.Commit();
            }
            if (path != null)
                db.SaveAs(path);
            return db;
        }

        /// <summary>
        /// A block with an attribute definition for each tag.
        /// </summary>
        public static ObjectId AddBlock(Transaction trans, Database db, string name, params string[] tags)
        {
            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForWrite);
            BlockTableRecord btr = new BlockTableRecord();
            btr.Name = name;
            ObjectId id = bt.Add(btr);
            foreach (string tag in tags)
            {
                AttributeDefinition def = new AttributeDefinition();
                def.Tag = tag;
                btr.AppendEntity(def);
            }
            return id;
        }

        /// <summary>
        /// A model space reference of the block, with attributes given as tag, text, tag, text...
        /// </summary>
        public static BlockReference Insert(Transaction trans, Database db, ObjectId block, params string[] tagsAndTexts)
        {
            BlockTableRecord ms = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            BlockReference br = new BlockReference(block);
            ms.AppendEntity(br);
            for (int i = 0; i + 1 < tagsAndTexts.Length; i += 2)
            {
                AttributeReference att = new AttributeReference();
                att.Tag = tagsAndTexts[i];
                att.TextString = tagsAndTexts[i + 1];
                br.AttributeCollection.AppendAttribute(att);
            }
            return br;
        }

        /// <summary>
        /// Settings that extract the DOOR references of the files, with their PRICE and object type.
        /// </summary>
        public static DxExtractionSettings Settings(params string[] files)
        {
            DxExtractionSettings settings = new DxExtractionSettings();
            foreach (string file in files)
            {
                DxFileReference fr = new DxFileReference();
                fr.Set(null, file);
                settings.DrawingList.Files.Add(fr);
            }
            settings.Objects.Add(BlockReferenceTypeDescriptor.GetKeyName("DOOR"));
            settings.Properties.Add(PriceProperty);
            settings.Properties.Add("AcDxObjectTypeName");
            return settings;
        }

        /// <summary>
        /// The rows of a first extraction with the settings, as their tracking table.
        /// </summary>
        public static System.Data.DataTable Extract(IDxExtractionSettings settings)
        {
            using (DrawingDataSet dataSet = new DrawingDataSet(new Template(settings)))
            {
                dataSet.Extract(true);
                return dataSet.DataReport.BuildChangeTrackingTable();
            }
        }

        /// <summary>
        /// Adds to model space a data extraction table with the settings as its template, notification
        /// enabled and active, the tracking table taken from a first extraction; saved to the drawing's
        /// file when it has one.
        /// </summary>
        public static ObjectId AddDxTable(Database db, DxExtractionSettings settings)
        {
            settings.TrackingTable = Extract(settings);
            ObjectId id;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord ms = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                id = ms.AppendEntity(new Table());
                trans.Commit();
            }
            DxTableWrapper table = DxTableWrapper.Create(id);
            table.Template = new Template(settings);
            table.IsNotificationEnabled = true;
            table.IsNotificationActive = true;
            table.SaveDxData(DxTableWrapper.DxTableSaveOptions.dxSaveAll);
            if (db.Filename.Length > 0)
                db.SaveAs(db.Filename);
            return id;
        }

        /// <summary>
        /// Sets the price of the first DOOR reference, the first block reference in model space.
        /// </summary>
        public static void SetPrice(Database db, string price)
        {
            BlockReference door = null;
            using (Transaction t = db.TransactionManager.StartTransaction())
                foreach (ObjectId id in (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    door = door ?? t.GetObject(id, OpenMode.ForRead, true) as BlockReference;
            SetAttribute(door, price);
        }

        /// <summary>
        /// Sets the text of the block reference's first attribute, in a committed transaction.
        /// </summary>
        public static void SetAttribute(BlockReference br, string text)
        {
            using (Transaction trans = br.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    ((AttributeReference)trans.GetObject(id, OpenMode.ForWrite)).TextString = text;
                    break;
                }
                trans.Commit();
            }
        }
    }
}
