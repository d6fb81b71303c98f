using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Xml;

namespace Autodesk.AutoCAD.DataExtraction
{
	public interface IDxExtractionSettings
	{
		DxDrawingList DrawingList
		{
			get;
		}
		/// <summary>
		/// Object type names, compared case-blind with the AcDxObjectTypeGlobalName values.
		/// </summary>
		ArrayList Objects
		{
			get;
		}
		/// <summary>
		/// Property descriptor names; each one is a column of the extracted table.
		/// </summary>
		ArrayList Properties
		{
			get;
		}
		/// <summary>
		/// The rows last put in the table, shaped like the extracted table.
		/// </summary>
		DataTable TrackingTable
		{
			get;
			set;
		}
	}

	/// <summary>
	/// The drawings to extract from: Files holds IDxFileReference, Folders holds IDxFolder, each
	/// standing for the drawings (*.dwg) in that folder.
	/// </summary>
	public class DxDrawingList
	{
		private ArrayList m_files = new ArrayList();
		private ArrayList m_folders = new ArrayList();

		public ArrayList Files
		{
			get { return m_files; }
		}
		public ArrayList Folders
		{
			get { return m_folders; }
		}
	}

	public class DxExtractionSettings : IDxExtractionSettings
	{
		/// <summary>
		/// The option attribute's value on a File element that names a folder.
		/// </summary>
		private const string kFolderOption = "folder";

		private string m_filename;
		private DateTime m_timestamp;
		private long m_filesize;
		private DxDrawingDataExtractor m_extractor;
		private DxDrawingList m_drawingList = new DxDrawingList();
		private ArrayList m_objects = new ArrayList();
		private ArrayList m_properties = new ArrayList();
		private DataTable m_trackingTable;

		public DxExtractionSettings()
		{
			m_extractor = new DxDrawingDataExtractor(this);
		}

		/// <summary>
		/// The settings file these were read from; null when not read from a file.
		/// </summary>
		public string Filename
		{
			get { return m_filename; }
		}
		/// <summary>
		/// The settings file's LastWriteTime when read.
		/// </summary>
		public DateTime Timestamp
		{
			get { return m_timestamp; }
		}
		public long Filesize
		{
			get { return m_filesize; }
		}
		public IDxDrawingDataExtractor DrawingDataExtractor
		{
			get { return m_extractor; }
		}
		public DxDrawingList DrawingList
		{
			get { return m_drawingList; }
		}
		public ArrayList Objects
		{
			get { return m_objects; }
		}
		public ArrayList Properties
		{
			get { return m_properties; }
		}
		public DataTable TrackingTable
		{
			get { return m_trackingTable; }
			set { m_trackingTable = value; }
		}

		public static string Extension()
		{
			return ".dxe";
		}

		public static IDxExtractionSettings FromFile(string path)
		{
			return DxMsAccessDAL.GetDAL().LoadData(path);
		}

		public void Save(string path)
		{
			DxMsAccessDAL.GetDAL().SaveData(this, path);
		}

		/// <summary>
		/// Reads the XML from the start of the stream. A non-null filename names the settings file,
		/// whose time and size are kept.
		/// </summary>
		public static IDxExtractionSettings LoadFromStream(Stream stream, string filename)
		{
			XmlDocument doc = new XmlDocument();
			stream.Seek(0, SeekOrigin.Begin);
			doc.Load(stream);

			DxExtractionSettings settings = new DxExtractionSettings();
			XmlNode node = doc[XmlTags.DataExtraction][XmlTags.ExtractionSettings];
			foreach (XmlNode file in node[XmlTags.Files].ChildNodes)
			{
				string fileName = null, option = null;
				XmlUtil.GetAttributeValue(file, XmlTags.FileName, ref fileName);
				DxFileReference fr = new DxFileReference();
				fr.Set(null, fileName);
				if (XmlUtil.GetAttributeValue(file, XmlTags.Option, ref option) && option == kFolderOption)
					settings.m_drawingList.Folders.Add(new DxFolder(fr));
				else
					settings.m_drawingList.Files.Add(fr);
			}
			foreach (XmlNode obj in node[XmlTags.Objects].ChildNodes)
			{
				string name = null;
				if (XmlUtil.GetNodeValue(obj, ref name))
					settings.m_objects.Add(name);
			}
			foreach (XmlNode item in node[XmlTags.Properties].ChildNodes)
			{
				string name = null;
				if (XmlUtil.GetAttributeValue(item, XmlTags.Id, ref name))
					settings.m_properties.Add(name);
			}
			string data = null;
			if (XmlUtil.GetChildNodeValue(node, XmlTags.CustomData, ref data))
			{
				settings.m_trackingTable = new DataTable();
				settings.m_trackingTable.ReadXml(new StringReader(data));
			}

			if (filename != null)
			{
				FileInfo fi = new FileInfo(filename);
				settings.m_filename = filename;
				settings.m_timestamp = fi.LastWriteTime;
				settings.m_filesize = fi.Length;
			}
			return settings;
		}

		/// <summary>
		/// Writes the XML at the stream's position (a new MemoryStream when stream is null) and
		/// leaves the position at the end. The tracking table, written with its schema, is the
		/// CustomData element's text.
		/// </summary>
		public static void SaveToStream(IDxExtractionSettings settings, ref Stream stream)
		{
			XmlDocument doc = new XmlDocument();
			XmlNode node = XmlUtil.AddElement(doc.AppendChild(doc.CreateElement(XmlTags.DataExtraction)),
				XmlTags.ExtractionSettings);

			XmlNode files = XmlUtil.AddElement(node, XmlTags.Files);
			foreach (IDxFileReference fr in settings.DrawingList.Files)
				XmlUtil.AddAttribute(XmlUtil.AddElement(files, XmlTags.File), XmlTags.FileName, fr.ToString());
			foreach (IDxFolder folder in settings.DrawingList.Folders)
			{
				XmlNode file = XmlUtil.AddElement(files, XmlTags.File);
				XmlUtil.AddAttribute(file, XmlTags.FileName, folder.Folder.ToString());
				XmlUtil.AddAttribute(file, XmlTags.Option, kFolderOption);
			}
			XmlNode objects = XmlUtil.AddElement(node, XmlTags.Objects);
			foreach (string name in settings.Objects)
				XmlUtil.AddElement(objects, XmlTags.ObjectName, name);
			XmlNode properties = XmlUtil.AddElement(node, XmlTags.Properties);
			foreach (string name in settings.Properties)
				XmlUtil.AddAttribute(XmlUtil.AddElement(properties, XmlTags.FilterItem), XmlTags.Id, name);
			if (settings.TrackingTable != null)
			{
				StringWriter writer = new StringWriter();
				settings.TrackingTable.WriteXml(writer, XmlWriteMode.WriteSchema);
				XmlUtil.AddElement(node, XmlTags.CustomData, writer.ToString());
			}

			if (stream == null)
				stream = new MemoryStream();
			doc.Save(stream);
		}
	}
}
