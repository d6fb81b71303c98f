// The example host: the CAD host's part and no more, in a console. It opens the drawings named on the
// command line, loads the data extraction module as the host does, applies the attribute edits given as
// TAG=VALUE, runs the host's idle step, prints what the module reports and closes the drawings.
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DataExtraction;
using Autodesk.AutoCAD.Runtime;

class Program
{
    static void Main(string[] args)
    {
        IExtensionApplication module = ExtensionLoader.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcDx.dll"));
        DxApplication.App().DocChanged += (sender, e) => Console.WriteLine("DocChanged: " + ((DxDocument)sender).Document.Name);
        DxApplication.App().DocClosing += (sender, e) => Console.WriteLine("DocClosing: " + ((DxDocument)sender).Document.Name);

        foreach (string arg in args)
            if (!arg.Contains("="))
                Application.DocumentManager.Open(arg);

        foreach (string arg in args)
            if (arg.Contains("="))
                foreach (Document doc in Application.DocumentManager)
                    SetAttributes(doc, arg.Substring(0, arg.IndexOf('=')), arg.Substring(arg.IndexOf('=') + 1));

        Application.RunIdle();

        foreach (Document doc in Application.DocumentManager)
        {
            DxDocument dxdoc = DxApplication.App().GetDocData(doc, false);
            Console.WriteLine("Drawing: " + doc.Name + (dxdoc.HasTables ? "" : " (no data extraction tables)"));
            using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                {
                    DxTableMonitor monitor = dxdoc.LookupTableMonitor(id);
                    if (monitor != null)
                        Console.WriteLine("  table " + id.Handle + ": " + (monitor.IsDeleted ? "deleted" : monitor.Enabled ? "monitored" :
                            monitor.PartiallyEnabled ? "partially monitored" : "not monitored") + (monitor.IsDirty ? ", dirty" : ", up to date"));
                }
            }
        }

        while (Application.DocumentManager.Count > 0)
            Application.DocumentManager.MdiActiveDocument.CloseAndDiscard();
        module.Terminate();
    }

    /// <summary>
    /// Sets the text of the model space attributes with the tag, in one transaction.
    /// </summary>
    static void SetAttributes(Document doc, string tag, string value)
    {
        using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)trans.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
            {
                BlockReference br = trans.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br == null)
                    continue;
                foreach (ObjectId attId in br.AttributeCollection)
                {
                    AttributeReference att = (AttributeReference)trans.GetObject(attId, OpenMode.ForRead);
                    if (att.Tag == tag)
                    {
                        att.UpgradeOpen();
                        att.TextString = value;
                    }
                }
            }
            trans.Commit();
        }
    }
}
