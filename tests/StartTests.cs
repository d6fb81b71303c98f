/*
 * Covers the module as a host process loads it, and the property descriptors it registers for
 * drawing objects. The first test runs Example.exe under mono on a drawing that holds a data
 * extraction table and reads its console output. The others build drawings in memory and ask
 * TypeManager for a type's descriptors, checking names, values, display names, categories and unit
 * attributes. Names filters descriptors by a name prefix, and AddDynamic attaches a dynamic
 * property to a block reference so tests control its name, units, value and visibility.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using U = Autodesk.AutoCAD.DatabaseServices.DynamicBlockReferencePropertyUnitsType;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// The example host loads the module, which monitors the drawing's table and flags it after an edit.
        /// </summary>
        [Fact]
        public void ExampleHostLoadsTheModule()
        {
            string folder = TestHost.Folder();
            string drawing = Path.Combine(folder, "A.dwg");
            // AddDxTable puts a table bound to these settings into the drawing, giving the module
            // something to monitor.
            TestHost.AddDxTable(TestHost.Drawing(drawing, "100", "250"), TestHost.Settings(drawing));

            // The drawing path and PRICE=7 are passed as arguments; the asserts read what the
            // example prints on document change and closing.
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + " " + drawing + " PRICE=7");
            start.UseShellExecute = false;
            // Output is redirected so it can be read. It is read to its end before waiting, so the
            // child cannot block on a full pipe.
            start.RedirectStandardOutput = true;
            using (Process example = Process.Start(start))
            {
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("DocChanged: " + drawing, output);
                // After the edit, the table is reported as monitored and dirty.
                Assert.Contains(": monitored, dirty", output);
                Assert.Contains("DocClosing: " + drawing, output);
            }
        }

        /// <summary>
        /// A block reference gives its attributes (repeated tags numbered), its constant attributes and its shown dynamic properties.
        /// </summary>
        [Fact]
        public void BlockReferenceGivesAttributesConstantsAndDynamicProperties()
        {
            TestHost.Start();
            Database db = new Database(true, false);
            BlockReference br, other;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                ObjectId gate = TestHost.AddBlock(trans, db, "GATE", "TAG");
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(gate, OpenMode.ForWrite);
                // A constant definition on the block supplies a third TAG value, taken from the
                // definition itself.
                btr.AppendEntity(new AttributeDefinition { Tag = "TAG", TextString = "STEEL", Constant = true });
                // Two attributes share the tag TAG, with values A and B.
                br = TestHost.Insert(trans, db, gate, "TAG", "A", "TAG", "B");
                AddDynamic(br, "Width", U.Distance, 2.5, true);
                AddDynamic(br, "Turn", U.Angular, 0.5, true);
                AddDynamic(br, "Size", U.Area, 4.0, true);
                // Lock is not shown, so it gets no descriptor.
                AddDynamic(br, "Lock", U.Distance, 1.0, false);
                AddDynamic(br, "Mode", U.NoUnits, "Open", true);
                // The second reference shares the block but has only a hidden Width and a shown
                // Size.
                other = TestHost.Insert(trans, db, gate);
                AddDynamic(other, "Width", U.Distance, 7.0, false);
                AddDynamic(other, "Size", U.Area, 9.0, true);
                trans.Commit();
            }

            PropertyDescriptorCollection props = TypeManager.Instance[typeof(BlockReference)].GetProperties(br);
            string a = "BlockReferenceAttribute.", d = "BlockReferenceDynamicProperty.";
            // Repeated tags are numbered in order, the two attributes first and then the constant:
            // TAG, TAG(1), TAG(2).
            Assert.Equal(new[] { a + "TAG", a + "TAG(1)", a + "TAG(2)", d + "Width", d + "Turn", d + "Size", d + "Mode" },
                Names(props, "BlockReference"));
            Assert.Equal("A", props[a + "TAG"].GetValue(br));
            Assert.Equal("B", props[a + "TAG(1)"].GetValue(br));
            Assert.Equal("STEEL", props[a + "TAG(2)"].GetValue(br));
            // The display name leaves out the prefix.
            Assert.Equal("TAG(1)", props[a + "TAG(1)"].DisplayName);
            Assert.Equal("Attribute", props[a + "TAG"].Category);

            PropertyDescriptor size = props[d + "Size"];
            Assert.Equal(4.0, size.GetValue(br));
            Assert.Equal("Open", props[d + "Mode"].GetValue(br));
            Assert.Equal("Dynamic", size.Category);
            foreach (string name in new[] { "Width", "Turn", "Size" })
                Assert.Equal(typeof(double), props[d + name].PropertyType);
            // Width, Turn and Size give distance, angle not transformed and area; the text
            // property Mode gives unitless.
            Assert.Equal(new[] { UnitType.Distance, UnitType.AngleNotTransformed, UnitType.Area, UnitType.Unitless },
                props.Cast<PropertyDescriptor>().SelectMany(pd => pd.Attributes.OfType<UnitTypeAttribute>()).Select(u => u.UnitType).ToArray());
            // The same descriptors on a reference with fewer properties in another order: found, unless hidden there.
            Assert.Equal(9.0, size.GetValue(other));
            Assert.Null(props[d + "Width"].GetValue(other));

            // An erased attribute is skipped by the descriptor as by the provider, so the numbering lines up.
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // Only the first attribute, A, is erased.
                foreach (ObjectId id in br.AttributeCollection)
                {
                    trans.GetObject(id, OpenMode.ForWrite).Erase();
                    break;
                }
                trans.Commit();
            }
            // Descriptors fetched again after the erase map TAG to B where they gave A before.
            Assert.Equal("B", TypeManager.Instance[typeof(BlockReference)].GetProperties(br)[a + "TAG"].GetValue(br));
        }

        /// <summary>
        /// A multileader of a block content style gives its block's attributes; one of another style gives none.
        /// </summary>
        [Fact]
        public void MultileaderGivesItsBlockAttributesOnlyForBlockContent()
        {
            TestHost.Start();
            Database db = new Database(true, false);
            MLeader leader, textLeader;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // GONE is erased below, so only NUM and NAME are expected.
                ObjectId block = TestHost.AddBlock(trans, db, "BUBBLE", "NUM", "NAME", "GONE");
                DBDictionary nod = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // SetAt returns the new style's id, which becomes the leader's style.
                leader = new MLeader { MLeaderStyle = nod.SetAt("*", new MLeaderStyle { ContentType = ContentType.BlockContent }), BlockContentId = block };
                // Same block but a text content style, so it must give no attribute descriptors.
                textLeader = new MLeader { MLeaderStyle = nod.SetAt("*", new MLeaderStyle { ContentType = ContentType.MTextContent }), BlockContentId = block };
                BlockTableRecord ms = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                ms.AppendEntity(leader);
                ms.AppendEntity(textLeader);
                // The block's definitions in order: NUM, NAME, GONE.
                ObjectId[] defs = ((BlockTableRecord)trans.GetObject(block, OpenMode.ForRead)).Cast<ObjectId>().ToArray();
                leader.SetBlockAttribute(defs[0], new AttributeReference { TextString = "1" });
                // The value is the multiline text's contents with its \P code, not the single-line
                // "2".
                leader.SetBlockAttribute(defs[1], new AttributeReference { TextString = "2", MTextAttribute = new MText { Contents = "2\\P3" } });
                // An erased definition is no column.
                trans.GetObject(defs[2], OpenMode.ForWrite).Erase();
                trans.Commit();
            }

            PropertyDescriptorCollection props = TypeManager.Instance[typeof(MLeader)].GetProperties(leader);
            Assert.Equal(new[] { "MLeaderAttribute.NUM", "MLeaderAttribute.NAME" }, Names(props, "MLeader"));
            Assert.Equal("1", props["MLeaderAttribute.NUM"].GetValue(leader));
            Assert.Equal("2\\P3", props["MLeaderAttribute.NAME"].GetValue(leader));
            Assert.Equal("Attribute", props["MLeaderAttribute.NUM"].Category);
            Assert.Empty(Names(TypeManager.Instance[typeof(MLeader)].GetProperties(textLeader), "MLeader"));
        }

        /// <summary>
        /// Every entity gives its hyperlink, its object type name and its global type name, named from the resources.
        /// </summary>
        [Fact]
        public void EntitiesGiveHyperlinkTypeNameAndGlobalName()
        {
            TestHost.Start();
            Database db = new Database(true, false);
            BlockReference xref, dyn;
            // A table, a PDF underlay and a multileader check the type names of entities that are
            // not block references.
            Entity table = new Table(), pdf = new PdfReference(), leader = new MLeader();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // The type name of this reference is DOOR, the part after the |.
                xref = TestHost.Insert(trans, db, TestHost.AddBlock(trans, db, "XREF|DOOR"));
                // Two links, only the first described; the value is that description.
                xref.Hyperlinks.Add(new HyperLink { Name = "http://a", Description = "Door spec" });
                xref.Hyperlinks.Add(new HyperLink { Name = "http://b" });
                ObjectId gate = TestHost.AddBlock(trans, db, "GATE");
                // An anonymous *U1 block whose DynamicBlockTableRecord is GATE, so its type name
                // is GATE, not *U1.
                dyn = TestHost.Insert(trans, db, TestHost.AddBlock(trans, db, "*U1"));
                dyn.DynamicBlockTableRecord = gate;
                AddDynamic(dyn, "Width", U.Distance, 1.0, true);
                BlockTableRecord ms = (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (Entity e in new[] { table, pdf, leader })
                    ms.AppendEntity(e);
                trans.Commit();
            }

            PropertyDescriptorCollection props = TypeManager.Instance[typeof(BlockReference)].GetProperties(xref);
            PropertyDescriptor link = props["AcDxEntityHyperlink"];
            Assert.Equal("Door spec", link.GetValue(xref));
            // No hyperlinks gives an empty string rather than null.
            Assert.Equal("", link.GetValue(dyn));
            Assert.Equal("Hyperlink", link.DisplayName);
            Assert.Equal("General", link.Category);
            Assert.Equal("Object Type", props["AcDxObjectTypeName"].DisplayName);

            Func<Entity, string, object> value = (e, name) => TypeManager.Instance[e.GetType()].GetProperties(e)[name].GetValue(e);
            // Block references give their block name, through the dynamic record where one is set;
            // other entities give a display name.
            Assert.Equal(new object[] { "DOOR", "GATE", "PDF Underlay", "Table", "Multileader" },
                new[] { xref, dyn, pdf, table, leader }.Select(e => value(e, "AcDxObjectTypeName")));
            // Global names are the key name for block references and the full .NET type name for
            // other entities.
            Assert.Equal(new object[] { BlockReferenceTypeDescriptor.GetKeyName("XREF|DOOR"), BlockReferenceTypeDescriptor.GetKeyName("GATE"), typeof(PdfReference).FullName, typeof(Table).FullName },
                new[] { xref, dyn, pdf, table }.Select(e => value(e, "AcDxObjectTypeGlobalName")));
        }

        /// <summary>
        /// Keeps the collection's order, so asserts also check descriptor order.
        /// </summary>
        private static string[] Names(PropertyDescriptorCollection props, string prefix)
        {
            return props.Cast<PropertyDescriptor>().Select(pd => pd.Name).Where(n => n.StartsWith(prefix)).ToArray();
        }

        /// <summary>
        /// show sets whether the property is shown; hidden ones get no descriptor and read as null.
        /// </summary>
        private static void AddDynamic(BlockReference br, string name, U units, object value, bool show)
        {
            br.DynamicBlockReferencePropertyCollection.Add(new DynamicBlockReferenceProperty(name, units, value, show));
        }
    }
}
