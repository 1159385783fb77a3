/*
 * Wraps a cloud file context for one storage item, forwarding open, save, commit and close to it,
 * and lets the user settle conflicts between the local and cloud versions. OpenAsync and
 * CommitAsync each give the context a callback that receives both versions, sends an analytics
 * event, shows a task dialog and resolves through a CCFSCloudConflictResolver according to the
 * button chosen. On open, the user may also keep a renamed copy of the other version, named by
 * GetUniqueConflictName from a listing of the item's parent folder. An unhandled button, or a
 * failed save-as, throws a resolver exception from the callback instead of returning a version.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcCloudFsMgd;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    public class CloudFileContext
    {
        /// <summary>
        /// Used for the open-conflict resolver and the folder listing, while CommitAsync's resolver
        /// is built on CloudStorage.Instance.Storage.
        /// </summary>
        private CCFSCloudStorage _cloudStorage;
        private CCFSCloudFileContext _context;
        private CCFSCloudStorageItem _file;

        public CloudFileContext(CCFSCloudStorage cloudStorage, CCFSCloudStorageItem file, String workPath)
        {
            _cloudStorage = cloudStorage;
            // The context is built once, from the same storage, item and work path, and every
            // later public method forwards to it.
            _context = new CCFSCloudFileContext(cloudStorage, file, workPath);
            _file = file;
        }

        
        /// <summary>
        /// tag is passed straight to the context's open, and the callback must return the version
        /// that the resolver settles on.
        /// </summary>
        public async Task OpenAsync(string tag, IProgress<double> progress)
        {
            await _context.OpenAsync(tag, async (CCFSCloudStorageVersion localVersion, CCFSCloudStorageVersion remoteVersion) =>
            {
                // Both times are converted to local time and written as the short date and short
                // time joined by a comma, then passed to the dialog under these two keys.
                var infoDict = new Dictionary<string, string>
                {
                    { "LocalFileTimeStamp", localVersion.CreationTime.ToLocalTime().ToShortDateString() + ", " + localVersion.CreationTime.ToLocalTime().ToShortTimeString() },
                    { "CloudFileTimeStamp", remoteVersion.CreationTime.ToLocalTime().ToShortDateString() + ", " + remoteVersion.CreationTime.ToLocalTime().ToShortTimeString() }
                };

                var sFileID = _file.RemoteId;
                var sFileName = _file.Name;
                // The file format is derived from the item's name only for the analytics events
                // that follow.
                var sFileFormat = App.theApp.Analytics.GetFileFormatFromFileSDK(sFileName);

                App.theApp.Analytics.SendOpenDrawingConflictDialogLoad(sFileID, sFileFormat);

                bool bRetainCopy = true;                                
                // bRetainCopy is filled through the out parameter, and nRet receives the chosen
                // button id that the switch below handles.
                int nRet = AppUI.ShowTaskDialog(AppUI.AcWebMobOpenVersionConflict, infoDict, out bRetainCopy);
                // AppUI.ShowTaskDialog caches the user's choice for the lifetime of the current AutoCAD session
                // but we don't want that in this case because we want to query the user each time.
                var hideableSettings = Autodesk.Windows.TaskDialog.HideableDialogSettingsDictionary;
                if (hideableSettings.ContainsKey(AppUI.AcWebMobOpenVersionConflict)) {
                    hideableSettings.Remove(AppUI.AcWebMobOpenVersionConflict);
                }

                // The name is computed before the switch and only when a copy is to be kept. With
                // no copy, the empty string is never passed to a resolver.
                string newName = bRetainCopy ?  await GetUniqueConflictName(localVersion.Item.Name) : String.Empty;
                var resolver = new CCFSCloudConflictResolver(_cloudStorage, localVersion, remoteVersion);
                switch (nRet)
                {
                    // Keep local: with a copy, the remote version is renamed to newName and the
                    // first version returned is used; without one, the remote version is
                    // overwritten.
                    case 1001:
                        App.theApp.Analytics.SendOpenDrawingConflictUseLocalVersion(sFileID, sFileFormat, bRetainCopy);
                        if (bRetainCopy) {
                            var overwriteRetainLocalResult = await resolver.ResolveByRenamingRemoteVersionAsync(newName);
                            return overwriteRetainLocalResult[0];
                        } 
                        return await resolver.ResolveByOverwritingRemoteVersionAsync();

                    // Keep cloud: with a copy, the local version is renamed to newName and the
                    // first version returned is used; without one, the local changes are
                    // discarded.
                    case 1002:
                        App.theApp.Analytics.SendOpenDrawingConflictUseCloudVersion(sFileID, sFileFormat, bRetainCopy);
                        if (bRetainCopy)
                        {
                            var discardRetainRemoteResult = await resolver.ResolveByRenamingLocalVersionAsync(newName);
                            return discardRetainRemoteResult[0];
                        }
                        return await resolver.ResolveByDiscardingLocalChangesAsync();

                    // Any other button id aborts the open by throwing a resolver exception that
                    // carries a default-constructed error.
                    default:
                        throw new CCFSCloudConflictResolverException(new CCFSCloudConflictResolverError());
                }

            }, progress);
        }

        /// <summary>
        /// Get a unique conflict name based on whether a copy already exists in the parent folder.
        /// For example, list the folder gives these two results:
        /// Folder
        ///     + drawing1.dwg
        ///     + drawing1_copy.dwg
        /// This function will return "drawing1_copy(1).dwg"
        /// </summary>
        /// <param name="path">Conflict file path</param>
        /// <returns>Unique file name</returns>
        private async Task<string> GetUniqueConflictName(string path)
        {
            // Fetch the filelist
            var parentItem = _cloudStorage.getParentItem(_file);
            // Only the parent folder of _file is listed, so the name is made unique among that
            // item's siblings and not anywhere else.
            var filelist = await _cloudStorage.ListFolderAsync(parentItem);

            // Use a HashSet of lowercase names for case-insensitive lookup
            var fileset = new HashSet<string>();
            foreach (var file in filelist) {
                fileset.Add(file.Name.ToLower());
            }

            // If there is no conflict name, just return the name
            String fNameWithoutExtn = System.IO.Path.GetFileNameWithoutExtension(path);
            // GetExtension keeps the dot, so drawing1.dwg splits into drawing1 and .dwg. A name
            // with no extension gives an empty extension, and the suffix then ends the name.
            String fExtn = System.IO.Path.GetExtension(path);
            String newInsert = "_copy";
            String newName = fNameWithoutExtn + newInsert + fExtn;
            // With no sibling named drawing1_copy.dwg in any letter case, that name is returned at
            // once.
            if (!fileset.Contains(newName.ToLower())) {
                return newName;
            }
                
            var newNameInsert = 1;
            // The counter starts at 1 and is incremented after each use, so drawing1_copy(1).dwg,
            // drawing1_copy(2).dwg and so on are tried until one is absent; the listing is finite,
            // so the loop ends.
            do {
                newInsert = String.Format("_copy({0})", newNameInsert++);
                newName = fNameWithoutExtn + newInsert + fExtn;
            }
            while (fileset.Contains(newName.ToLower()));
            return newName;
        }

        public void Save()
        {
            _context.Save();
        }

        /// <summary>
        /// nextVersionTags goes to the context's commit, and callerData is handed unchanged to
        /// App.theApp.ResolveSaveConflictBySavingToNewName only when save-as is chosen.
        /// </summary>
        public async Task CommitAsync(string nextVersionTags, object callerData = null)
        {
            await _context.CommitAsync(nextVersionTags,
                async (CCFSCloudStorageVersion localVersion, CCFSCloudStorageVersion remoteVersion) =>
                {
                    var sFileID = Item().RemoteId;
                    var sFileName = Item().Name;
                    var sFileFormat = App.theApp.Analytics.GetFileFormatFromFileSDK(sFileName);

                    App.theApp.Analytics.SendSaveDrawingConflictDialogLoad(sFileID, sFileFormat);

                    CCFSCloudConflictResolver resolver = new CCFSCloudConflictResolver(CloudStorage.Instance.Storage, localVersion, remoteVersion);
                    // This dialog takes no info dictionary and offers no retained copy, so only
                    // the returned button id matters.
                    int nRet = AppUI.ShowTaskDialog(AppUI.AcWebMobSaveVersionConflict);
                    switch (nRet)
                    {
                        //overwrite
                        case 1001:
                            App.theApp.Analytics.SendSaveDrawingConflictReplace(sFileID, sFileFormat);
                            return await resolver.ResolveByOverwritingRemoteVersionAsync();

                        //save as
                        case 1002:
                            App.theApp.Analytics.SendSaveDrawingConflictSaveAs(sFileID, sFileFormat);
                            // Save-as runs first, and the local changes are discarded only if it
                            // reports success; otherwise the commit is aborted with a resolver
                            // exception.
                            bool bIsSaveAsSuccess = await App.theApp.ResolveSaveConflictBySavingToNewName(callerData);
                            if (bIsSaveAsSuccess)
                            {
                                return await resolver.ResolveByDiscardingLocalChangesAsync();
                            }
                            throw new CCFSCloudConflictResolverException(new CCFSCloudConflictResolverError());

                        //exit
                        default:
                            throw new CCFSCloudConflictResolverException(new CCFSCloudConflictResolverError());
                    }
                });
        }

        public void Close()
        {
            _context.Close();
        }

        /// <summary>
        /// Returns the path of the local working copy as reported by the underlying context.
        /// </summary>
        public string GetLocalPath()
        {
            return _context.getLocalPath();
        }

        /// <summary>
        /// Returns the item given to the constructor, which CommitAsync also reads for its
        /// analytics ids.
        /// </summary>
        public CCFSCloudStorageItem Item()
        {
            return _file;
        }
    }
}
