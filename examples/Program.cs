// The host's part, done by hand because the host program is not here: load the plug-in from its
// bundle, start it through its extension-application attribute, run a command by name, call the
// recent-documents and DM-file callbacks, and unload it.
//
//   Start [--open CLOUD_PATH] [--dmfile PATH] [--recent PATH] [--command NAME]
//
// --open opens a drawing of the cloud drive into a work path through the plug-in's file context,
// as its open command does once the user has chosen it in the cloud files dialog (a WPF window,
// which doesn't run here). A PATH of @ stands for that work path.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

var bundle = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "BundleDir").Value;
var plugin = Assembly.LoadFrom(Path.Combine(bundle, "Contents", "AcCloudAccess.dll"));
var application = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
application.Initialize();
Console.WriteLine("Loaded " + plugin.Location);
var webMobileKey = Registry.CurrentUser.OpenSubKey(Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.MachineRegistryProductRootKey + @"\WebMobile");
Console.WriteLine("Package version in the host registry: " + webMobileKey?.GetValue("WebMobAppPackageVersion"));

string opened = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    string value = args[i + 1] == "@" ? opened : args[i + 1];
    switch (args[i])
    {
        case "--open":
            opened = Host.OpenFromCloud(value);
            break;
        case "--dmfile":
            LookUp(value);
            break;
        case "--recent":
            Host.Run(() => WebMobileRecentDocs.OpenCallback(value));
            Console.WriteLine("Active drawing: " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Name);
            break;
        case "--command":
            var command = plugin.GetCustomAttributes<CommandClassAttribute>().SelectMany(c => c.Type.GetMethods())
                .First(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == value);
            Host.Run(() => command.Invoke(null, null));
            break;
    }
}

application.Terminate();
Console.WriteLine("Unloaded");

static void LookUp(string path)
{
    var data = new DMFileData();
    bool found = DMFileUtil.GetDMFileCallback(path, data);
    Console.WriteLine(found ? $"DM file {path}: id {data.mstrID}, path {data.mstrRelPath}" : $"DM file {path}: not a cloud drawing");
}

static class Host
{
    /// <summary>
    /// Runs the action on the host's main loop until the async work it started has finished.
    /// </summary>
    public static void Run(Action action)
    {
        System.Threading.SynchronizationContext.SetSynchronizationContext(new Autodesk.AutoCAD.Runtime.SynchronizationContext());
        action();
        Autodesk.AutoCAD.Runtime.SynchronizationContext.Run();
    }

    public static string OpenFromCloud(string cloudPath)
    {
        CloudStorage.Instance.ConnectAsync().Wait();
        var storage = CloudStorage.Instance.Storage;
        var parts = cloudPath.Split('/');
        var item = storage.ListRootsAsync().Result.First(r => r.Name == parts[0]);
        foreach (var part in parts.Skip(1))
            item = storage.ListFolderAsync(item).Result.First(r => r.Name == part);
        var context = new CloudFileContext(storage, item, App.theApp.GenerateWorkingPath(item.Name, false));
        context.OpenAsync(DateTime.Now.ToString(), null).Wait();
        Console.WriteLine($"Opened {cloudPath} into {context.GetLocalPath()}");
        return context.GetLocalPath();
    }
}
