namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// Shared parts of the data extraction property descriptors.
	/// </summary>
	internal class DxPropertyDescriptor
	{
		/// <summary>
		/// The category of the properties every object has.
		/// </summary>
		public static string GetGeneralCategoryDisplayName()
		{
			return LocalResources.GetString("GeneralCategoryName");
		}
	}
}
