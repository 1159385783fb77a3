/*
 * Drives the recent-documents open callback with a drawing's local working path and checks what
 * the plug-in opens. Online, it brings the copy up to date from the cloud and opens it, or only
 * activates it when it is already open. A renamed cloud item opens under its new name in another
 * folder. Offline, the local copy opens after the connection dialog, and offline while signed out
 * nothing opens.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Xunit;
using HostApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests
{
    public class RecentTests : HostTest
    {
        /// <summary>
        /// Counts the host's open documents, so a callback that only activates a drawing leaves the
        /// count unchanged.
        /// </summary>
        private static int DocumentCount => HostApplication.DocumentManager.Count();

        [Fact]
        public void Online_a_recent_cloud_drawing_is_brought_up_to_date_and_opened_or_only_activated()
        {
            Host.Put("Drive/Recent/plan.dwg", "first");
            var workPath = Host.Download("Drive/Recent/plan.dwg").GetLocalPath();
            // Putting new content after the download makes the cloud newer than the working copy,
            // so the callback must fetch "second" before opening.
            Host.Put("Drive/Recent/plan.dwg", "second");

            Host.Run(() => WebMobileRecentDocs.OpenCallback(workPath));

            var doc = Host.ActiveDocument;
            Assert.Equal(workPath, doc.Name);
            Assert.Equal("second", File.ReadAllText(workPath));
            Assert.NotNull(App.theApp.GetCloudContextForDocument(doc));

            // Opening another drawing moves the focus away, so the second callback has to switch
            // back to doc without opening a new document.
            Host.Open(Host.LocalFile("recent/other.dwg", "other"));
            int count = DocumentCount;
            Host.Run(() => WebMobileRecentDocs.OpenCallback(workPath));

            Assert.Same(doc, Host.ActiveDocument);
            Assert.Equal(count, DocumentCount);
        }

        [Fact]
        public void A_recent_drawing_whose_cloud_item_was_renamed_opens_under_the_new_name()
        {
            Host.Put("Drive/Renamed/plan.dwg", "drawing");
            var oldPath = Path.Combine(Host.Root, "local", "renamed", "old.dwg");
            // The context is opened at a working path whose folder and file name differ from the
            // cloud item's, as a recent-list entry left by an earlier name would be.
            new CloudFileContext(Host.Storage, Host.Item("Drive/Renamed/plan.dwg"), oldPath).OpenAsync("test", null).GetAwaiter().GetResult();

            Host.Run(() => WebMobileRecentDocs.OpenCallback(oldPath));

            Assert.NotEqual(Path.GetDirectoryName(oldPath), Path.GetDirectoryName(Host.ActiveDocument.Name));
            Assert.Equal("plan.dwg", Path.GetFileName(Host.ActiveDocument.Name));
        }

        [Fact]
        public void Offline_the_local_copy_is_opened_when_the_user_agrees()
        {
            Host.Put("Drive/Offline/plan.dwg", "first");
            var context = Host.Download("Drive/Offline/plan.dwg");
            // Forces the connectivity check to report offline for this test.
            NetworkListManager.ConnectedOverride = false;

            Host.Run(() => WebMobileRecentDocs.OpenCallback(context.GetLocalPath()));

            Assert.NotNull(Host.LastShown("AcWebMob.Open.ConnectionError"));
            Assert.Equal(context.GetLocalPath(), Host.ActiveDocument.Name);
            // The offline dialog's analytics event names the item by its remote id.
            Assert.Equal(context.Item().RemoteId, Host.LastEvent("Offline Error Dialog Load").Attributes["File Id"]);
        }

        [Fact]
        public void Offline_and_signed_out_nothing_is_opened()
        {
            Host.Put("Drive/SignedOut/plan.dwg", "first");
            var workPath = Host.Download("Drive/SignedOut/plan.dwg").GetLocalPath();
            NetworkListManager.ConnectedOverride = false;
            WSUtils.Logout();
            // Taken before the callback, so the assertion below shows that no document was added.
            int count = DocumentCount;

            Host.Run(() => WebMobileRecentDocs.OpenCallback(workPath));

            Assert.NotNull(Host.LastShown("AcWebMob.Generic.NotSignedIn"));
            Assert.Equal(count, DocumentCount);
        }
    }
}
