/*
 * Declares an editor contract: a settable ListViewItem plus a parameterless SetBounds method.
 */
using System.Windows.Forms;

namespace Autodesk.AutoCAD.CalculatorUI
{
    interface IUnitsPropertyEditor
    {
        // Properties
        public ListViewItem ListViewItem { get; set; }
        // Methods
        void SetBounds();
    }
}
