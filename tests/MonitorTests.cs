using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Xunit;

namespace Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// Opening a drawing that holds a data extraction table monitors the table, up to date.
        /// </summary>
        [Fact]
        public void OpeningMonitorsTheTable()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                Assert.True(monitor.Enabled);
                Assert.False(monitor.IsDirty);
                Assert.True(dxdoc.HasTables);
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// At opening, a table with notification disabled is left out, and one whose drawing changed
        /// since its last extraction is flagged at once.
        /// </summary>
        [Fact]
        public void OpeningChecksEachTable()
        {
            TestHost.Start();
            string a = Path.Combine(TestHost.Folder(), "A.dwg");
            Database db = TestHost.Drawing(a, "100");
            Handle dx = TestHost.AddDxTable(db, TestHost.Settings(a)).Handle;
            ObjectId disabled = TestHost.AddDxTable(db, TestHost.Settings(a));
            DxTableWrapper w = DxTableWrapper.Create(disabled);
            w.IsNotificationEnabled = false;
            w.SaveDxData(DxTableWrapper.DxTableSaveOptions.dxSaveHeader);
            TestHost.SetPrice(db, "7");
            db.SaveAs(a);

            Document doc = Open(a, dx, out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                Assert.True(monitor.IsDirty);
                Assert.Null(dxdoc.LookupTableMonitor(doc.Database.GetObjectId(false, disabled.Handle, 0)));
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// An edit of a source block marks the table dirty, saves that in the drawing and raises
        /// DocChanged; IsDirty(false) counts the table only with AutoUpdate off.
        /// </summary>
        [Fact]
        public void AnEditMarksTheTableDirty()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor);
            int changed = 0;
            DxDocumentChangedEventHandler handler = (s, e) => changed += s == dxdoc ? 1 : 0;
            DxApplication.App().DocChanged += handler;
            try
            {
                TestHost.SetPrice(doc.Database, "7");
                Assert.True(DxTableWrapper.Create(monitor.Table).IsDirty);
                Assert.NotEqual(0, changed);
                Assert.Equal(new object[] { monitor }, dxdoc.DirtyList(true).ToArray());
                Assert.True(dxdoc.IsDirty(false));

                monitor.DxTable.AutoUpdate = true;
                monitor.DxTable.SaveDxData(DxTableWrapper.DxTableSaveOptions.dxSaveHeader);
                Assert.False(dxdoc.IsDirty(false));
            }
            finally
            {
                DxApplication.App().DocChanged -= handler;
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// The table is dirty exactly while the extracted data differ from its tracking table: an
        /// edit to the same value leaves it clean, and putting the price back clears the saved flag.
        /// </summary>
        [Fact]
        public void DirtyFollowsTheExtractedData()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                TestHost.SetPrice(doc.Database, "100");
                Assert.False(monitor.IsDirty);
                TestHost.SetPrice(doc.Database, "7");
                Assert.True(monitor.IsDirty);
                TestHost.SetPrice(doc.Database, "100");
                Assert.False(monitor.IsDirty);
                Assert.False(DxTableWrapper.Create(monitor.Table).IsDirty);
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// With notification inactive, edits and refreshes leave the table clean and a dirty table is
        /// left out of DirtyList; RefreshTableMonitors after making it active extracts again.
        /// </summary>
        [Fact]
        public void InactiveNotificationLeavesTheTableClean()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                monitor.DxTable.IsNotificationActive = false;
                monitor.DxTable.SaveDxData(DxTableWrapper.DxTableSaveOptions.dxSaveHeader);
                TestHost.SetPrice(doc.Database, "7");
                dxdoc.RefreshTableMonitors();
                Assert.False(monitor.IsDirty);

                // In memory only: saving would itself set off an extraction.
                monitor.DxTable.IsNotificationActive = true;
                dxdoc.RefreshTableMonitors();
                Assert.True(monitor.IsDirty);
                monitor.DxTable.IsNotificationActive = false;
                Assert.Empty(dxdoc.DirtyList(true));
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// A table listing only other drawings is partially enabled: edits of its own drawing don't
        /// flag it, but a refresh extracts it and its dirty state counts.
        /// </summary>
        [Fact]
        public void ATableOfOtherDrawingsIsPartiallyEnabled()
        {
            string folder = TestHost.Folder(), a = Path.Combine(folder, "A.dwg"), b = Path.Combine(folder, "B.dwg");
            TestHost.Drawing(b, "5");
            Document doc = Open(a, MakeDx(a, b), out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                Assert.True(monitor.PartiallyEnabled);
                Assert.False(monitor.Enabled);
                TestHost.SetPrice(doc.Database, "7");
                Assert.False(monitor.IsDirty);

                TestHost.Drawing(b, "6");
                dxdoc.RefreshTableMonitors();
                Assert.Equal(new object[] { monitor }, dxdoc.DirtyList(true).ToArray());
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// Erasing the table marks its monitor deleted, which ignores edits; undoing the erase
        /// restores it and extracts again.
        /// </summary>
        [Fact]
        public void ErasingAndRestoringTheTable()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor);
            try
            {
                Erase(doc.Database, monitor.Table, true);
                Assert.True(monitor.IsDeleted);
                Assert.False(dxdoc.HasTables);
                TestHost.SetPrice(doc.Database, "7");
                Assert.False(monitor.IsDirty);

                Erase(doc.Database, monitor.Table, false);
                Assert.False(monitor.IsDeleted);
                Assert.True(dxdoc.HasTables);
                Assert.True(monitor.IsDirty);

                // The watcher rebuilt while the table is erased still watches it.
                Erase(doc.Database, monitor.Table, true);
                dxdoc.Reset();
                TestHost.SetPrice(doc.Database, "100");
                Erase(doc.Database, monitor.Table, false);
                Assert.True(dxdoc.HasTables);
                Assert.False(monitor.IsDirty);
            }
            finally
            {
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// TableListModified picks up a table added to the open drawing and watches it; Add and Remove
        /// raise DocChanged once, and not again for a monitor already added or removed.
        /// </summary>
        [Fact]
        public void TheMonitorListFollowsTheDrawing()
        {
            Document doc = OpenDx(out DxDocument dxdoc, out _);
            int changed = 0;
            DxDocumentChangedEventHandler handler = (s, e) => changed += s == dxdoc ? 1 : 0;
            DxApplication.App().DocChanged += handler;
            try
            {
                ObjectId added = TestHost.AddDxTable(doc.Database, TestHost.Settings(doc.Name));
                Assert.Null(dxdoc.LookupTableMonitor(added));
                dxdoc.TableListModified();
                DxTableMonitor monitor = dxdoc.LookupTableMonitor(added);
                Assert.True(monitor.Enabled);
                Erase(doc.Database, added, true);
                Assert.True(monitor.IsDeleted);

                changed = 0;
                dxdoc.Remove(monitor);
                dxdoc.Remove(monitor);
                Assert.Equal(1, changed);
                Assert.Null(dxdoc.LookupTableMonitor(added));
                dxdoc.Add(monitor);
                dxdoc.Add(monitor);
                Assert.Equal(2, changed);
                Assert.Same(monitor, dxdoc.LookupTableMonitor(added));
            }
            finally
            {
                DxApplication.App().DocChanged -= handler;
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// An extraction that fails on a missing drawing stays pending, and the host's idle step
        /// retries it until the drawing is back; then nothing is pending and idle steps do nothing.
        /// </summary>
        [Fact]
        public void AFailedExtractionIsRetriedWhenIdle()
        {
            Document doc = OpenWithMissingDrawing(out string b, out DxDocument dxdoc, out DxTableMonitor monitor);
            int changed = 0;
            DxDocumentChangedEventHandler handler = (s, e) => changed += s == dxdoc ? 1 : 0;
            DxApplication.App().DocChanged += handler;
            try
            {
                Assert.Equal(1, dxdoc.PendingExtractions);
                TextWriter error = Console.Error;
                StringWriter asserts = new StringWriter();
                Console.SetError(asserts);
                try
                {
                    Application.RunIdle();
                }
                finally
                {
                    Console.SetError(error);
                }
                Assert.Equal(1, dxdoc.PendingExtractions);
                Assert.DoesNotContain("Unexpected return value", asserts.ToString());

                TestHost.Drawing(b, "6");
                Application.RunIdle();
                Assert.Equal(0, dxdoc.PendingExtractions);
                Assert.True(monitor.IsDirty);
                Assert.Equal(1, changed);
                Application.RunIdle();
                Assert.Equal(1, changed);
            }
            finally
            {
                DxApplication.App().DocChanged -= handler;
                doc.CloseAndDiscard();
            }
        }

        /// <summary>
        /// Closing a drawing whose extraction is still pending leaves no timer on it.
        /// </summary>
        [Fact]
        public void ClosingDropsThePendingTimer()
        {
            Document doc = OpenWithMissingDrawing(out _, out _, out _);
            Assert.Single(doc.m_timers);
            doc.CloseAndDiscard();
            Assert.Empty(doc.m_timers);
        }

        /// <summary>
        /// Each drawing opened gets its data; activating one raises DocChanged once, closing it raises
        /// DocClosing and drops its data; IsDocOpen and CurrentDocument follow.
        /// </summary>
        [Fact]
        public void TheApplicationTracksDocuments()
        {
            TestHost.Start();
            string folder = TestHost.Folder(), a = Path.Combine(folder, "A.dwg"), b = Path.Combine(folder, "B.dwg");
            TestHost.Drawing(a);
            TestHost.Drawing(b);
            Document docA = Application.DocumentManager.Open(a), docB = Application.DocumentManager.Open(b);
            DxApplication app = DxApplication.App();
            DxDocument dxA = app.GetDocData(docA, false);
            List<object> changed = new List<object>(), closing = new List<object>();
            DxDocumentChangedEventHandler onChanged = (s, e) => changed.Add(s), onClosing = (s, e) => closing.Add(s);
            app.DocChanged += onChanged;
            app.DocClosing += onClosing;
            try
            {
                Assert.NotNull(dxA);
                Assert.Same(app.GetDocData(docB, false), DxApplication.CurrentDocument());
                app.Enabled = true; // already on: must not hook the document events twice
                Application.DocumentManager.MdiActiveDocument = docA;
                Assert.Equal(new object[] { dxA }, changed);
                Assert.Same(dxA, DxApplication.CurrentDocument());
                Assert.True(app.IsDocOpen(docA));

                docA.CloseAndDiscard();
                Assert.Equal(new object[] { dxA }, closing);
                Assert.Null(app.GetDocData(docA, false));
                Assert.False(app.IsDocOpen(docA));
            }
            finally
            {
                app.DocChanged -= onChanged;
                app.DocClosing -= onClosing;
                docA.CloseAndDiscard();
                docB.CloseAndDiscard();
            }
        }

        /// <summary>
        /// A drawing whose creation is cancelled keeps no data, even data made while it was created.
        /// </summary>
        [Fact]
        public void ACancelledCreationLeavesNoData()
        {
            TestHost.Start();
            string c = Path.Combine(TestHost.Folder(), "C.dwg");
            File.WriteAllText(c, "not a drawing");
            Document cancelled = null;
            DocumentCollectionEventHandler handler = (s, e) => DxApplication.App().GetDocData(cancelled = e.Document);
            Application.DocumentManager.DocumentCreationCanceled += handler;
            // Hooked again, the module handles the event after this handler, which makes data.
            DxApplication.App().Enabled = false;
            DxApplication.App().Enabled = true;
            try
            {
                Assert.Null(Application.DocumentManager.Open(c));
                Assert.NotNull(cancelled);
                Assert.Null(DxApplication.App().GetDocData(cancelled, false));
            }
            finally
            {
                Application.DocumentManager.DocumentCreationCanceled -= handler;
            }
        }

        /// <summary>
        /// Starts the module; a drawing with DOOR prices 100 and 250 and a table listing the files.
        /// </summary>
        private static Handle MakeDx(string path, params string[] files)
        {
            TestHost.Start();
            return TestHost.AddDxTable(TestHost.Drawing(path, "100", "250"), TestHost.Settings(files)).Handle;
        }

        /// <summary>
        /// Makes and opens a drawing whose table lists the drawing itself.
        /// </summary>
        private static Document OpenDx(out DxDocument dxdoc, out DxTableMonitor monitor)
        {
            string a = Path.Combine(TestHost.Folder(), "A.dwg");
            return Open(a, MakeDx(a, a), out dxdoc, out monitor);
        }

        /// <summary>
        /// Opens a drawing whose table lists itself and B.dwg, which is moved away after the first
        /// extraction, so that the extraction at opening fails and stays pending.
        /// </summary>
        private static Document OpenWithMissingDrawing(out string b, out DxDocument dxdoc, out DxTableMonitor monitor)
        {
            string folder = TestHost.Folder(), a = Path.Combine(folder, "A.dwg");
            b = Path.Combine(folder, "B.dwg");
            TestHost.Drawing(b, "5");
            Handle table = MakeDx(a, a, b);
            File.Move(b, b + ".away");
            return Open(a, table, out dxdoc, out monitor);
        }

        /// <summary>
        /// Opens the drawing, with its data and the monitor of its table.
        /// </summary>
        private static Document Open(string path, Handle table, out DxDocument dxdoc, out DxTableMonitor monitor)
        {
            Document doc = Application.DocumentManager.Open(path);
            dxdoc = DxApplication.App().GetDocData(doc, false);
            monitor = dxdoc.LookupTableMonitor(doc.Database.GetObjectId(false, table, 0));
            return doc;
        }

        /// <summary>
        /// Erases the object, or with erasing false undoes its erasure, in a committed transaction.
        /// </summary>
        private static void Erase(Database db, ObjectId id, bool erasing)
        {
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                t.GetObject(id, OpenMode.ForWrite, true).Erase(erasing);
                t.Commit();
            }
        }
    }
}
