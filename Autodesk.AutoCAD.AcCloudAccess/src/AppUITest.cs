/*
 * Shows, one after another, each task dialog that AppUI defines for cloud open, save, sign-in and
 * reference problems, along with one general error dialog, so that their wording and layout can be
 * checked by eye.
 */
namespace Autodesk.AutoCAD.AcCloudAccess
{
    internal class AppUITest
    {
        /// <summary>
        /// The value that each dialog returns is ignored, so this method only displays the dialogs
        /// and never acts on a choice.
        /// </summary>
        public static void TestTaskDialog()
        {
            AppUI.ShowTaskDialog(AppUI.AcWebMobClosing);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveConnectionError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobOpenConnectionError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobConnectionError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobOpenVersionConflict);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveVersionConflict); 
            AppUI.ShowTaskDialog(AppUI.AcWebMobNotSignedIn);
            AppUI.ShowTaskDialog(AppUI.AcWebMobAlreadyOpenedInAnotherSession);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveMaxFileSizeError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveDWGFileLockedError);
            // Unlike the other calls, the general error dialog takes its main text and expanded
            // text as two strings instead of a dialog identifier.
            AppUI.ShowGeneralErrorDialog("Main content (optionally localized)", "Expanded content (optionally localized)");
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveNotSignedInError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveDuplicateReferenceNameError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveConflictingReferencesError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobOpenDuplicateReferenceNameError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobOpenUnsupportedPackageVersionError);
            AppUI.ShowTaskDialog(AppUI.AcWebMobOpenReadOnlyReferenceWarning);
            AppUI.ShowTaskDialog(AppUI.AcWebMobSaveRefsWillNotUpload);
        }
    }
}
