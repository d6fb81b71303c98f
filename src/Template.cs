/*
 * Converts one settings object to and from bytes, which are the XML that SaveToStream writes and
 * LoadFromStream reads back.
 */
using System.IO;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Holds one extraction settings object; its bytes are the settings' XML.
	/// </summary>
	public class Template
	{
		private IDxExtractionSettings m_settings;

		public Template(IDxExtractionSettings settings)
		{
			m_settings = settings;
		}

		public IDxExtractionSettings ExtractSettings
		{
			get { return m_settings; }
		}

		public byte[] ToByteArray()
		{
			Stream stream = null;
			DxExtractionSettings.SaveToStream(m_settings, ref stream);
			// A null stream makes SaveToStream create a MemoryStream, so the cast holds; ToArray
			// returns every byte, whatever the position.
			return ((MemoryStream)stream).ToArray();
		}

		public static Template FromByteArray(byte[] bytes)
		{
			// No filename is given, so the settings keep no file time or size.
			return new Template(DxExtractionSettings.LoadFromStream(new MemoryStream(bytes), null));
		}
	}
}
