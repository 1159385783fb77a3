/*
 * Registers two session-level AutoCAD commands. Each invocation builds a fresh command object and
 * awaits its RunCommand, so every run gets its own instance.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Interop;

[assembly: CommandClass(typeof(Autodesk.AutoCAD.AcCloudAccess.Commands))]

namespace Autodesk.AutoCAD.AcCloudAccess
{
    public static class Commands
    {
        /// <summary>
        /// CommandFlags.Session runs the handler in the application context rather than in a single
        /// document's context.
        /// </summary>
        [CommandMethod("OPENFROMWEBMOBILE", CommandFlags.Session)]
        public static async void OpenFromWebMobile()
        {
            OpenFromWebMobileCommand cmd = new OpenFromWebMobileCommand();
            await cmd.RunCommand();
        }

        [CommandMethod("SAVETOWEBMOBILE", CommandFlags.Session)]
        public static async void SaveToWebMobile()
        {
            SaveToWebMobileCommand cmd = new SaveToWebMobileCommand();
            await cmd.RunCommand();
        }
    }
}
