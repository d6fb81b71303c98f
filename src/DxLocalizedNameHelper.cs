using System;

namespace Autodesk.AutoCAD.DataExtraction
{
	internal class DxLocalizedNameHelper
	{
		/// <summary>
		/// The type's name from the resources, else Type.Name.
		/// </summary>
		public static string GetLocalizedTypeName(Type type)
		{
			string name = LocalResources.GetString(type.Name);
			return name != null ? name : type.Name;
		}
	}
}
