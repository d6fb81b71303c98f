using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using Autodesk.AutoCAD.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
	public interface IDxDrawingDataExtractor
	{
		IDxExtractionSettings Settings
		{
			get;
		}
	}

	/// <summary>
	/// Extracts from a drawing one row for each model space object whose type the settings
	/// include: its Handle, its Id and, as text, the value of each property the settings name.
	/// </summary>
	public class DxDrawingDataExtractor : IDxDrawingDataExtractor
	{
		private const string kTableName = "DrawingData";
		private const string kObjectTypeProperty = "AcDxObjectTypeGlobalName";

		private IDxExtractionSettings m_settings;

		/// <summary>
		/// Without settings; ExtractDataFromFile reads its own from the stream it is given.
		/// </summary>
		public DxDrawingDataExtractor()
		{
		}

		public DxDrawingDataExtractor(IDxExtractionSettings settings)
		{
			m_settings = settings;
		}

		public IDxExtractionSettings Settings
		{
			get { return m_settings; }
		}

		/// <summary>
		/// Extracts from the file, even when the drawing is open, with the settings read from
		/// stream, writes the rows to s as DataTable XML with its schema, rewound, and lists the
		/// drawing's xref files: at their saved path when that file exists, else by name in folder.
		/// </summary>
		public void ExtractDataFromFile(out Stream s, string filename, Stream stream, out ArrayList xrefFiles, string folder)
		{
			DxDrawingDataExtractor extractor = new DxDrawingDataExtractor(DxExtractionSettings.LoadFromStream(stream, null));
			DataTable table = extractor.CreateTable();
			xrefFiles = new ArrayList();
			extractor.ExtractDataFromDrawing(filename, false, table, xrefFiles, folder);

			s = new MemoryStream();
			table.WriteXml(s, XmlWriteMode.WriteSchema);
			s.Seek(0, SeekOrigin.Begin);
		}

		/// <summary>
		/// An empty table with the columns Handle, Id and one per property name, all of them
		/// strings so that the table round-trips through XML.
		/// </summary>
		internal DataTable CreateTable()
		{
			DataTable table = new DataTable(kTableName);
			table.Columns.Add(DrawingDataSet.Schema.ColumnNames.Handle, typeof(string));
			table.Columns.Add(DrawingDataSet.Schema.ColumnNames.Id, typeof(string));
			foreach (string name in m_settings.Properties)
				table.Columns.Add(name, typeof(string));
			return table;
		}

		/// <summary>
		/// Adds the drawing's rows to table: with bOpenDrawing, from the open document's database
		/// when the drawing is open, so unsaved edits show, else from its file, which must exist.
		/// Adds the xref files to xrefFiles unless it is null.
		/// </summary>
		internal void ExtractDataFromDrawing(string filename, bool bOpenDrawing, DataTable table, ArrayList xrefFiles, string folder)
		{
			Database db = bOpenDrawing ? Util.GetOpenDrawings()[Path.GetFullPath(filename).ToLower()] as Database : null;
			bool bOpen = db != null;
			if (!bOpen)
			{
				db = new Database(false, true);
				db.ReadDwgFile(filename);
			}
			try
			{
				ExtractData(db, table);
				if (xrefFiles != null)
					GetXrefFiles(db, xrefFiles, folder);
			}
			finally
			{
				if (!bOpen)
					db.Dispose();
			}
		}

		private void ExtractData(Database db, DataTable table)
		{
			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
			{
				BlockTableRecord ms = (BlockTableRecord)trans.GetObject(Util.ModelSpaceId(db));
				foreach (ObjectId id in ms)
				{
					if (id.IsErased)
						continue;
					DBObject obj = trans.GetObject(id);
					PropertyDescriptorCollection pdc = TypeManager.Instance[obj.GetType()].GetProperties(obj);
					PropertyDescriptor typePd = pdc.Find(kObjectTypeProperty, false);
					if (typePd == null || !Util.ExistsInStringArray(m_settings.Objects, typePd.GetValue(obj).ToString()))
						continue;

					DataRow row = table.NewRow();
					row[DrawingDataSet.Schema.ColumnNames.Handle] = obj.Handle.ToString();
					row[DrawingDataSet.Schema.ColumnNames.Id] = obj.ObjectId.ToString();
					foreach (string name in m_settings.Properties)
					{
						PropertyDescriptor pd = pdc.Find(name, false);
						object value = pd == null ? null : pd.GetValue(obj);
						row[name] = value == null ? (object)DBNull.Value : value.ToString();
					}
					table.Rows.Add(row);
				}
			}
		}

		private static void GetXrefFiles(Database db, ArrayList xrefFiles, string folder)
		{
			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(db))
			{
				BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId);
				foreach (ObjectId id in bt)
				{
					BlockTableRecord btr = (BlockTableRecord)trans.GetObject(id);
					if (!btr.IsFromExternalReference)
						continue;
					if (File.Exists(btr.PathName))
						xrefFiles.Add(btr.PathName);
					else
						xrefFiles.Add(Path.Combine(folder, Path.GetFileName(btr.PathName)));
				}
			}
		}
	}
}
