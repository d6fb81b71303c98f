/*
 * Carries the row, column and new label text of an in-place ListView cell edit, with the row
 * stored in LabelEditEventArgs' Item.
 */
using System.Windows.Forms;

namespace Autodesk.AutoCAD.DataExtraction
{
    // Identifies a cell in a ListView control being edited.
    public class ListViewCellEditEventArgs : LabelEditEventArgs
    {
        public ListViewCellEditEventArgs(int rowIndex, int colIndex, string sLabel)
            : base(rowIndex, sLabel)
        {
            m_colIndex = colIndex;
        }

        public int RowIndex
        {
            get
            {
                // The row index passed to the constructor, read back from the base class.
                return this.Item;
            }
        }

        public int ColumnIndex
        {
            get
            {
                return m_colIndex;
            }
        }

        protected int m_colIndex;
    }
}
