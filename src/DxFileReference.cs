using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DataExtraction
{
	public interface IDxFileReference
	{
		void Set(string folder, string path);
		string Resolve(string folder);
		ErrorStatus FileOut(Xrecord xr);
	}

	public interface IDxFolder
	{
		IDxFileReference Folder
		{
			get;
		}
	}

	/// <summary>
	/// A file path, full or relative to a folder.
	/// </summary>
	public class DxFileReference : IDxFileReference
	{
		private string m_folder;
		private string m_path;

		public DxFileReference()
		{
		}

		/// <summary>
		/// Reads back the path that FileOut wrote; it is then relative to the current directory.
		/// </summary>
		public DxFileReference(Xrecord xr)
		{
			m_path = (string)xr.Data.AsArray()[0].Value;
		}

		/// <summary>
		/// A null folder stands for the current directory.
		/// </summary>
		public void Set(string folder, string path)
		{
			m_folder = folder;
			m_path = path;
		}

		/// <summary>
		/// The full path.
		/// </summary>
		public override string ToString()
		{
			return Path.GetFullPath(m_folder == null ? m_path : Path.Combine(m_folder, m_path));
		}

		/// <summary>
		/// The stored path as a full path under folder; a full stored path stays as it is.
		/// </summary>
		public string Resolve(string folder)
		{
			return Path.GetFullPath(Path.Combine(folder, m_path));
		}

		/// <summary>
		/// Writes the stored path, as it was given, so a relative one stays relative.
		/// </summary>
		public ErrorStatus FileOut(Xrecord xr)
		{
			xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, m_path));
			return ErrorStatus.OK;
		}
	}

	public class DxFolder : IDxFolder
	{
		private IDxFileReference m_folder;

		public DxFolder(IDxFileReference folder)
		{
			m_folder = folder;
		}

		public IDxFileReference Folder
		{
			get { return m_folder; }
		}
	}
}
