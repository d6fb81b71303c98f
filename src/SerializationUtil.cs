using System;
using System.Runtime.Serialization;

namespace Autodesk.AutoCAD.DataExtraction
{
	internal class SerializationUtil
	{
		/// <summary>
		/// The named value, or null where the serialized data has none.
		/// </summary>
		public static object GetValue(string name, Type type, SerializationInfo info)
		{
			foreach (SerializationEntry entry in info)
			{
				if (entry.Name == name)
					return info.GetValue(name, type);
			}
			return null;
		}

		public static string GetString(string name, SerializationInfo info)
		{
			return GetValue(name, typeof(string), info) as string;
		}
	}
}
