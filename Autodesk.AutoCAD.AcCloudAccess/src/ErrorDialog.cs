/*
 * Logs the exception it is given, if any, then shows the connection-error prompt. Choosing retry
 * yields RetryMore and anything else yields Cancel, so a null exception still prompts.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using System;
using System.Windows;

using AcCloudFilesDialog.Interfaces;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    public class ErrorDialog : IErrorDialog
    {
        public ErrorDialogResult ShowErrorDialog(System.Exception ex)
        {
            if (ex != null)
            {
                ErrorTools.LogException(ex);
            }

            if (AppUI.ShowConnectionErrorGotRetry())
            {
                return ErrorDialogResult.RetryMore;
            }
            else
            {
                return ErrorDialogResult.Cancel;
            }
        }
    }
}
