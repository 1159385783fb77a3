using System.Windows.Forms;

namespace Autodesk.AutoCAD.CalculatorUI
{
    /// <summary>
    /// Shared signature for sub-item events; the end-of-edit event has its own argument type.
    /// </summary>
    public delegate void SubItemEventHandler(object sender, SubItemEventArgs e);

    public delegate void SubItemEndEditingEventHandler(object sender, SubItemEndEditingEventArgs e);

    /// <summary>
    /// The list item and the index of its sub-item that the event is about.
    /// </summary>
    public class SubItemEventArgs : System.EventArgs
    {
        public SubItemEventArgs(ListViewItem item, int subItem)
        {
            Item = item;
            SubItem = subItem;
        }

        public ListViewItem Item { get; }
        public int SubItem { get; }
    }

    /// <summary>
    /// Raised when editing of a sub-item ends; it carries the same item and sub-item index.
    /// </summary>
    public class SubItemEndEditingEventArgs : SubItemEventArgs
    {
        public SubItemEndEditingEventArgs(ListViewItem item, int subItem) : base(item, subItem)
        {
        }
    }
}
