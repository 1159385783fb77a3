using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;


namespace Autodesk.AutoCAD.AcCloudAccess
{
    public static class Commands
    {
        /// <summary>
        /// async void lets the command entry point return at once, but an exception thrown after
        /// the await is not observed by any caller.
        /// </summary>
        public static async void OpenFromWebMobile()
        {
            OpenFromWebMobileCommand cmd = new OpenFromWebMobileCommand();
            await cmd.RunCommand();
        }

        public static async void SaveToWebMobile()
        {
            SaveToWebMobileCommand cmd = new SaveToWebMobileCommand();
            await cmd.RunCommand();
        }
    }
}
