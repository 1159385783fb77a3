using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using AcCloudFsMgd;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.Windows;
using Xunit;
using HostApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Does the host's part for the tests: one main thread, on which the plug-in is loaded and
    /// its work runs with the host's synchronization context, and a cloud drive in a folder.
    /// </summary>
    public static class Host
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "accloud-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Server = Path.Combine(Root, "server");
        public static readonly string BundleDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BundleDir").Value;

        private static readonly BlockingCollection<Action> _mainLoop = new BlockingCollection<Action>();

        /// <summary>
        /// The host starts its main thread, and there loads the plug-in, before the first test.
        /// </summary>
        static Host()
        {
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("STUB_CLOUD_SERVER", Server);
            new Thread(() =>
            {
                foreach (var work in _mainLoop.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true }.Start();
            _mainLoop.Add(() => ((Autodesk.AutoCAD.Runtime.IExtensionApplication)new ThisApplication()).Initialize());
        }

        /// <summary>
        /// Runs the action on the host's main thread, and there works off what it posted until the
        /// async work it started has finished.
        /// </summary>
        public static void Run(Action action)
        {
            var done = new TaskCompletionSource();
            _mainLoop.Add(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new Autodesk.AutoCAD.Runtime.SynchronizationContext());
                    action();
                    Autodesk.AutoCAD.Runtime.SynchronizationContext.Run();
                    done.SetResult();
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        public static void Run(Func<Task> body)
        {
            ExceptionDispatchInfo error = null;
            async void Start()
            {
                try { await body(); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            }
            Run(Start);
            error?.Throw();
        }

        public static Document ActiveDocument => HostApplication.DocumentManager.MdiActiveDocument;

        public static Document Open(string path)
        {
            HostApplication.DocumentManager.AppContextOpenDocument(path);
            return ActiveDocument;
        }

        /// <summary>
        /// A file on this machine, outside the cloud drive.
        /// </summary>
        public static string LocalFile(string relativePath, string content)
        {
            var path = Path.Combine(Root, "local", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        public static string ServerFile(string cloudPath) => Path.Combine(Server, cloudPath);

        public static void Put(string cloudPath, string content) => Put(cloudPath, System.Text.Encoding.UTF8.GetBytes(content));

        public static void Put(string cloudPath, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ServerFile(cloudPath)));
            File.WriteAllBytes(ServerFile(cloudPath), content);
            File.SetLastWriteTimeUtc(ServerFile(cloudPath), DateTime.UtcNow);
        }

        public static CCFSCloudStorage Storage
        {
            get
            {
                CloudStorage.Instance.ConnectAsync().GetAwaiter().GetResult();
                return CloudStorage.Instance.Storage;
            }
        }

        /// <summary>
        /// The cloud item at a path such as "Drive/Folder/plan.dwg", found by listing the drive.
        /// </summary>
        public static CCFSCloudStorageItem Item(string cloudPath)
        {
            var parts = cloudPath.Split('/');
            var item = Storage.ListRootsAsync().Result.Single(i => i.Name == parts[0]);
            foreach (var part in parts.Skip(1))
                item = Storage.ListFolderAsync(item).Result.Single(i => i.Name == part);
            return item;
        }

        /// <summary>
        /// Opens the cloud item into a new work path, as the open command does once it is chosen.
        /// </summary>
        public static CloudFileContext Download(string cloudPath)
        {
            var item = Item(cloudPath);
            var context = new CloudFileContext(Storage, item, App.theApp.GenerateWorkingPath(item.Name, false));
            context.OpenAsync("test", null).GetAwaiter().GetResult();
            return context;
        }

        /// <summary>
        /// Opens folder/plan.dwg as the active document, with a placed xref and a loaded image that
        /// go into a package, and an unplaced xref and an embedded image that don't.
        /// </summary>
        public static Document DrawingWithReferences(string folder)
        {
            var doc = Open(LocalFile(folder + "/plan.dwg", "host drawing"));
            doc.Database.AttachXref(new Database(LocalFile(folder + "/refs/base.dwg", "referenced drawing")), XrefStatus.Resolved, 1);
            doc.Database.AttachXref(new Database(LocalFile(folder + "/refs/unused.dwg", "unplaced drawing")), XrefStatus.Resolved, 0);
            doc.Database.AttachImage(LocalFile(folder + "/refs/photo.png", "image"), false, true);
            doc.Database.AttachImage(LocalFile(folder + "/refs/logo.png", "embedded image"), true, true);
            return doc;
        }

        /// <summary>
        /// Packs the active drawing as the save command does: references staged, SAVEAS writes
        /// the drawing beside the package, and the package is zipped.
        /// </summary>
        public static string Package(string path)
        {
            string dwgSource = null;
            SaveToWebMobileCommand.GatherDependencies(path, ref dwgSource);
            ActiveDocument.Editor.Command("_saveas", "", dwgSource);
            SaveToWebMobileCommand.CopyHostDwgAndCreateZip(path);
            return path;
        }

        public static string[] Entries(string zipPath)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            return archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        public static TaskDialog LastShown(string id) => TaskDialog.Shown.LastOrDefault(d => d.Id == id);

        public static (string Waypoint, string State, System.Collections.Generic.Dictionary<string, string> Attributes) LastEvent(string name)
        {
            return CipUtils.Instance().Waypoints.LastOrDefault(w => w.Waypoint == "WayPoint Dataflow " + name);
        }
    }

    /// <summary>
    /// Every test starts signed in, online, connected, and with no answers set for the dialogs.
    /// </summary>
    public abstract class HostTest
    {
        protected HostTest()
        {
            Host.Run(() => { });
            TaskDialog.Responder = null;
            TaskDialog.Shown.Clear();
            NetworkListManager.ConnectedOverride = null;
            WSUtils.SignInFails = false;
            WSUtils.TokenFails = false;
            WSUtils.Login();
            _ = Host.Storage;
        }
    }
}
