/*
 * Covers saving back to the cloud. A drawing and its placed references are packed into a .dwgzip
 * and opened again. A local drawing is saved as a new cloud item. A cloud drawing or package is
 * committed on _QSAVE, and an offline save stays local until the next online save. Further tests
 * resolve a commit conflict and check the file-size warning by the user's tier. Each test sets the
 * cloud state with Host.Put, works through the plug-in's commands and reads the result back from
 * the server files.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using AcCloudFsMgd;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.Windows;
using Xunit;

namespace Tests
{
    public class SaveTests : HostTest
    {
        [Fact]
        public void A_package_holds_the_placed_references_and_opens_again()
        {
            Host.DrawingWithReferences("pack");
            // Packs the drawing made above into out/plan.dwgzip.
            var package = Host.Package(Path.Combine(Host.Root, "local", "pack", "out", "plan.dwgzip"));

            // The drawing itself is stored as "hostdwg", next to its referenced drawing, its image
            // and the version entry "1.ver".
            Assert.Equal(new[] { "1.ver", "base.dwg", "hostdwg", "photo.png" }, Host.Entries(package));
            // The folder used to gather the package's files must be gone after packing.
            Assert.False(Directory.Exists(Path.Combine(Host.Root, "local", "pack", "out", "package")));

            var copy = Path.Combine(Host.Root, "local", "pack", "again", "plan.dwgzip");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            // The copy sits in a folder of its own, so the open unpacks there, away from the files
            // the package was built from.
            File.Copy(package, copy);
            Host.Run(() => OpenFromWebMobileCommand.OpenDrawing(copy));

            Assert.Equal(Path.ChangeExtension(copy, ".dwg"), Host.ActiveDocument.Name);
            // The drawing opens as plan.dwg beside the package, and the unpacked reference is made
            // read-only.
            Assert.True(File.GetAttributes(Path.Combine(Path.GetDirectoryName(copy), "base.dwg")).HasFlag(FileAttributes.ReadOnly));
        }

        [Fact]
        public void Saving_a_drawing_as_a_new_cloud_item_uploads_it_and_registers_the_document()
        {
            var doc = Host.Open(Host.LocalFile("save/new.dwg", "new drawing"));
            Host.Put("Drive/Save/readme.txt", "folder");
            var folder = Host.Item("Drive/Save");

            Host.Run(async () =>
            {
                var command = new SaveToWebMobileCommand();
                // Creating the item uploads the local file, and the context then gets a fresh
                // working path from GenerateWorkingPath.
                var item = (await Host.Storage.CreateItemAsync(folder, "new.dwg", doc.Database.Filename, true)).Item;
                var context = new CloudFileContext(Host.Storage, item, App.theApp.GenerateWorkingPath("new.dwg", false));
                await context.OpenAsync("test", null);
                command.SaveAsDrawing(context, false);

                Assert.Equal("new drawing", File.ReadAllText(Host.ServerFile("Drive/Save/new.dwg")));
                // After saving, the item must carry a remote id other than "new_item".
                Assert.NotEqual("new_item", item.RemoteId);
                // SaveAsDrawing renames the document to the context's working path and maps the
                // document to that same context.
                Assert.Equal(context.GetLocalPath(), doc.Name);
                Assert.Same(context, App.theApp.GetCloudContextForDocument(doc));
                Assert.Equal(item.RemoteId, Host.LastEvent("Save Drawing Success").Attributes["File Id"]);
            });
        }

        [Fact]
        public void A_cloud_document_that_the_user_saves_is_committed()
        {
            Host.Put("Drive/Qsave/plan.dwg", "first");
            Host.Run(() =>
            {
                var context = Host.Download("Drive/Qsave/plan.dwg");
                OpenFromWebMobileCommand.OpenDrawingInEditor(context);
                File.WriteAllText(context.GetLocalPath(), "edited");

                // _QSAVE on an open cloud document commits the working file. After one commit
                // following the first upload, the item's version_id reads "2".
                Host.ActiveDocument.Editor.Command("_QSAVE");
            });

            Assert.Equal("edited", File.ReadAllText(Host.ServerFile("Drive/Qsave/plan.dwg")));
            Assert.Equal("2", Host.Item("Drive/Qsave/plan.dwg").GetCustomProperty("version_id"));
        }

        [Fact]
        public void A_saved_package_is_packed_again_around_the_edited_drawing()
        {
            Host.Open(Host.LocalFile("qpack/pack.dwg", "first"));
            // The package is built from the local pack.dwg opened above and put as the cloud item.
            Host.Put("Drive/Qsave/pack.dwgzip", File.ReadAllBytes(Host.Package(Path.Combine(Host.Root, "local", "qpack", "out", "pack.dwgzip"))));
            Host.Run(() =>
            {
                OpenFromWebMobileCommand.OpenDrawingInEditor(Host.Download("Drive/Qsave/pack.dwgzip"));
                // The active document is the drawing unpacked from the package, so this edit is
                // what must be packed again into "hostdwg".
                File.WriteAllText(Host.ActiveDocument.Name, "edited");

                Host.ActiveDocument.Editor.Command("_QSAVE");
            });

            using var archive = ZipFile.OpenRead(Host.ServerFile("Drive/Qsave/pack.dwgzip"));
            Assert.Equal("edited", new StreamReader(archive.GetEntry("hostdwg").Open()).ReadToEnd());
        }

        [Fact]
        public void Offline_a_save_stays_on_this_computer_until_the_next_save_online()
        {
            // The private static flag is reset by reflection, so the result does not depend on
            // whether an earlier test already showed the offline warning.
            typeof(AppUI).GetProperty("HasShownSaveOfflineWarning", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Host.Put("Drive/QsaveOffline/plan.dwg", "first");
            var context = Host.Download("Drive/QsaveOffline/plan.dwg");
            Host.Run(() => OpenFromWebMobileCommand.OpenDrawingInEditor(context));
            File.WriteAllText(context.GetLocalPath(), "edited");

            NetworkListManager.ConnectedOverride = false;
            // Offline, _QSAVE shows the save connection dialog rather than the general error, and
            // it leaves the cloud copy at "first".
            Host.Run(() => Host.ActiveDocument.Editor.Command("_QSAVE"));
            Assert.NotNull(Host.LastShown("AcWebMob.Save.ConnectionError"));
            Assert.Null(Host.LastShown("AcWebMob.GeneralError"));
            Assert.Equal("first", File.ReadAllText(Host.ServerFile("Drive/QsaveOffline/plan.dwg")));

            // Null lifts the override, so the next _QSAVE runs online and uploads the edit kept
            // from the offline save.
            NetworkListManager.ConnectedOverride = null;
            Host.Run(() => Host.ActiveDocument.Editor.Command("_QSAVE"));
            Assert.Equal("edited", File.ReadAllText(Host.ServerFile("Drive/QsaveOffline/plan.dwg")));
        }

        [Fact]
        public async Task A_conflict_on_commit_overwrites_the_cloud_version_or_cancels()
        {
            Host.Put("Drive/SaveConflict/plan.dwg", "first");
            var context = Host.Download("Drive/SaveConflict/plan.dwg");
            File.WriteAllText(context.GetLocalPath(), "local");
            Host.Put("Drive/SaveConflict/plan.dwg", "cloud");

            // A response of 2 makes CommitAsync throw and keeps the cloud content. A response of
            // 1001 replaces that content with the local file and logs the replace event with a
            // waypoint.
            TaskDialog.Responder = dialog => 2;
            await Assert.ThrowsAsync<CCFSCloudConflictResolverException>(() => context.CommitAsync("test"));
            Assert.Equal("cloud", File.ReadAllText(Host.ServerFile("Drive/SaveConflict/plan.dwg")));

            TaskDialog.Responder = dialog => 1001;
            await context.CommitAsync("test");
            Assert.Equal("local", File.ReadAllText(Host.ServerFile("Drive/SaveConflict/plan.dwg")));
            Assert.NotNull(Host.LastEvent("Save Drawing Conflict Replace").Waypoint);
        }

        [Fact]
        public void The_size_warning_follows_the_users_tier_once_per_file()
        {
            const long MB = 1024 * 1024;
            // Clears the shown dialogs first, so null means this call showed no size warning.
            string Warned(string file, long size)
            {
                TaskDialog.Shown.Clear();
                AppUI.checkFileSize(file, size);
                return Host.LastShown("AcWebMob.Save.MaxFileSizeError")?.MainInstruction;
            }

            // An empty grant type gives the 10 MB limit. 11 * 1024 bytes passes, and 11 * MB =
            // 11,534,336 bytes is over 10,485,760 and warns. The same file does not warn a second
            // time.
            Host.Storage.setACAD360MappingValue("user_entitlements.grant_type", "");
            Assert.Null(Warned("/free.dwg", 11 * 1024));
            Assert.Equal("The drawing is larger than 10 MB.", Warned("/free.dwg", 11 * MB));
            Assert.Null(Warned("/free.dwg", 11 * MB));

            // With PRO1YEAR the limit is 30 MB, so 11 MB passes and 31 MB warns. With PROPLUS1YEAR
            // it is 40 MB, so 31 MB passes and 41 MB warns.
            Host.Storage.setACAD360MappingValue("user_entitlements.grant_type", "SUBSCRIPTIONS_PRO1YEAR");
            Assert.Null(Warned("/premium.dwg", 11 * MB));
            Assert.Equal("The drawing is larger than 30 MB.", Warned("/premium.dwg", 31 * MB));

            Host.Storage.setACAD360MappingValue("user_entitlements.grant_type", "SUBSCRIPTIONS_PROPLUS1YEAR");
            Assert.Null(Warned("/ultimate.dwg", 31 * MB));
            Assert.Equal("The drawing is larger than 40 MB.", Warned("/ultimate.dwg", 41 * MB));
            // Resets the grant type so later tests get the 10 MB limit again.
            Host.Storage.setACAD360MappingValue("user_entitlements.grant_type", "");
        }
    }
}
