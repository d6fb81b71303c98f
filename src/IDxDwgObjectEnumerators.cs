namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// An enumerator of drawing objects, held in an IDxDwgObjectEnumerators container.
	/// </summary>
	public interface IDxDwgObjectEnumerator
	{
	}

	/// <summary>
	/// A container of drawing object enumerators.
	/// </summary>
	public interface IDxDwgObjectEnumerators
	{
		void Add(IDxDwgObjectEnumerator item);
		void Remove(IDxDwgObjectEnumerator item);
		int Count { get; }
		void Clear();
	}
}
