/*
 * Turns an on/off system variable off for the object's lifetime and switches it back on when the
 * object is disposed.
 */
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    class SysvarOff : IDisposable
    {
        private string _sysvar;
        private int _originalVal = -1;

        public SysvarOff(string sysvar)
        {
            _sysvar = sysvar;

            int sysvarValue = Convert.ToInt32(Application.GetSystemVariable(_sysvar));
            // Only a value of exactly 1 is changed and remembered; any other value stays as it is,
            // and Dispose then does nothing, since -1 means no value was saved.
            if( sysvarValue == 1)
            {
                _originalVal = sysvarValue;
                Application.SetSystemVariable(_sysvar, 0);
            }
        }
        public void Dispose()
        {
            if (_originalVal != -1)
                Application.SetSystemVariable(_sysvar, _originalVal);
        }
    }
}
