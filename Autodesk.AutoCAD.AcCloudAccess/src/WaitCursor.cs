/*
 * Shows the wait cursor for the lifetime of a using block, then restores the previous override
 * cursor, including none.
 */
using System;
using System.Windows.Input;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    public class WaitCursor : IDisposable
    {
        private Cursor _previousCursor;

        public WaitCursor()
        {
            _previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = _previousCursor;
        }


    }
}
