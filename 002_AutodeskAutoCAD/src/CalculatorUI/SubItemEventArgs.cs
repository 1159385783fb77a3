using System.Windows.Forms;

namespace Autodesk.AutoCAD.CalculatorUI
{
    /// <summary>
    /// Shared signature for sub-item events; the end-of-edit event has its own argument type.
    /// </summary>
    public delegate void SubItemEventHandler(object sender, SubItemEventArgs e);

    public delegate void SubItemEndEditingEventHandler(object sender, SubItemEndEditingEventArgs e);
}
