using System;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The extraction data kept on a table: its template and its notification flags, in an xrecord
	/// of the table's extension dictionary. A table that holds this xrecord is a data extraction
	/// table.
	/// </summary>
	public class DxTableWrapper
	{
		public enum DxTableSaveOptions
		{
			dxSaveHeader,	// the flags
			dxSaveAll		// the flags and the template
		}

		private const int kNotificationEnabled = 1, kNotificationActive = 2, kAutoUpdate = 4, kDirty = 8;

		private ObjectId m_tableId;
		private Template m_template;
		private bool m_bNotificationEnabled, m_bNotificationActive, m_bAutoUpdate, m_bDirty;

		protected DxTableWrapper(ObjectId tableId)
		{
			m_tableId = tableId;
			ReadDxData();
		}

		/// <summary>
		/// Returns null for an id that is no valid table. A table without extraction data gets a
		/// wrapper with no template and all flags off.
		/// </summary>
		public static DxTableWrapper Create(ObjectId tableId)
		{
			if (!Util.IsValidObjectId(tableId))
				return null;

			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(tableId.Database))
			{
				if (!(trans.GetObject(tableId) is Table))
					return null;
			}
			return new DxTableWrapper(tableId);
		}

		public static bool IsDxTable(ObjectId id)
		{
			if (!Util.IsValidObjectId(id))
				return false;

			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(id.Database))
			{
				return !GetDataId(trans, id).IsNull;
			}
		}

		public ObjectId Table
		{
			get { return m_tableId; }
		}

		public Template Template
		{
			get { return m_template; }
			set { m_template = value; }
		}

		public bool IsNotificationEnabled
		{
			get { return m_bNotificationEnabled; }
			set { m_bNotificationEnabled = value; }
		}

		public bool IsNotificationActive
		{
			get { return m_bNotificationActive; }
			set { m_bNotificationActive = value; }
		}

		public bool AutoUpdate
		{
			get { return m_bAutoUpdate; }
			set { m_bAutoUpdate = value; }
		}

		public bool IsDirty
		{
			get { return m_bDirty; }
			set { m_bDirty = value; }
		}

		/// <summary>
		/// Reads the flags and the template from the table's xrecord.
		/// </summary>
		public void ReadDxData()
		{
			using (ReadOnlyTransaction trans = new ReadOnlyTransaction(m_tableId.Database))
			{
				ObjectId dataId = GetDataId(trans, m_tableId);
				if (dataId.IsNull)
					return;

				TypedValue[] data = ((Xrecord)trans.GetObject(dataId)).Data.AsArray();
				int flags = Convert.ToInt32(data[0].Value);
				m_bNotificationEnabled = (flags & kNotificationEnabled) != 0;
				m_bNotificationActive = (flags & kNotificationActive) != 0;
				m_bAutoUpdate = (flags & kAutoUpdate) != 0;
				m_bDirty = (flags & kDirty) != 0;
				if (data.Length > 1)
					m_template = Template.FromByteArray(Encoding.UTF8.GetBytes((string)data[1].Value));
			}
		}

		/// <summary>
		/// Writes the flags, and with dxSaveAll the template too, into the table's xrecord, making
		/// the extension dictionary and the xrecord when the table has none.
		/// </summary>
		public void SaveDxData(DxTableSaveOptions options)
		{
			Database db = m_tableId.Database;
			using (Transaction trans = db.TransactionManager.StartTransaction())
			{
				DBObject table = trans.GetObject(m_tableId, OpenMode.ForRead);
				if (table.ExtensionDictionary.IsNull)
				{
					table.UpgradeOpen();
					table.CreateExtensionDictionary();
				}

				DBDictionary dict = (DBDictionary)trans.GetObject(table.ExtensionDictionary, OpenMode.ForRead);
				Xrecord xr;
				if (dict.Contains(m_strDataName))
				{
					xr = (Xrecord)trans.GetObject(dict.GetAt(m_strDataName), OpenMode.ForWrite);
				}
				else
				{
					dict.UpgradeOpen();
					xr = new Xrecord();
					dict.SetAt(m_strDataName, xr);
					trans.AddNewlyCreatedDBObject(xr, true);
				}

				int flags = (m_bNotificationEnabled ? kNotificationEnabled : 0) |
					(m_bNotificationActive ? kNotificationActive : 0) |
					(m_bAutoUpdate ? kAutoUpdate : 0) | (m_bDirty ? kDirty : 0);
				ResultBuffer rb = new ResultBuffer(new TypedValue((int)DxfCode.Int16, (short)flags));
				if (options == DxTableSaveOptions.dxSaveAll)
					rb.Add(new TypedValue((int)DxfCode.Text, Encoding.UTF8.GetString(m_template.ToByteArray())));
				else if (xr.Data != null && xr.Data.AsArray().Length > 1)
					rb.Add(xr.Data.AsArray()[1]);
				xr.Data = rb;

				trans.Commit();
			}
		}

		/// <summary>
		/// The block records whose changes the table's data comes from: the model space of the
		/// table's drawing when the template's drawing list holds that drawing, else none.
		/// </summary>
		public ObjectIdCollection GetLocalBlockRecordIds()
		{
			ObjectIdCollection ids = new ObjectIdCollection();
			Database db = m_tableId.Database;
			string filename = Util.GetDatabaseFilename(db);
			DxDrawingList list = m_template.ExtractSettings.DrawingList;

			bool bListed = false;
			foreach (IDxFileReference file in list.Files)
				bListed |= Utils.AreFilesSame(file.ToString(), filename);
			foreach (IDxFolder folder in list.Folders)
				bListed |= Utils.AreFilesSame(folder.Folder.ToString(), Path.GetDirectoryName(filename));

			if (bListed)
				ids.Add(Util.ModelSpaceId(db));
			return ids;
		}

		/// <summary>
		/// The id of the table's extraction xrecord, or ObjectId.Null.
		/// </summary>
		private static ObjectId GetDataId(ReadOnlyTransaction trans, ObjectId tableId)
		{
			Table table = trans.GetObject(tableId, true) as Table;
			if (table == null || table.ExtensionDictionary.IsNull)
				return ObjectId.Null;

			DBDictionary dict = (DBDictionary)trans.GetObject(table.ExtensionDictionary);
			return dict.Contains(m_strDataName) ? dict.GetAt(m_strDataName) : ObjectId.Null;
		}

		protected static string m_strDataName = "ACAD_DXDATA";
	}
}
