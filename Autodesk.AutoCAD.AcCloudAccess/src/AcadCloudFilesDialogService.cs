/*
 * Shows a cloud file dialog as a modal window through the host application, passing back the
 * dialog's nullable result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using AcCloudFilesDialog.Services;
using AcCloudFilesDialog.Views;
using System.Windows;

namespace Autodesk.AutoCAD.AcCloudAccess;

public class AcadCloudFilesDialogService : CloudFilesDialogService
{
    public override bool? ShowWindow(CloudDialog dlg)
    {
        // The dialog must be a WPF Window, or this cast throws.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow((Window)dlg);
    }
}
