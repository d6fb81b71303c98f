/*
 * A list-view column header that carries a per-column flag saying whether its cells may be edited,
 * and exposes its owning list typed as an ExListView.
 */
using Autodesk.AutoCAD.Internal;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.DataExtraction
{
	public class ExColumnHeader : ColumnHeader
	{
		protected object	m_tag  ;
		protected bool		m_allowCellEdit ;

		public bool AllowCellEdit
		{
			get { return m_allowCellEdit ;}
			set { m_allowCellEdit = value ;}
		}

		public virtual ExListView ListView
		{
			get 
			{
				DebugUtil.Assert ( base.ListView is ExListView ) ;
				return base.ListView as ExListView ;
			}
		}

	}
}
