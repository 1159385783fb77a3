/*
 * Serves as the AutoCAD extension entry point. On load it initializes the app object and hooks the
 * recent-documents open callback and the DM file lookup callback. It then reads the bundle's
 * PackageContents.xml version into AppVersion and the per-user registry. On unload it clears the
 * DM callback before uninitializing the app. CloudStorage.ConnectAsync sends AppVersion in its
 * user agent and headers, and it stays empty if the version read fails.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System.Xml.Serialization;
using System.Reflection;
using Autodesk.Windows;
using System.Windows.Controls;
using System.Linq;

[assembly: CommandClass(typeof(Autodesk.AutoCAD.AcCloudAccess.ThisApplication))]
[assembly: ExtensionApplication(typeof(Autodesk.AutoCAD.AcCloudAccess.ThisApplication))]

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Deserialization target for PackageContents.xml whose only mapped value is the AppVersion
    /// attribute.
    /// </summary>
    [Serializable]
    public class ApplicationPackage
    {
        [XmlAttribute("AppVersion")]
        public string AppVersion { get; set; }

    }

    public class ThisApplication : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        /// <summary>
        /// Empty until UpdateWebMobAppPackageVersion finds a version; CloudStorage reads it when
        /// building connection headers.
        /// </summary>
        static internal string AppVersion { get; private set; } = string.Empty;

        void Autodesk.AutoCAD.Runtime.IExtensionApplication.Initialize()
        {
            App.theApp.Initialize();

            Internal.WebMobileRecentDocs.OpenCallback = new Internal.WebMobileRecentDocsCallback(OpenRecentCommand.OpenRecent);

            Internal.DMFileUtil.GetDMFileCallback = new Internal.GetDMFileItemCallback(DMFilesHandlers.GetDMFile);

            UpdateWebMobAppPackageVersion();
        }

        // Reads the application version from the manifest file and stores it in the registry.
        private void UpdateWebMobAppPackageVersion()
        {
            // Every failure in locating, parsing or writing the version is swallowed, so loading
            // the extension does not fail here.
            try
            {
                var fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                DirectoryInfo dir = null;
                if (fileInfo != null)
                {
                    dir = fileInfo.Directory;

                    // Find our app bundle folder e.g.\0.\GlobalIntegration.bundle or \de-DE\GlobalIntegration.bundle
                    while ((dir != null) && !(dir.Name.EndsWith(".bundle")))
                        dir = dir.Parent;
                }
               
                // dir is null when no ancestor folder's name ends in .bundle, and then the version
                // is left unset.
                if (dir != null)
                {
                    var fullPath = Path.Combine( dir.FullName, "PackageContents.xml");
                    if (File.Exists(fullPath))
                    {
                        using (var reader = File.OpenRead(fullPath))
                        {
                            var serializer = new XmlSerializer(typeof(ApplicationPackage));
                            // A deserialization that does not yield an ApplicationPackage, or one
                            // with an empty AppVersion, leaves both AppVersion and the registry
                            // untouched.
                            if (serializer.Deserialize(reader) is ApplicationPackage appPackage)
                            {
                                if (!string.IsNullOrEmpty(appPackage.AppVersion))
                                {
                                    AppVersion = appPackage.AppVersion;
                                    var productId = HostApplicationServices.Current.MachineRegistryProductRootKey;
                                    RegistryKey reg = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey(productId);
                                    // Opens the WebMobile subkey for writing. When it is absent,
                                    // the product key is reopened writable to create it, and then
                                    // the version is written there.
                                    reg = reg.OpenSubKey("WebMobile", true);
                                    if (reg == null)
                                        reg = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey(productId, true).CreateSubKey("WebMobile");
                                    reg.SetValue("WebMobAppPackageVersion", appPackage.AppVersion);
                                    reg.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        #region PALETTE DOCKING AREA FIX
        private void ComponentManager_ItemInitialized(object sender, RibbonItemEventArgs e)
        {
        }
        #endregion

        void Autodesk.AutoCAD.Runtime.IExtensionApplication.Terminate()
        {
            Internal.DMFileUtil.GetDMFileCallback = null;
            App.theApp.Uninitialize();
        }
    }
}
