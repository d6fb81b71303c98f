using System.Data;
using System.IO;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// One table: the rows extracted from every drawing of a template's drawing list.
	/// </summary>
	public class DrawingDataSet : DataSet
	{
		private Template m_template;
		private DxDrawingDataExtractor m_extractor;
		private DxBlockDataReport m_report;

		public DrawingDataSet(Template template)
		{
			m_template = template;
			m_extractor = new DxDrawingDataExtractor(template.ExtractSettings);
			Tables.Add(m_extractor.CreateTable());
		}

		public DxBlockDataReport DataReport
		{
			get { return m_report; }
			set { m_report = value; }
		}

		/// <summary>
		/// Extracts from the listed files, then from the drawings in each listed folder. A missing
		/// drawing throws. With createReport, also makes and updates DataReport.
		/// </summary>
		public void Extract(bool createReport)
		{
			DxDrawingList list = m_template.ExtractSettings.DrawingList;
			foreach (IDxFileReference file in list.Files)
				m_extractor.ExtractDataFromDrawing(file.ToString(), true, Tables[0], null, null);
			foreach (IDxFolder folder in list.Folders)
				foreach (string file in Directory.GetFiles(folder.Folder.ToString(), "*.dwg"))
					m_extractor.ExtractDataFromDrawing(file, true, Tables[0], null, null);

			if (createReport)
			{
				m_report = new DxBlockDataReport(this);
				m_report.Update();
			}
		}

		public class Schema
		{
			public class ColumnNames
			{
				public const string Handle = "Handle";
				public const string Id = "Id";
			}
		}
	}
}
