using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
	internal interface IEnabled
	{
		bool Enabled
		{
			get;
			set;
		}
	}
	/// <summary>
	/// Manages data in a DXData Table by listening for change events in
	/// the source object. It also passes the events to the parent DxDocument, 
	/// which handles data extraction logic. Instance of this are created internally 
	/// by the product and should not be "newed" in client applications.
	/// </summary>
	/// <remarks>
	/// One table monitor tracks one DxDataTable.
	/// An instance of DxTableMonitor can have its Enabled property set to false.
	/// When disabled the extraction process will not run based on Change events
	/// occurring in the drawing. When enabled, a change to a source object
	/// triggers an extraction and the parent DxDocument is notified. The monitor
	/// is a very thin interface between the AcDxNotify and the parent DxDocument.
	/// </remarks>
	public class DxTableMonitor : IEnabled, IDisposable
	{
		/// <summary>
		/// m_bExtractionNeeded is set before ExtractData runs and cleared only when extraction
		/// finishes, so a failed extraction stays pending: later change events are ignored and the
		/// document's idle timer retries it.
		/// </summary>
		private bool m_bDeleted, m_bEnabled, m_bPartiallyEnabled, m_bExtractionNeeded;
		private DxDocument m_document;
		private DxTableWrapper m_dxTable;
		private BlockGraphDelegate m_blockGraphHandler;

		protected DxTableMonitor(ObjectId tableId, DxDocument doc)
		{
			m_dxTable = DxTableWrapper.Create(tableId);
			Internal.DebugUtil.Assert(m_dxTable != null,
				"Failed to create DxTableWrapper");

			// The delegate is held in a field so the same instance handed to native attach can be
			// passed again to detach and stays alive while native code holds it.
			m_blockGraphHandler = new BlockGraphDelegate(SourceEntityModified);
			m_document = doc;
			// A monitor starts enabled only when both the document and the table's notification
			// are active.
			Enabled = doc.Enabled && m_dxTable.IsNotificationActive;
		}

		protected DxTableMonitor(DxTableWrapper tw, DxDocument doc)
		{
			m_dxTable = tw;
			m_blockGraphHandler = new BlockGraphDelegate(SourceEntityModified);
			m_document = doc;
			Enabled = doc.Enabled && m_dxTable.IsNotificationActive;
		}

		/// <summary>
		/// Returns null instead of throwing for an invalid table id, a null document or no running
		/// DxApplication.
		/// </summary>
		public static DxTableMonitor Create(ObjectId tableId, DxDocument doc)
		{
			if (!Util.IsValidObjectId(tableId))
				return null;

			if (null == doc)
				return null;

			if (null == Autodesk.AutoCAD.DataExtraction.DxApplication.App())
				return null;

			return new DxTableMonitor(tableId, doc);
		}

		/// <summary>
		/// tw is dereferenced before any check, so it must not be null.
		/// </summary>
		public static DxTableMonitor Create(DxTableWrapper tw, DxDocument doc)
		{
			if (!Util.IsValidObjectId(tw.Table))
				return null;

			if (null == doc)
				return null;

			if (null == Autodesk.AutoCAD.DataExtraction.DxApplication.App())
				return null;

			return new DxTableMonitor(tw, doc);
		}
		
		public bool Enabled
		{
			get { return m_bEnabled; }
			set
			{
				// Attach and detach run only on a real change of state, so setting the same value
				// twice never attaches twice.
				if (m_bEnabled != value)
				{
					m_bEnabled = value;

					// The native module must be loaded before the DllImport entry points below can
					// resolve.
					if (Runtime.SystemObjects.ServiceDictionary.Contains("AcDxNotify") == false)
					{
						Runtime.SystemObjects.DynamicLinker.LoadModule("AcDxNotify.arx", false, false);
					}

					m_bPartiallyEnabled = false;  /* default*/

					if (m_bEnabled)
					{
						ObjectIdCollection collEnt = m_dxTable.GetLocalBlockRecordIds();

						// With no local block records there is nothing to watch, so the monitor
						// stays disabled and reports PartiallyEnabled instead.
						if (collEnt.Count == 0)
						{
							m_bPartiallyEnabled = true;
							m_bEnabled = false;
							// Returning here leaves m_bEnabled false, so a later Enabled = true
							// retries the attach.
							return;
						}

						acdxBlockReferenceMonitorAttach(
							m_document.Document.UnmanagedObject,
							collEnt.UnmanagedObject,
							m_blockGraphHandler);
					}
					else
					{
						acdxBlockReferenceMonitorDetach(
							m_document.Document.UnmanagedObject,
							m_blockGraphHandler);
					}
				}    
			}
		}


		public void Dispose()
		{
			// Detaches from native notifications; the monitor can be re-enabled afterwards.
			Enabled = false;
		}
		public bool IsDeleted
		{
			get { return m_bDeleted; }
			set { m_bDeleted = value; }
		}

		public bool IsDirty
		{
			get { return m_dxTable.IsDirty; }
		}
		public ObjectId Table
		{
			get { return m_dxTable.Table; }
		}
		public DxTableWrapper DxTable
		{
			get { return m_dxTable; }
			set
				{
					m_dxTable = value;
					OnChanged();
				}
		}
		public bool PartiallyEnabled
		{
			get { return m_bPartiallyEnabled; }
		}
		/// <summary>
		/// Toggles twice so an enabled monitor detaches and re-attaches with a fresh block record
		/// set, and a disabled one attaches and then detaches.
		/// </summary>
		public void Reset()
		{
			Enabled = !Enabled;
			Enabled = !Enabled;
		}

		/// <summary>
		/// Call back to parent document to respond to changes in source data.
		/// Document is trusted to respond appropriately.
		/// </summary>
		public void SourceEntityModified()
		{
			if (m_bDeleted)
				return;

			Internal.DebugUtil.Assert(m_dxTable.IsNotificationEnabled, 
				"AcDx: Unexpected notification for DX table.");
			// Notifications that arrive while the table or document suppresses them are dropped
			// without marking an extraction as pending.
			if (!m_dxTable.IsNotificationActive || !m_document.ShowNotification)
				return;

			// Extract only if no extraction is already pending
			if (!m_bExtractionNeeded)
			{
				m_bExtractionNeeded = true;
				m_document.PendingExtractions++;
				ExtractData();

				// The document is told of the change even when extraction failed.
				OnChanged();
			}
		}

		#region Manage Changed Data
		/// <remarks>We need to delegate down to unmanaged code</remarks>
		private delegate void BlockGraphDelegate();

		[System.Runtime.InteropServices.DllImport("AcDxNotify.arx", EntryPoint="acdxBlockReferenceMonitorAttach")]
		private static extern int acdxBlockReferenceMonitorAttach(IntPtr pDoc, 
			IntPtr pObjIdArray,
			BlockGraphDelegate pFunc);

		[System.Runtime.InteropServices.DllImport("AcDxNotify.arx", EntryPoint="acdxBlockReferenceMonitorDetach")]
		private static extern int acdxBlockReferenceMonitorDetach(IntPtr pDoc, 
			BlockGraphDelegate pFunc);

		#endregion

		#region Manage Extraction

			/// <summary>
			/// A table is considered "dirty," a.k.a., "needing extraction," if the data
			/// tracked the last time the table was updated does not match the data
			/// extracted with the table's current settings.
			/// 
			/// To do this, we keep a tracking table with the extraction settings. As long as
			/// the data in these tables match, the table is not marked dirty. If the 
			/// tables do not match, the table is marked dirty and saved.
			/// </summary>
		public enum ExtractionStatus
		{
			esError =-1,
			esNone = 0,
			esInterrupted,
			esFinished
		};
		/// <summary>
		/// Rows are sorted by handle and the Id column is left out, so two tables with the same
		/// data produce the same text whatever their row order or ids.
		/// </summary>
		private string DataTableToString(System.Data.DataTable dt)
		{
			string s = string.Empty;

			System.Data.DataView dv = new System.Data.DataView(dt);
			dv.Sort = DrawingDataSet.Schema.ColumnNames.Handle;

			System.Collections.ArrayList colNames =
				new System.Collections.ArrayList(dv.Table.Columns.Count);

			foreach (System.Data.DataColumn col in dv.Table.Columns)
			{
				if (col.ColumnName != DrawingDataSet.Schema.ColumnNames.Id)
				{
					colNames.Add(col.ColumnName);
					s += col.ColumnName + "\t";
				}
			}
			s += "\n";
			foreach (System.Data.DataRowView rowView in dv)
			{
				foreach (string name in colNames)
				{
					s += rowView[name].ToString() + "\t";
				}
				s += "\n";
			}
			return s;
		}

		/// <summary>
		/// Generates the current BlockExtractionDataReport Table and compares it to the
		/// table which was saved with the source DxTable.
		/// </summary>
		public ExtractionStatus ExtractData()
		{
			if (!m_bExtractionNeeded)
				return ExtractionStatus.esNone;

			try
            {
                // Round-tripping through a byte array gives a separate Template, so extracting
                // does not change the table's stored settings.
                Template settings = Template.FromByteArray(m_dxTable.Template.ToByteArray());
                
                using (DrawingDataSet dataSet = new DrawingDataSet(settings))
                {
                    dataSet.Extract(false); // don't create the report
                    
                    // When Extract(false) leaves no report, a block report is built here, because
                    // BuildChangeTrackingTable below needs one.
                    if(dataSet.DataReport == null)
                    {
                        DxBlockDataReport blockReport = new DxBlockDataReport(dataSet);
                        dataSet.DataReport = blockReport;
                        blockReport.Mode = DxBlockDataReport.ReportMode.FinalizeOutputPane;
                        blockReport.Update();

                    }

					// Build both ExtractionTables and compare 
                    string lastUpdate = DataTableToString(m_dxTable.Template.ExtractSettings.TrackingTable),
                        needExtraction = DataTableToString(dataSet.DataReport.BuildChangeTrackingTable());

					// The length check is only a quick exit; the string comparison alone decides
					// the result.
					bool extractionDirty = lastUpdate.Length != needExtraction.Length ||
						lastUpdate != needExtraction;

					// commit the new settings this table if we made any changes
					// this time
					if (m_dxTable.IsDirty != extractionDirty)
					{
						// The document must be locked before a transaction can modify its
						// database.
						using (m_document.Document.LockDocument())
						{
							using (Transaction trans = m_document.Document.Database.TransactionManager.StartTransaction())
							{
								m_dxTable.IsDirty = extractionDirty;
								m_dxTable.SaveDxData(DxTableWrapper.DxTableSaveOptions.dxSaveHeader);
								trans.Commit();
							}
						}
					}
				}
				m_bExtractionNeeded = false;
				// Runs only on success, so each finished extraction lowers the document's pending
				// count exactly once.
				m_document.PendingExtractions--;
				return ExtractionStatus.esFinished;
			}
			catch (System.Exception ex)
			{
				// Errors are reported by assert and returned as esError rather than rethrown into
				// the native callback.
				Internal.DebugUtil.Assert(false, "AcDx Exception:\n" + ex.Message + "\n", ex.StackTrace);
			}

			return ExtractionStatus.esError;
		}

		public void OnChanged()
		{
			m_document.OnChanged();
		}
		#endregion
	}
}
