using System.Windows.Forms;

namespace Autodesk.AutoCAD.DataExtraction
{
	/// <summary>
	/// The list view that holds ExColumnHeader columns.
	/// </summary>
	public class ExListView : ListView
	{
	}
}
