using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AcCloudFsMgd;
using AcCloudFilesDialog.Extensions;
using Autodesk.AutoCAD.AcCloudAccess.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// The plug-in's state for the session: its log, analytics, the signed-in user, and the open
    /// drawings that belong to cloud items.
    /// </summary>
    public class App
    {
        public enum EntitlementLevel
        {
            Free,
            Premium,
            Ultimate,
        }

        private const string GrantTypeKey = "user_entitlements.grant_type";

        public static App theApp { get; } = new App();

        private readonly Dictionary<Document, CloudFileContext> _cloudDocuments = new Dictionary<Document, CloudFileContext>();

        public StreamWriter FileLogger { get; private set; }

        public AppAnalytics Analytics { get; private set; }

        /// <summary>
        /// The signed-in user's name, empty while nobody is signed in.
        /// </summary>
        public static string OnlineUsername
        {
            get { return new AutoCADServicesImpl().GetLoginUserName(); }
        }

        /// <summary>
        /// The same per-user folder that CloudStorage keeps its cache in.
        /// </summary>
        private static string UserDataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Autodesk", LocalResources.IDS_WebMobileData, OnlineUsername);
            }
        }

        /// <summary>
        /// A Pro Plus or Ultimate grant is Ultimate, a Pro or Premium grant is Premium, and anything
        /// else, no grant included, is Free.
        /// </summary>
        public static EntitlementLevel Level
        {
            get
            {
                string grant = GetACAD360MappingValue(GrantTypeKey).ToUpperInvariant().Replace("_", "");
                if (grant.Contains("PROPLUS") || grant.Contains("ULTIMATE"))
                {
                    return EntitlementLevel.Ultimate;
                }
                if (grant.Contains("PRO") || grant.Contains("PREMIUM"))
                {
                    return EntitlementLevel.Premium;
                }
                return EntitlementLevel.Free;
            }
        }

        /// <summary>
        /// Opens the log, which other sessions may share, and sets up analytics once.
        /// </summary>
        public void Initialize()
        {
            Directory.CreateDirectory(UserDataFolder);
            var stream = new FileStream(Path.Combine(UserDataFolder, "AcCloudAccess.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            FileLogger = new StreamWriter(stream) { AutoFlush = true };

            Analytics = new AppAnalytics();
            Analytics.Initialize();
        }

        public void Uninitialize()
        {
            CloudLogger.Instance.Cleanup();
            FileLogger?.Dispose();
            FileLogger = null;
        }

        /// <summary>
        /// The connected cloud user's value for key, "" when there is none.
        /// </summary>
        public static string GetACAD360MappingValue(string key)
        {
            return CloudStorage.Instance.Storage?.getACAD360MappingValue(key) ?? "";
        }

        /// <summary>
        /// A new path under the user's data folder on every call, so a caller looking for a path
        /// that does not exist yet always finds one.
        /// </summary>
        public string GenerateWorkingPath(string name, bool package)
        {
            string folder = Path.Combine(UserDataFolder, "work", Guid.NewGuid().ToString("N"));
            return Path.Combine(folder, package ? Path.ChangeExtension(name, ".dwgzip") : name);
        }

        public static bool IsCloudItemRenamed(string localPath, CCFSCloudStorageItem item)
        {
            return !string.Equals(Path.GetFileName(localPath), item.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when another session holds the file open.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public static bool isActiveOpenedDWGInEditor(string lowerPath)
        {
            return Application.DocumentManager.MdiActiveDocument?.Name.ToLower() == lowerPath;
        }

        /// <summary>
        /// The open document for the path, or for the cloud item; null when neither is open.
        /// </summary>
        public Document isDrawingAlreadyOpenedInEditor(string lowerPath, CCFSCloudStorageItem item)
        {
            foreach (Document doc in Application.DocumentManager)
            {
                if (doc.Name.ToLower() == lowerPath)
                {
                    return doc;
                }
                if (item != null && _cloudDocuments.TryGetValue(doc, out var context) && context.Item().Id == item.Id)
                {
                    return doc;
                }
            }
            return null;
        }

        public void AddCloudDocument(Document doc, CloudFileContext context)
        {
            if (!_cloudDocuments.ContainsKey(doc))
            {
                doc.CommandEnded += OnCloudDocumentCommandEnded;
            }
            _cloudDocuments[doc] = context;
        }

        public CloudFileContext GetCloudContextForDocument(Document doc)
        {
            return _cloudDocuments.TryGetValue(doc, out var context) ? context : null;
        }

        /// <summary>
        /// A cloud document that the user saves is committed through its context.
        /// </summary>
        private async void OnCloudDocumentCommandEnded(object sender, CommandEventArgs e)
        {
            Document doc = (Document)sender;
            CloudFileContext context = GetCloudContextForDocument(doc);
            if (e.GlobalCommandName != "QSAVE" || context == null)
            {
                return;
            }

            await RunTools.RunActionAsync(async () =>
            {
                // Offline the drawing stays saved on this computer, and the next save online
                // commits it.
                var status = await ConnectionHelper.EnforceConnectivityOrGoOfflineAsync();
                if (status == ConnectionHelper.ConnectionStatus.Offline)
                {
                    AppUI.ShowOfflineSaveWarning();
                    return;
                }
                if (status == ConnectionHelper.ConnectionStatus.No)
                {
                    AppUI.ShowTaskDialog(AppUI.AcWebMobSaveNotSignedInError);
                    return;
                }

                // A package is packed again around the drawing that was just saved.
                string path = context.GetLocalPath();
                if (path.IsDrawingPackage())
                {
                    string dwgSource = null;
                    SaveToWebMobileCommand.GatherDependencies(path, ref dwgSource);
                    SaveToWebMobileCommand.CopyHostDwgAndCreateZip(path);
                }

                context.Save();
                await context.CommitAsync(DateTime.Now.ToString(), doc);
            });
        }

        /// <summary>
        /// Saves the document in callerData to a new cloud name; true when that save was done.
        /// </summary>
        public async Task<bool> ResolveSaveConflictBySavingToNewName(object callerData)
        {
            SaveToWebMobileCommand cmd = new SaveToWebMobileCommand();
            if (callerData is Document doc)
            {
                cmd.CurrentDocument = doc;
            }
            cmd.SetCommandMode(SaveToWebMobileCommand.Mode.ResolveConflictSaveToNewDwgName);
            await cmd.RunCommand();
            return cmd.ResolveConflictDone;
        }
    }
}
