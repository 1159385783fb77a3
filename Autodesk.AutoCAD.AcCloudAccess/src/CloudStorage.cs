using Autodesk.AutoCAD.AcCloudAccess.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using AcCloudFilesDialog.Interfaces;

using System.Diagnostics;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Process-wide singleton that holds the native storage, the token and the navigation for the
    /// signed-in user.
    /// </summary>
    public class CloudStorage
    {
        private const string BackendAppId = "YOUR_BACKEND_APP_ID";

        #region singleton

        public static CloudStorage Instance { get; private set; } = new CloudStorage();
        private static AutoCADServicesImpl _acServicesImpl = new AutoCADServicesImpl();

        #endregion

        /// <summary>
        /// Native cloud storage utility
        /// </summary>
        public AcCloudFsMgd.CCFSCloudStorage Storage { get; private set; }

        /// <summary>
        /// Using the Storage, implmentation of a filesystem navigation.
        /// This expose cloud functions through Filesystem.
        /// </summary>
        public IFileSystemNavigation FileSystemNavigation { get; private set; }
        /// <summary>
        /// A non-null token is what IsConnected treats as an established connection, and
        /// ConnectionHelper compares it with the current token to detect changes.
        /// </summary>
        public OAuth2Token CurrentToken = null;

        public string OnlineUsername
        {
            get;
            private set;
        }

        /// <summary>
        /// Connect the Map cloudStorage instance to the cloud.
        /// This must be called before using CloudStorage services.
        /// If successfull, the method instanciate FileSystemNavigation.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // A change of user drops the old storage and token first. Returns early only while
            // the user is signed in and a token is held, and it does not compare the token.
            enforceSameLogin();
            if (IsConnected())
            {
                return true;
            }

            InitCCFS();

            // The token is cleared before connecting, so a failure partway through leaves the
            // storage reported as not connected.
            CurrentToken = null;

            OAuth2Token token = _acServicesImpl.GetOAuth2Token();
            if (token == null)
            {
                throw new System.ArgumentNullException("GetOAuth2Token() returned null token");
            }

            // An unhealthy token returns false, and because CurrentToken stays null the next call
            // retries.
            if (token.ErrorState != OAuth2Token.TokenErrorState.NoError)
            {
                return false;
            }

            Instance.Storage.setReachability(AcCloudFsMgd.CCFSReachability.CCFS_Reachable);

            //determine host application
            Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
            Process currentProcess = Process.GetCurrentProcess();
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(currentProcess.MainModule.FileName);
            string userAgent = string.Format("{0}/{1} AcCloudAccess/{2}", currentProcess.ProcessName, fileVersion.ProductVersion, ThisApplication.AppVersion);
            additionalHeaders["x-ads-arx-version"] = ThisApplication.AppVersion;
            additionalHeaders["x-ads-app-version"] = fileVersion.ProductVersion;
            additionalHeaders["x-ads-app-id"] = BackendAppId;
            additionalHeaders["x-ads-device-type"] = "Desktop ARX";
            await Storage.ConnectToACAD360OxygenAsync(token.Token, CultureInfo.CurrentCulture.Name, userAgent, true, additionalHeaders);
            // The token is set only after the connect call returns, so a thrown connect leaves the
            // storage not connected.
            CurrentToken = token;
            // turn AcCloudFsMgd interop layer into a DialogService compatible filesystem
            FileSystemNavigation = new CloudFileSystemNavigation(Storage);

            return true;
        }

        /// <summary>
        /// Basic initialization of the CCFS.
        /// This doesn't change the OAuth, it is strickly for the garbage colleting upload. 
        /// </summary>
        public bool InitCCFS()
        {
            // This runs first so that a change of user drops the old storage and the cache is
            // rebuilt in the new user's folder.
            enforceSameLogin();
            //short circuit if already initialized
            if (Storage != null)
            {
                return true;
            }

            // AutoCAD logging
            AcCloudFsMgd.CFSLogger.SetLoggerStrategy(CloudLogger.Instance);

            // first create a user data folder
            OnlineUsername = App.OnlineUsername;

            // Each online user gets a separate cache under LocalApplicationData\Autodesk, so
            // switching users never shares cached files.
            string cacheFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Autodesk",
                LocalResources.IDS_WebMobileData,
                App.OnlineUsername
                );

            DirectoryInfo userDirectory = new DirectoryInfo(cacheFolder);
            if (!userDirectory.Exists)
            {
                Directory.CreateDirectory(cacheFolder);
            }

            // next create a cache folder
            string cacheFileFolder = Path.Combine(cacheFolder, "cache");
            DirectoryInfo cacheDirectory = new DirectoryInfo(cacheFileFolder);
            if (!cacheDirectory.Exists)
            {
                Directory.CreateDirectory(cacheFileFolder);
                // A DirectoryInfo created before the folder existed caches Exists=false, so it is
                // recreated before the attributes are set.
                cacheDirectory = new DirectoryInfo(cacheFileFolder);     // refresh info against real file
            }

            // make folder hidden so nobody messes it up
            cacheDirectory.Attributes |= FileAttributes.Hidden;

            // create a new cache and connect to the backend
            Storage = new AcCloudFsMgd.CCFSCloudStorage(cacheFileFolder, _acServicesImpl.IsProdServer ? AcCloudFsMgd.CCFSACAD360Env.CCFS_ACAD360_prod : AcCloudFsMgd.CCFSACAD360Env.CCFS_ACAD360_qa);
            Storage.setReachability(AcCloudFsMgd.CCFSReachability.CCFS_Reachable);
            return true;
        }

        /// <summary>
        /// return true if cloud connection is established
        /// </summary>
        public bool IsConnected()
        {
            if (!_acServicesImpl.IsLoggedIn())
            {
                return false;
            }

            if (CurrentToken == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clear the CurrentUser, AcCloudFsMgd and CurrentToken if the current user is not the
        /// last FSNavigation.
        /// </summary>
        private void enforceSameLogin()
        {
            // A different username clears the storage and the token, and InitCCFS then recreates
            // both for the new user.
            if (OnlineUsername != App.OnlineUsername)
            {
                Storage = null;
                CurrentToken = null;
            }
        }
    }
}
