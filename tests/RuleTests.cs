/*
 * Checks smaller rules of the plug-in: which paths count as drawings, which packages OpenDrawing
 * refuses or fails on, and how navigation reacts to a wrong item type or no connection. It also
 * covers retrying a connection, naming a kept copy, detecting a locked file and the analytics file
 * format. Packages are built on disk by Zip, and dialogs are answered through
 * TaskDialog.Responder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using AcCloudFilesDialog.Interfaces;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.Windows;
using Xunit;

namespace Tests
{
    public class RuleTests : HostTest
    {
        /// <summary>
        /// Builds local/folder/plan.dwgzip, in which each entry's content is its own name. The
        /// folder is created first because ZipFile.Open in Create mode does not create it.
        /// </summary>
        private static string Zip(string folder, params string[] entries)
        {
            var path = Path.Combine(Host.Root, "local", folder, "plan.dwgzip");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                    writer.Write(entry);
                }
            }
            return path;
        }

        [Fact]
        public void Only_drawing_files_lose_their_extension()
        {
            // The extension check ignores case, so ".DWG" counts and only the extension is
            // removed.
            Assert.True(PathTools.RemoveDrawingExtension(out var name, "/a/Plan.DWG"));
            Assert.Equal("Plan", name);
            Assert.False(PathTools.RemoveDrawingExtension(out name, "/a/notes.txt"));
            Assert.Null(name);
            // An empty path is not a drawing either.
            Assert.False(PathTools.RemoveDrawingExtension(out name, ""));
        }

        [Fact]
        public void A_package_that_is_newer_or_holds_a_reference_named_like_its_drawing_is_refused_before_anything_is_written()
        {
            // The ".ver" entry's name carries the package version. The packages that open use
            // "1.ver", and this one with "2.ver" must be refused.
            var newer = Zip("newer", "hostdwg", "2.ver");
            Host.Run(() => OpenFromWebMobileCommand.OpenDrawing(newer));
            Assert.NotNull(Host.LastShown("AcWebMob.Open.UnsupportedPackageVersionError"));
            // Refusal comes before unpacking, so no drawing appears beside the package.
            Assert.False(File.Exists(Path.ChangeExtension(newer, ".dwg")));

            // The reference "plan.dwg" has the same name as the drawing the package would unpack
            // to, plan.dwg beside plan.dwgzip.
            var clash = Zip("clash", "hostdwg", "plan.dwg", "1.ver");
            Host.Run(() => OpenFromWebMobileCommand.OpenDrawing(clash));
            Assert.Equal("plan.dwgzip can't be opened.", Host.LastShown("AcWebMob.Open.DuplicateReferenceNameError").MainInstruction);
            Assert.False(File.Exists(Path.ChangeExtension(clash, ".dwg")));
        }

        [Fact]
        public void A_package_entry_outside_the_drawing_folder_or_a_package_without_its_drawing_fails()
        {
            // "../escaped.dwg" would unpack one folder above the package's folder, and the open
            // must throw before writing it.
            var outside = Zip("outside", "hostdwg", "../escaped.dwg", "1.ver");
            Assert.Throws<InvalidDataException>(() => OpenFromWebMobileCommand.OpenDrawing(outside));
            Assert.False(File.Exists(Path.Combine(Host.Root, "local", "escaped.dwg")));

            // Without a "hostdwg" entry, there is no drawing to open.
            var noHost = Zip("nohost", "base.dwg", "1.ver");
            Assert.Throws<InvalidOperationException>(() => OpenFromWebMobileCommand.OpenDrawing(noHost));
        }

        [Fact]
        public async Task Listing_an_item_of_another_type_or_refusing_to_reconnect_fails_the_navigation()
        {
            var navigation = new CloudFileSystemNavigation(Host.Storage);

            // A folder item that is not a CloudFileSystemItem fails, and the cause is kept as the
            // inner TypeMismatchException with both type names.
            var mismatch = await Assert.ThrowsAsync<FileSystemNavigationException>(() => navigation.ListFolderAsync(new SimpleFolderItem { Name = "x" }));
            var inner = Assert.IsType<TypeMismatchException>(mismatch.InnerException);
            Assert.Equal("CloudFileSystemItem", inner.ExpectedTypeName);
            Assert.Equal("SimpleFolderItem", inner.ObjectTypeName);

            NetworkListManager.ConnectedOverride = false;
            // Offline, listing shows the generic connection dialog and then fails with
            // UserCanceledException.
            await Assert.ThrowsAsync<UserCanceledException>(() => navigation.ListFolderAsync(null));
            Assert.NotNull(Host.LastShown("AcWebMob.Generic.ConnectionError"));
        }

        [Fact]
        public void Retrying_after_the_connection_returns_goes_on()
        {
            NetworkListManager.ConnectedOverride = false;
            // The responder restores the connection before it answers, so the check after the
            // dialog finds the connection back and the connect succeeds.
            TaskDialog.Responder = dialog => { NetworkListManager.ConnectedOverride = true; return 1001; };
            bool connected = false;

            Host.Run(async () => connected = await ConnectionHelper.EnforceConnectivityAsync());

            Assert.True(connected);
        }

        [Fact]
        public async Task A_kept_copy_takes_the_first_free_copy_name()
        {
            Host.Put("Drive/CopyName/plan.dwg", "first");
            // An existing "Plan_Copy.dwg" already takes the first copy name, matched without
            // regard to case, so the kept copy must become "plan_copy(1).dwg".
            Host.Put("Drive/CopyName/Plan_Copy.dwg", "older copy");
            var workPath = Host.Download("Drive/CopyName/plan.dwg").GetLocalPath();
            File.WriteAllText(workPath, "local");
            Host.Put("Drive/CopyName/plan.dwg", "cloud");
            // The local edit and the newer cloud content give OpenAsync a conflict. The responder
            // ticks the dialog's check box, and the test expects the local content kept as a copy
            // on the server.
            TaskDialog.Responder = dialog => { dialog.VerificationChecked = true; return 1002; };

            await new CloudFileContext(Host.Storage, Host.Item("Drive/CopyName/plan.dwg"), workPath).OpenAsync("test", null);

            Assert.Equal("local", File.ReadAllText(Host.ServerFile("Drive/CopyName/plan_copy(1).dwg")));
        }

        [Fact]
        public void A_file_is_locked_only_while_another_session_holds_it()
        {
            var path = Host.LocalFile("locked/plan.dwg", "drawing");
            // Another stream holding the file with FileShare.Read makes it locked. Once that
            // stream is disposed the file is free, and a missing file counts as not locked.
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                Assert.True(App.IsFileLocked(path));
            }
            Assert.False(App.IsFileLocked(path));
            Assert.False(App.IsFileLocked(path + ".missing"));
        }

        [Fact]
        public void The_file_format_is_the_upper_cased_extension()
        {
            var analytics = new AppAnalytics();
            Assert.Equal("DWG", analytics.GetFileFormatFromFileSDK("Plan.dwg"));
            // A bare ".dwg" comes back unchanged, and null falls back to "DWG".
            Assert.Equal(".dwg", analytics.GetFileFormatFromFileSDK(".dwg"));
            Assert.Equal("DWG", analytics.GetFileFormatFromFileSDK(null));
        }
    }
}
