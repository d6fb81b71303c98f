using System.Data;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The report of a data set's extraction: a copy of its rows, taken by Update.
	/// </summary>
	public class DxBlockDataReport
	{
		public enum ReportMode
		{
			FinalizeOutputPane
		}

		private DrawingDataSet m_dataSet;
		private ReportMode m_mode;
		private DataTable m_rows;

		public DxBlockDataReport(DrawingDataSet dataSet)
		{
			m_dataSet = dataSet;
		}

		public ReportMode Mode
		{
			get { return m_mode; }
			set { m_mode = value; }
		}

		public void Update()
		{
			m_rows = m_dataSet.Tables[0].Copy();
		}

		/// <summary>
		/// The report's rows in a new table shaped like TrackingTable (Handle, Id and the property
		/// columns), free to be kept as the next TrackingTable.
		/// </summary>
		public DataTable BuildChangeTrackingTable()
		{
			return m_rows.Copy();
		}
	}
}
