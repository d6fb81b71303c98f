/*
 * Collects string constants for names used in data extraction XML, so that code refers to each
 * spelling through one shared field.
 */
namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The class has no access modifier, so it is internal to its assembly; it holds only const
	/// fields and never needs an instance.
	/// </summary>
	class XmlTags
	{
		public const string DataExtraction = "DataExtraction";
		public const string Templates = "Templates";
		public const string Template = "Template";
		/// <summary>
		/// Some values begin lowercase, unlike their field names. XML names are case-sensitive, so
		/// Name matches "name" but not "Name".
		/// </summary>
		public const string Name = "name";
		public const string Source = "Source";
		public const string Option = "option";
		public const string Files = "Files";
		public const string File = "File";
		public const string Objects = "Objects";
		public const string FileName = "fileName";
		public const string ExtractionSettings = "ExtractionSettings";
		public const string ObjectName = "ObjectName";
		public const string Include = "include";
		public const string ReportFilters = "ReportFilters";
		public const string ReportFilter = "ReportFilter";
		public const string ReportType = "reportType";
		public const string SortString = "sortString";
		public const string FilterItems = "FilterItems";
		public const string Properties = "Properties";
		public const string CustomData = "CustomData";
		public const string FilterItem = "FilterItem";
		public const string Children = "Children";
		public const string Id = "id";
		public const string Order = "order";
		public const string DisplayName = "displayName";
		public const string State = "state";
		public const string ItemType = "itemType";
		public const string DataType = "dataType";
		public const string Category = "category";
	}
}
