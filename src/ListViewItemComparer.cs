using System;
using System.Collections;
using System.Windows.Forms;

namespace prisara
{
    /// <summary>
    /// Sorts ListView rows by the text of one column, ascending or descending.
    /// </summary>
    public class ListViewItemComparer : IComparer
    {
        public int Column;
        public SortOrder Order;

        public ListViewItemComparer(int column, SortOrder order)
        {
            this.Column = column;
            this.Order = order;
        }

        public int Compare(object x, object y)
        {
            int r = string.Compare(((ListViewItem)x).SubItems[this.Column].Text, ((ListViewItem)y).SubItems[this.Column].Text, StringComparison.CurrentCulture);
            return this.Order == SortOrder.Descending ? -r : r;
        }
    }
}
