using System.Resources;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The localized strings of LocalResources.resx.
	/// </summary>
	internal class LocalResources
	{
		private static ResourceManager m_resources = new ResourceManager(
			"Autodesk.AutoCAD.DataExtraction.LocalResources", typeof(LocalResources).Assembly);

		/// <summary>
		/// Null when the resources hold no string of that name.
		/// </summary>
		public static string GetString(string name)
		{
			return m_resources.GetString(name);
		}
	}
}
