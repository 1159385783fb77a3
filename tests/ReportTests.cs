/*
 * Covers how the plug-in reports. The DM-file callback maps a local working path back to its cloud
 * item. Exceptions caught by RunTools become task dialogs with their details logged. A failing
 * dialog falls back to a console alert. Every task dialog can be shown with text. The dialog
 * checks read TaskDialog.Shown, so tests clear it when only the latest dialog matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AcCloudFsMgd;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Xunit;

namespace Tests
{
    public class ReportTests : HostTest
    {
        [Fact]
        public void The_DM_file_lookup_gives_a_work_paths_remote_id_and_path_below_the_first_root_or_from_another_root()
        {
            Host.Put("Drive/Lookup/Sub/plan.dwg", "drawing");
            Host.Put("Shared/Lookup/plan.dwg", "drawing");
            var context = Host.Download("Drive/Lookup/Sub/plan.dwg");
            var shared = Host.Download("Shared/Lookup/plan.dwg");
            var found = new DMFileData();
            var foundShared = new DMFileData();
            var unknown = new DMFileData();

            Host.Run(() =>
            {
                // Upper-casing the path shows the lookup matches working paths without regard to
                // case.
                Assert.True(DMFileUtil.GetDMFileCallback(context.GetLocalPath().ToUpperInvariant(), found));
                Assert.True(DMFileUtil.GetDMFileCallback(shared.GetLocalPath(), foundShared));
                // A path under no cloud root gives false and leaves the data empty, as the null id
                // below checks.
                Assert.False(DMFileUtil.GetDMFileCallback(Path.Combine(Host.Root, "elsewhere.dwg"), unknown));
            });

            Assert.Equal(context.Item().RemoteId, found.mstrID);
            // Below the first root, the relative path drops the root name, so
            // "Drive/Lookup/Sub/plan.dwg" gives "/Lookup/Sub/plan.dwg". An item under another root
            // keeps it, so "Shared/Lookup/plan.dwg" gives "/Shared/Lookup/plan.dwg".
            Assert.Equal("/Lookup/Sub/plan.dwg", found.mstrRelPath);
            Assert.Equal("/Shared/Lookup/plan.dwg", foundShared.mstrRelPath);
            Assert.Null(unknown.mstrID);
        }

        [Fact]
        public void A_download_timeout_shows_the_timeout_dialog_and_other_errors_the_general_error_with_their_details_logged()
        {
            // RunAction catches the storage exception and picks the text by its error code. A
            // download timeout gets its own title and text within the general error dialog.
            RunTools.RunAction(() => throw new CCFSCloudStorageException(new CCFSCloudStorageError(CCFSCloudStorageErrorCode.CCFSCloudStorageDownloadTimeout, "timed out")));
            var timeout = Host.LastShown("AcWebMob.GeneralError");
            Assert.Equal("Download timed out", timeout.WindowTitle);
            Assert.Equal("The download timed out.", timeout.MainInstruction);

            // Cleared so LastShown below finds the dialog from the second action, not the timeout
            // one.
            TaskDialog.Shown.Clear();
            RunTools.RunAction(() => throw new CCFSCloudStorageException(new CCFSCloudStorageError(CCFSCloudStorageErrorCode.CCFSCloudStorageOffline, "offline")));
            var general = Host.LastShown("AcWebMob.GeneralError");
            Assert.Equal("Error", general.WindowTitle);
            Assert.Equal("An unknown error occurred.", general.MainInstruction);

            var log = Path.Combine(Host.Root, "data", "Autodesk", "CloudDrawingsData", App.OnlineUsername, "AcCloudAccess.log");
            string text = "";
            // The log may be written after RunAction returns, so the file is polled up to 50 times
            // at 100 ms intervals, about five seconds. FileShare.ReadWrite lets it be read while
            // the logger still holds it open for writing.
            for (int i = 0; i < 50 && !text.Contains("CCFSCloudStorageOffline(2)"); i++, Thread.Sleep(100))
            {
                using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                text = reader.ReadToEnd();
            }
            Assert.Contains("[ERROR] Message: offline", text);
            Assert.Contains("CCFSCloudStorageOffline(2)", text);
        }

        [Fact]
        public void When_the_error_dialog_fails_the_error_is_shown_in_an_alert()
        {
            // Console output is captured and restored in finally, since the fallback alert is
            // checked in what is written to the console.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // ForceTaskDialogException makes showing the dialog fail, which takes the alert
                // path.
                AppUI.ShowGeneralErrorDialog(new AppUI.GeneralErrorOptions { ContentText = "the content", ForceTaskDialogException = true });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("INTERNAL ERROR: Failed ShowTaskDialog(AcWebMob.GeneralError)", output.ToString());
            Assert.Contains("the content", output.ToString());
        }

        [Fact]
        public void Every_task_dialog_resolves()
        {
            // Shows every dialog once. The expected list below fixes both the set of ids and their
            // order.
            AppUITest.TestTaskDialog();

            Assert.Equal(new[]
            {
                "AcWebMob.Closing", "AcWebMob.Save.ConnectionError", "AcWebMob.Open.ConnectionError", "AcWebMob.Generic.ConnectionError",
                "AcWebMob.Open.VersionConflict", "AcWebMob.Save.VersionConflict", "AcWebMob.Generic.NotSignedIn",
                "AcWebMob.Open.DwgOpenedInAnotherSession", "AcWebMob.Save.MaxFileSizeError", "AcWebMob.Save.DWGFileLockedError",
                "AcWebMob.GeneralError", "AcWebMob.Save.NotSignedInError", "AcWebMob.Save.DuplicateReferenceNameError",
                "AcWebMob.Save.ConflictingReferencesError", "AcWebMob.Open.DuplicateReferenceNameError",
                "AcWebMob.Open.UnsupportedPackageVersionError", "AcWebMob.Open.ReadOnlyReferenceWarning", "AcWebMob.Save.RefsWillNotUpload",
            }, TaskDialog.Shown.Select(d => d.Id));
            // A dialog may leave either its main instruction or its content empty, but not both.
            Assert.All(TaskDialog.Shown, d => Assert.NotEmpty(d.MainInstruction + d.ContentText));
            Assert.Equal("Main content (optionally localized)", Host.LastShown("AcWebMob.GeneralError").ContentText);
        }
    }
}
