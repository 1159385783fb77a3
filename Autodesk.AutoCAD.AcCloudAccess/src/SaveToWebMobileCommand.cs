/*
 * Saves a drawing to a cloud folder picked in a save dialog, either as a plain drawing or as a
 * .dwgzip package that also holds its resolved, referenced xrefs and its loaded, non-embedded
 * raster images. RunCommandCoreAsync shows the dialog and turns away package names that clash with
 * references. It then picks a local working file, opens a CloudFileContext on it and either
 * commits that context directly or hands it to SaveAsDrawing. SaveAsDrawing runs SAVEAS and
 * finishes the cloud side in a CommandEnded handler, which zips, saves, commits and registers the
 * document with App. Packaging is two steps that must run in this order: GatherDependencies fills
 * a "package" staging folder beside the target, and CopyHostDwgAndCreateZip, once the host drawing
 * is written, adds it, zips the folder and deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AcCloudFilesDialog.Interfaces;
using System.IO.Compression;
using AcCloudFsMgd;

using Autodesk.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    class SaveToWebMobileCommand : WebMobileCommand
    {
        /// <summary>
        /// SaveToWebMobileCommand is the user's own save. ResolveConflictSaveToNewDwgName runs
        /// SAVEAS from a queued command string with FILEDIA off. ResolveConflictChangeDwgName skips
        /// SAVEAS and commits and closes the opened context.
        /// </summary>
        public enum Mode { SaveToWebMobileCommand, ResolveConflictSaveToNewDwgName, ResolveConflictChangeDwgName };
        private Mode CommandMode { get; set; }

        /// <summary>
        /// Set only after a cloud context opened and was either committed or passed to
        /// SaveAsDrawing; App returns it after RunCommand to say whether the conflict was resolved.
        /// </summary>
        public bool ResolveConflictDone { get; private set; } = false;

        /// <summary>
        /// Defaults to the document that is active when the command object is built; App's conflict
        /// path replaces it with the document it was given.
        /// </summary>
        public Document CurrentDocument { get; set; } = Application.DocumentManager.MdiActiveDocument;

        public void SetCommandMode(Mode mode)
        {
            CommandMode = mode;

            // Only the two conflict modes clear the inherited CreateNewSynchronizationContext
            // flag; the plain save mode leaves it as the base class set it.
            if (mode == Mode.ResolveConflictSaveToNewDwgName || mode == Mode.ResolveConflictChangeDwgName)
                CreateNewSynchronizationContext = false;
        }

        public override async Task RunCommandCoreAsync()
        {
            // The command ends quietly when there is no connection; the check runs again once the
            // dialog has closed.
            if (!(await ConnectionHelper.EnforceConnectivityAsync())) return;

            List<IFileSystemItem> folderPath = await GetFolderPathForCurrentDocument();
            // An empty folder path ends the command before any dialog is shown.
            if (folderPath.Count < 1)
                return;

            string filename = null;
            // The drawing's name without its extension is appended as a file item after the folder
            // items, so Plan.dwg adds an item named Plan; when RemoveDrawingExtension returns
            // false, no item is added.
            if (PathTools.RemoveDrawingExtension(out filename, CurrentDocument.Name) == true)
                folderPath.Add(new SimpleFileItem() { Name = filename });

            SaveResult res;
            try
            {
                bool bReLoop;                
                // The dialog comes back only after a package name clashes with a reference; every
                // other outcome leaves the loop after one pass.
                do
                {
                    bReLoop = false;
                    // The last argument only checks for existence: it is true when the drawing has
                    // at least one resolved, referenced xref or loaded, non-embedded raster image,
                    // and nothing is copied.
                    res = GetCloudDialogService().ShowSaveDialog(CloudStorage.Instance.FileSystemNavigation,
                        GetRcProxy(), GetErrorDlg(), folderPath, GatherDependencies(CurrentDocument?.Database, true));
            
                    if( res != null && res.PackageReferencedFiles) {

                        // The package's host is treated as a .dwg of the same base name, so
                        // Site.dwgzip gives Site.dwg, and that is the name checked against the
                        // references.
                        string strzipHostName = Path.ChangeExtension(res.FileName, ".dwg");
                        bool bHostNameExists = false, bDlgReferenceNameConflict = false;
                        string strReferenceConflictName = null;
                        XrefNameConflict(CurrentDocument?.Database, strzipHostName, 
                            out bHostNameExists, out bDlgReferenceNameConflict, out strReferenceConflictName );
                        // A resolved xref with the host's file name is an error; the user is told
                        // and the dialog is shown again so another name can be chosen.
                        if (bHostNameExists == true)
                        {
                            Dictionary<string, string> nameTranslationTable = new Dictionary<string, string>();
                            nameTranslationTable.Add("Filename", Path.GetFileNameWithoutExtension(strzipHostName));
                            AppUI.ShowTaskDialog("AcWebMob.Save.DuplicateReferenceNameError", nameTranslationTable);

                            bReLoop = true;
                        }
                        else if( bDlgReferenceNameConflict == true)
                        {
                            Dictionary<string, string> nameTranslationTable = new Dictionary<string, string>();
                            nameTranslationTable.Add("Filename", strReferenceConflictName);

                            // Two references with one file name would collide in the package
                            // folder, where each one is copied under its bare file name and a
                            // second copy is skipped. A result of 1002 or 2 cancels the save by
                            // clearing res; any other result lets it go on.
                            int nRes = AppUI.ShowTaskDialog("AcWebMob.Save.ConflictingReferencesError", nameTranslationTable);
                            if (nRes == 1002 || 
                                nRes == 2)
                                res = null;
                        }
                    }

                } while (bReLoop == true);


                if (res != null)
                {
                    App.theApp.Analytics.SendFileSystemScreenLoaded(false);
                }
            }
            catch (Exception ex)
            {
                // Failure analytics are sent only while CipUtils reports it is operational; the
                // exception is rethrown either way, so the command still fails.
                if (CipUtils.Instance() != null &&
                    CipUtils.Instance().IsOperational())
                {
                    ex.GetBaseException();
                    App.theApp.Analytics.SendFileSystemScreenFailed(false, ex.Message);
                }

                throw;
            }

            if (res != null)
            {
                // Connectivity is checked again now that the dialog has closed, before anything is
                // created in the cloud.
                if (!(await ConnectionHelper.EnforceConnectivityAsync())) return;

                CCFSCloudStorageItem item = null;
                string workfile = null;

                // With no existing item chosen, a new cloud item is created in the chosen folder
                // from the drawing's current file on disk; its working file is generated further
                // down.
                if (res.SelectedFile == null) // no item selected, this is a new file
                {
                    CloudFileSystemNavigation.CloudFileSystemItem folder = (res.SaveDirectory as CloudFileSystemNavigation.CloudFileSystemItem);
                    item = (await CloudStorage.Instance.Storage.CreateItemAsync(folder.InternalItem, res.FileName, CurrentDocument.Database.Filename, true)).Item;
                }
                else // selected item is in file system
                {
                    item = (res.SelectedFile as CloudFileSystemNavigation.CloudFileSystemItem).InternalItem;
                    // The item's recorded LOCALPATH is forced to .dwg so it can be matched against
                    // the active document and checked for a lock; a missing property stays null
                    // through ChangeExtension and skips the block below.
                    string strLocalPath = CloudStorage.Instance.Storage.getItemUserProperty(item, "LOCALPATH");
                    strLocalPath = Path.ChangeExtension(strLocalPath, ".dwg");

                    if (!string.IsNullOrEmpty(strLocalPath))
                    {
                        // A plain save of the drawing that is already active becomes a QSAVE and
                        // ends here; App's CommandEnded handler commits QSAVEs of documents
                        // registered with AddCloudDocument. Conflict modes skip this and go on to
                        // the lock check.
                        if (App.isActiveOpenedDWGInEditor(strLocalPath.ToLower()) && CommandMode == Mode.SaveToWebMobileCommand)
                        {
                            List<string> args = new List<string> { "_QSAVE" };
                            ExecuteSaveCommand(args);
                            return;
                        }
                        else if (App.IsFileLocked(strLocalPath))
                        {
                            Dictionary<string, string> nameTranslationTable = new Dictionary<string, string>();
                            nameTranslationTable.Add("Filename", Path.GetFileName(strLocalPath));
                            AppUI.ShowTaskDialog("AcWebMob.Save.DWGFileLockedError", nameTranslationTable);
                            return;
                        }
                        else if (res.PackageReferencedFiles)   //dwg to dwgzip conversion                            
                            strLocalPath = Path.ChangeExtension(strLocalPath, ".dwgzip");

                        workfile = strLocalPath;
                    }
                }

                // No file already on disk is ever reused, the item's own recorded local copy
                // included: the loop swaps in generated paths, each in a new GUID-named folder,
                // until one does not exist.
                if (workfile == null)
                    workfile = App.theApp.GenerateWorkingPath(res.FileName, res.PackageReferencedFiles);
                while (System.IO.File.Exists(workfile))
                    workfile = App.theApp.GenerateWorkingPath(res.FileName, res.PackageReferencedFiles);

                CloudFileContext fileContext = new CloudFileContext(CloudStorage.Instance.Storage, item, workfile);
                // Nothing more happens unless OpenInBackgroundAsync reports success for the
                // context that pairs the cloud item with the working file.
                if (await OpenInBackgroundAsync(fileContext))
                {
                    // Renaming needs no SAVEAS: the opened context is saved, committed with the
                    // current time string and closed.
                    if (CommandMode == Mode.ResolveConflictChangeDwgName)
                    {
                        fileContext.Save();

                        await fileContext.CommitAsync(System.DateTime.Now.ToString());
                        fileContext.Close();
                    }
                    else
                        SaveAsDrawing(fileContext, res.PackageReferencedFiles);

                    ResolveConflictDone = true;
                }
            }
        }

        /// <summary>
        /// Derives the package layout from a .dwgzip path. For ...\w\Plan .dwgzip it gives dwgName
        /// Plan.dwg, dwgSource ...\w\Plan.dwg and the staging folder ...\w\package, so the host
        /// drawing and the staging folder always sit beside the package.
        /// </summary>
        static void GetPathsFromDwgzipPath(string path, ref string dwgzipStagingFolder, ref string dwgName, ref string dwgSource)
        {
            string strfolderName = Path.GetDirectoryName(path);
            dwgName = Path.GetFileNameWithoutExtension(path);
            dwgName = dwgName.TrimEnd();        //fieldworker client seems to attach spaces to the end of the filename, so trim
            dwgName = dwgName + ".dwg";

            dwgSource = Path.Combine(strfolderName, dwgName);
            dwgzipStagingFolder = Path.Combine(strfolderName, "package");
        }

        public static bool HasDependencies(Database db)
        {
            // True at the first resolved, referenced xref or loaded, non-embedded raster image;
            // nothing is copied in this mode.
            return GatherDependencies(db, true);
        }

        /// <summary>
        /// First packaging step. It makes sure the staging folder beside the package exists, copies
        /// references into it and returns the host drawing's path through dwgSource. The references
        /// come from the active document's database, not from any document passed in.
        /// </summary>
        public static void GatherDependencies(string path, ref string dwgSource)
        {
            string dwgzipStagingFolder = null;
            string dwgName = null;
            GetPathsFromDwgzipPath(path, ref dwgzipStagingFolder, ref dwgName, ref dwgSource);

            if (!Directory.Exists(dwgzipStagingFolder))
                Directory.CreateDirectory(dwgzipStagingFolder);

            GatherDependencies(Application.DocumentManager?.MdiActiveDocument?.Database, false, dwgzipStagingFolder);
        }

        /// <summary>
        /// Second packaging step, run after GatherDependencies has filled the staging folder and
        /// after the host drawing has been written. It deletes the old package and copies the host
        /// in as hostdwg next to an empty version marker file. It then zips the folder's contents,
        /// without the folder itself, into the package path and removes the staging folder.
        /// </summary>
        public static void CopyHostDwgAndCreateZip(string path)
        {
            //first clear out the existing package file...
            System.IO.File.Delete(path);

            string dwgzipStagingFolder = null;
            string dwgName = null;
            string dwgSource = null;
            GetPathsFromDwgzipPath(path, ref dwgzipStagingFolder, ref dwgName, ref dwgSource);

            string strDstPath = Path.Combine(dwgzipStagingFolder, "hostdwg");
            System.IO.File.Copy(dwgSource, strDstPath);

            // clear the read-only attribute since autocad keeps the host dwg file
            // as read-only, and File.Copy just copies the attributes.
            System.IO.File.SetAttributes(strDstPath, File.GetAttributes(strDstPath) & ~FileAttributes.ReadOnly);

            System.IO.File.Create(Path.Combine(dwgzipStagingFolder, AcCloudFilesDialog.Interfaces.Constants.PACKAGEVERSION_FILENAME)).Close();

            ZipFile.CreateFromDirectory(dwgzipStagingFolder, path, CompressionLevel.Optimal, false);

            // Removing the folder keeps the next run's File.Copy of hostdwg, which does not
            // overwrite, from failing on a leftover copy.
            Directory.Delete(dwgzipStagingFolder, true);
        }

        /// <summary>
        /// Writes the open drawing with SAVEAS to the context's local path, or for a package to the
        /// .dwg beside the .dwgzip, and does the cloud work in a CommandEnded handler once SAVEAS
        /// ends.
        /// </summary>
        public void SaveAsDrawing(CloudFileContext context, bool bPackageRefs)
        {

            //override Repath Xref's dialog setting settings
            using (SaveToWebMobileCommand.RepathXrefsTaskDialogOverride repathSettings = new SaveToWebMobileCommand.RepathXrefsTaskDialogOverride())
            {
                string strPath = context.GetLocalPath();

                string strDwgSource = null;
                // References are copied before SAVEAS because only the host is added afterwards;
                // strDwgSource then names the .dwg that SAVEAS has to write.
                if (bPackageRefs  )
                    GatherDependencies(strPath, ref strDwgSource);

                // In the command-string mode FILEDIA is turned off so SAVEAS reads its answers
                // from the queued string and not from a file dialog; the handler turns it back on.
                SysvarOff filediaoff = CommandMode == Mode.ResolveConflictSaveToNewDwgName ? new SysvarOff("FILEDIA") : null;
                // Declared before it is assigned so the lambda can unsubscribe itself after the
                // first SAVEAS it sees; other commands ending on the document pass through
                // untouched.
                CommandEventHandler handler = null;
                handler = new CommandEventHandler(async (object o, CommandEventArgs e) =>
                {
                    if (e.GlobalCommandName == "SAVEAS")
                    {
                        // The zip is built only now, because CopyHostDwgAndCreateZip copies the
                        // host .dwg that SAVEAS has just written.
                        if (bPackageRefs)
                            CopyHostDwgAndCreateZip(strPath);

                        context.Save();

                        await context.CommitAsync(System.DateTime.Now.ToString());
                        WebMobileRecentDocs.SupressRecentDocuments(false);
                        // Registering the document makes App commit its later QSAVEs through this
                        // same context.
                        App.theApp.AddCloudDocument(CurrentDocument, context);
                        Database db = Application.DocumentManager?.MdiActiveDocument?.Database;

                        App.theApp.Analytics.SendSaveDrawingSuccess(context.Item(), db, bPackageRefs);
                        CurrentDocument.CommandEnded -= handler;

                        if (filediaoff != null)
                            filediaoff.Dispose();

                        // The size check uses the item's recorded LOCALPATH, forced to .dwg, and
                        // the item's size as the context reports it.
                        AppUI.checkFileSize(Path.ChangeExtension(
                            CloudStorage.Instance.Storage.getItemUserProperty(context.Item(), "LOCALPATH"), 
                            ".dwg"),context.Item().Size);
                    }
               
                    return;
                });

                CurrentDocument.CommandEnded += handler;

                // An empty format keeps the default; a default save format named native, or whose
                // name ends in dwg, leaves it empty, and any other default is replaced by _2018.
                string format = string.Empty;
                //_2018 is the most recent format this client supports
                DocumentSaveFormat saveformat = Application.DocumentManager.DefaultFormatForSave;
                string fmt = saveformat.ToString().ToLower();
                if (fmt != "native" && !fmt.EndsWith("dwg"))
                {
                    format = "_2018";
                }
                
                // In this mode the answers go out as one string through SendStringToExecute: each
                // newline enters a value, and a trailing y answers the overwrite prompt when the
                // target already exists.
                if (CommandMode == Mode.ResolveConflictSaveToNewDwgName)
                { 
                    StringBuilder strBuilder = new StringBuilder();
                    strBuilder.Append("_saveas "); 
                    strBuilder.Append(format + " ");
                    strBuilder.Append(bPackageRefs ? strDwgSource : strPath); 
                    strBuilder.Append("\n");
                    
                    if (File.Exists(bPackageRefs ? strDwgSource : strPath))
                        strBuilder.Append("y\n");
                    
                    CurrentDocument.SendStringToExecute(strBuilder.ToString(), false, false, false);
                }
                else
                {
                    // The plain save passes the same answers as arguments to Editor.Command,
                    // adding _y when the target file already exists.
                    List<string> args = new List<string> { "_saveas", format, bPackageRefs ? strDwgSource : strPath };
                    if (File.Exists(bPackageRefs ? strDwgSource : strPath)) args.Add("_y");

                    ExecuteSaveCommand(args);
                }
            }
        }

        private void ExecuteSaveCommand(List<string> cmdArgs)
        {
            // Recent-document tracking stays suppressed until SaveAsDrawing's SAVEAS handler
            // switches it back on.
            WebMobileRecentDocs.SupressRecentDocuments(true);

            //Managed application context runs asynchronously and returns control immediately from the Editor.Command(args),
            //causing timing issues with the main cloud connection code that tries to retrieve the new file in the RecentDocuments collection.
            //ExecuteInCommandContextAsync wraps the Editor.Command(args) to run synchronously and return control when complete.
            if (Application.DocumentManager.IsApplicationContext)
            {
                Application.DocumentManager.ExecuteInCommandContextAsync((obj) => {
                    // CMDECHO is turned off only while the command runs, and only when it was 1,
                    // so the command's prompts are not echoed.
                    using (new SysvarOff("CMDECHO"))
                    {
                        CurrentDocument.Editor.Command(cmdArgs.ToArray());
                        return Task.Delay(0);
                    }
                }, null).GetAwaiter().GetResult();
            }
            else
            {
                using (new SysvarOff("CMDECHO"))
                {
                    // Already inside a command context, the command is started directly with
                    // CommandAsync under the same CMDECHO setting.
                    CurrentDocument.Editor.CommandAsync(cmdArgs.ToArray());
                }
            }
        }

        /// <summary>
        /// Finds the file-name clashes that a flat package folder can't hold. bHostNameConflict is
        /// set when a resolved, referenced xref has strHostName's name. bReferenceConflict and
        /// strConflictName are set when two such xrefs, or failing that two loaded, non-embedded
        /// raster images, share a file name, compared case-insensitively. Images are compared only
        /// with each other, never with xrefs or the host.
        /// </summary>
        static void XrefNameConflict(Database db, string strHostName, out bool bHostNameConflict, out bool bReferenceConflict, out string strConflictName)
        {
            bHostNameConflict = false;
            bReferenceConflict = false;
            strConflictName = null;
            // collect references

            HashSet<string> references = new HashSet<string>();
            XrefGraph xg = db.GetHostDwgXrefGraph(false);

            for (int i = 0; i < xg.NumNodes; i++)
            {
                XrefGraphNode node = xg.GetXrefNode(i);
                ObjectId id = node.BlockTableRecordId;
                if (!id.IsNull)
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        BlockTableRecord rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead, false);
                        if (rec.GetBlockReferenceIds(true, false).Count == 0)
                            continue; // also don't back up - has no ref   
                        if (rec.XrefStatus == XrefStatus.Resolved)
                        {
                            string strFullName = node.Database.Filename;
                            string strDbReferenceName = Path.GetFileName(strFullName).ToLower();

                            if (string.Compare(strHostName, strDbReferenceName, StringComparison.CurrentCultureIgnoreCase) == 0)
                                bHostNameConflict = true;

                            // For example, xrefs ...\a\Wall.dwg and ...\b\WALL.dwg both become
                            // wall.dwg, and strConflictName is WALL.dwg, taken from the second
                            // one.
                            if (references.Contains(strDbReferenceName)){
                                bReferenceConflict = true;
                                strConflictName = Path.GetFileName(strFullName);
                            }

                            // With both flags set, nothing left in the scan can change the result,
                            // so it stops early.
                            if (bHostNameConflict && bReferenceConflict)
                                return;

                            // After the first duplicate the set stops growing, and the scan goes
                            // on only to look for a host clash.
                            if( !bReferenceConflict)
                                references.Add(strDbReferenceName);
                        }
                    }
                }
            }

            // An xref duplicate is enough on its own; images are checked only when the xrefs are
            // clear.
            if (bReferenceConflict)
                return;

            // The set is emptied so that images are compared only among themselves.
            references.Clear();
            // Raster images
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId rasterDictionaryID = RasterImageDef.GetImageDictionary(db);
                if (!rasterDictionaryID.IsNull)
                {
                   
                     using ( DbDictionaryEnumerator de = ((DBDictionary)tr.GetObject(rasterDictionaryID, OpenMode.ForRead)).GetEnumerator() ){

                        while (de.MoveNext())
                        {
                            ObjectId id = de.Value;
                            RasterImageDef def = (RasterImageDef)tr.GetObject(id, OpenMode.ForRead);
                            // Embedded or unloaded images are ignored, just as GatherDependencies
                            // does not copy them.
                            if (!def.IsEmbedded && def.IsLoaded)
                            {
                                string strPath = def.ActiveFileName;

                                string strDbReferenceName = Path.GetFileName(strPath).ToLower();

                                if (references.Contains(strDbReferenceName))
                                {
                                    bReferenceConflict = true;
                                    strConflictName = Path.GetFileName(strPath);
                                }

                                if (bReferenceConflict)
                                    return;

                                references.Add(strDbReferenceName);
                            }
                        }
                     }
                }
            }
        }

        /// <summary>
        /// In existence mode it returns true at the first resolved, referenced xref or loaded,
        /// non-embedded image and copies nothing. Otherwise it copies each such file into
        /// dwgZipFolder under its bare file name, leaves any name already there alone, and returns
        /// false. The call it makes for each xref passes bXrefDb, so only that drawing's raster
        /// images are added, flattened into the same folder.
        /// </summary>
        static bool GatherDependencies(Database db, bool bExistenceCheck = false, string dwgZipFolder = "", bool bXrefDb = false)
        {
            // Xrefs
            if (!bXrefDb)
            {
                XrefGraph xg = db.GetHostDwgXrefGraph(false);
                for (int i = 0; i < xg.NumNodes; i++)
                {
                    XrefGraphNode node = xg.GetXrefNode(i);
                    ObjectId id = node.BlockTableRecordId;
                    if (!id.IsNull)
                    {
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            BlockTableRecord rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead, false);
                            if (rec.GetBlockReferenceIds(true, false).Count == 0)
                                continue; // also don't back up - has no ref   
                            if (rec.XrefStatus == XrefStatus.Resolved)
                            {
                                if (bExistenceCheck)
                                    return true;

                                Database xrefDb = node.Database;
                                string strPath = xrefDb.Filename;
                                string strDbFilename = Path.GetFileName(strPath);
                                string strDstPath = Path.Combine(dwgZipFolder, strDbFilename);

                                // The xref's own images are copied before the xref file itself.
                                GatherDependencies(xrefDb, false, dwgZipFolder, true);

                                // A file already in the folder, whether copied earlier or a
                                // same-named reference, is kept. Copies lose the read-only
                                // attribute so the later recursive Directory.Delete of the staging
                                // folder can remove them.
                                if (!System.IO.File.Exists(strDstPath))
                                {
                                    System.IO.File.Copy(strPath, strDstPath);
                                    System.IO.File.SetAttributes(strDstPath, File.GetAttributes(strDstPath) & ~FileAttributes.ReadOnly);
                                }
                            }
                        }
                    }
                }
            }

            // Raster images
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId rasterDictionaryID = RasterImageDef.GetImageDictionary(db);
                if (!rasterDictionaryID.IsNull)
                {
                    using (DbDictionaryEnumerator de = ((DBDictionary)tr.GetObject(rasterDictionaryID, OpenMode.ForRead)).GetEnumerator())
                    {

                        while (de.MoveNext())
                        {
                            ObjectId id = de.Value;
                            RasterImageDef def = (RasterImageDef)tr.GetObject(id, OpenMode.ForRead);
                            if (!def.IsEmbedded && def.IsLoaded)
                            {
                                if (bExistenceCheck)
                                    return true;

                                string strPath = def.ActiveFileName;
                                string strDbFilename = Path.GetFileName(strPath);
                                string strDstPath = Path.Combine(dwgZipFolder, strDbFilename);

                                if (!System.IO.File.Exists(strDstPath))
                                {
                                    System.IO.File.Copy(strPath, strDstPath);
                                    System.IO.File.SetAttributes(strDstPath, File.GetAttributes(strDstPath) & ~FileAttributes.ReadOnly);

                                }
                            }
                        }
                        // In existence mode, false here means that no xref and no image qualified;
                        // copy-mode callers ignore the result.
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// For its lifetime, holds the remembered answer of AutoCAD's hideable xref-repath dialog
        /// at DONT_UPDATE_PATHS_ID, and puts the earlier value back on Dispose; SaveAsDrawing keeps
        /// one alive while it sets up the save.
        /// </summary>
        internal class RepathXrefsTaskDialogOverride : IDisposable
        {
            /// <summary>
            /// Read before the entry may be added, so it keeps whatever GetResult gave at that
            /// point, and Dispose writes exactly that value back.
            /// </summary>
            private int nCurrentSetting;
            private const string REPATH_XREFS_TASKDIALOG_ID = "Acad.UpdateXRefRelativePathOnSave";
            private const int DONT_UPDATE_PATHS_ID = 1002;

            public RepathXrefsTaskDialogOverride()
            {
                // If the HideableDialogSettingsDictionary does not contain the TaskDialog Id
                // used for updating paths in saved XREFs, add an entry containing the TaskDialog
                // XML definition from the ACAD Configuration file. We'll need it in order to
                // create the dialog, and I didn't see an obvious way to create TaskDialogs with
                // the API, by specifying the entries manually. 
                // Even though the dialog was loaded through the ACAD config, there's no
                // way to ensure that the dialog is loaded and initialized at this point in time,
                // so make sure the entry exists in case it doesn't exists already.
                nCurrentSetting = TaskDialog.HideableDialogSettingsDictionary.GetResult(REPATH_XREFS_TASKDIALOG_ID);

                if (TaskDialog.HideableDialogSettingsDictionary.ContainsKey(REPATH_XREFS_TASKDIALOG_ID) == false)
                {
                    //NOTE: using pre-defined dialog definition from ACAD
                    TaskDialog updateXrefsDlg = TaskDialog.CreateFromFile(AcadTaskDialogs.Source(), REPATH_XREFS_TASKDIALOG_ID, null);
                    TaskDialog.HideableDialogSettingsDictionary.Add(updateXrefsDlg);
                }
                TaskDialog.HideableDialogSettingsDictionary.SetResult(REPATH_XREFS_TASKDIALOG_ID, DONT_UPDATE_PATHS_ID);
            }

            public void Dispose()
            {
                TaskDialog.HideableDialogSettingsDictionary.SetResult(REPATH_XREFS_TASKDIALOG_ID, nCurrentSetting);
            }
        }
    }
}
