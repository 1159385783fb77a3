/*
 * Loads the built bundle the way the host does and checks its extension life cycle. Initialize
 * must write the package version to the registry, create the analytics, hook the recent-documents
 * and DM-file callbacks, and start the log under the signed-in user's folder. Terminate must
 * unhook the DM-file callback. Everything is reached by reflection or dynamic through the bundle's
 * own load context, whose types are separate from those this test assembly uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.AcCloudAccess;
using Xunit;

namespace Tests
{
    public class PluginTests : HostTest
    {
        /// <summary>
        /// Loads the bundle's assemblies on their own, as a freshly started host does.
        /// </summary>
        private class BundleLoadContext : AssemblyLoadContext
        {
            private readonly string _folder;
            /// <summary>
            /// Passing true makes the context collectible, which the Unload call at the end of the
            /// test needs.
            /// </summary>
            public BundleLoadContext(string folder) : base(true) { _folder = folder; }

            /// <summary>
            /// Dependencies resolve only from the bundle's Contents folder. Returning null lets the
            /// default context resolve the rest, such as framework assemblies.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(_folder, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void The_host_loads_the_bundle_and_unloads_it()
        {
            var contents = Path.Combine(Host.BundleDir, "Contents");
            var context = new BundleLoadContext(contents);
            var plugin = context.LoadFromAssemblyPath(Path.Combine(contents, "AcCloudAccess.dll"));
            // Stubs is loaded through the same context so the statics read below are the ones the
            // plug-in set, not the copies in the test's own context.
            var stubs = context.LoadFromAssemblyName(new AssemblyName("Stubs"));
            // The extension class is the first constructor argument of the assembly's
            // ExtensionApplication attribute. It is matched by name because the attribute type
            // comes from the bundle's own Stubs.
            var type = (Type)plugin.GetCustomAttributesData().Single(a => a.AttributeType.Name == "ExtensionApplicationAttribute").ConstructorArguments[0].Value;
            var application = Activator.CreateInstance(type);
            var extension = type.GetInterface("IExtensionApplication");
            object Static(string typeName, string property) => stubs.GetType(typeName).GetProperty(property).GetValue(null);

            extension.GetMethod("Initialize").Invoke(application, null);

            dynamic host = Static("Autodesk.AutoCAD.DatabaseServices.HostApplicationServices", "Current");
            dynamic registry = Static("Autodesk.AutoCAD.Runtime.Registry", "CurrentUser");
            dynamic webMobile = registry.OpenSubKey((string)host.MachineRegistryProductRootKey + @"\WebMobile");
            Assert.Equal("1.0.0", (string)webMobile.GetValue("WebMobAppPackageVersion"));
            Assert.NotNull(((dynamic)plugin.GetType(typeof(App).FullName).GetProperty("theApp").GetValue(null)).Analytics);
            Assert.NotNull(Static("Autodesk.AutoCAD.Internal.WebMobileRecentDocs", "OpenCallback"));
            Assert.NotNull(Static("Autodesk.AutoCAD.Internal.DMFileUtil", "GetDMFileCallback"));
            Assert.True(File.Exists(Path.Combine(Host.Root, "data", "Autodesk", "CloudDrawingsData", App.OnlineUsername, "AcCloudAccess.log")));

            extension.GetMethod("Terminate").Invoke(application, null);

            // After Terminate, the DM-file callback must be cleared again.
            Assert.Null(Static("Autodesk.AutoCAD.Internal.DMFileUtil", "GetDMFileCallback"));
            context.Unload();
        }
    }
}
