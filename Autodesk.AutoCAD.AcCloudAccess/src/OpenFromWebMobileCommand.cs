using AcCloudFilesDialog.Extensions;
using AcCloudFilesDialog.Interfaces;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.AcCloudAccess
{
	class OpenFromWebMobileCommand : WebMobileCommand
    {
		[DllImport("accore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		static extern int acedSyncFileOpen(string pszFileToOpen, string wszPassword);

        public override async Task RunCommandCoreAsync()
        {
            if (!await ConnectionHelper.EnforceConnectivityAsync())
            {
                return;
            }

            // get the current folder path to show ( it will be MyDevice/AutoCAD files/ by default )
            List<IFileSystemItem> fsItems = await GetFolderPathForCurrentDocument();
            // An empty starting path means there is nothing to show, so the dialog is never
            // opened.
            if (fsItems.Count < 1)
            {
                return;
            }

            // showdialog is a Modal dialog,all background tasks triggered by the dialog must have awaits so as to return control
            // to the foreground so that the user can have feedback
            OpenResult res;
            try
            {
                res = GetCloudDialogService().ShowOpenDialog(CloudStorage.Instance.FileSystemNavigation, GetRcProxy(), GetErrorDlg(), fsItems);
                if (res != null && res.SelectedFile != null)
                {
                    App.theApp.Analytics.SendFileSystemScreenLoaded(true);
                }
            }
            catch (System.Exception ex)
            {
                App.theApp.Analytics.SendFileSystemScreenFailed(true, ex.Message);
                throw;
            }

            if (res == null || res.SelectedFile == null)
            {
                return;
            }

            // Connectivity is checked again after the modal dialog, because the connection may
            // have dropped while it was open.
            if (!await ConnectionHelper.EnforceConnectivityAsync())
            {
                return;
            }

            CloudFileSystemNavigation.CloudFileSystemItem fsItem = res.SelectedFile as CloudFileSystemNavigation.CloudFileSystemItem;
            if (fsItem == null)
            {
                return;
            }

            string destinationPath = App.theApp.GenerateWorkingPath(fsItem.Name, false);

            string sessionFileUsedPath = CloudStorage.Instance.Storage.getItemUserProperty(fsItem.InternalItem, "LOCALPATH");
            string localPath = sessionFileUsedPath;
            // A package is opened through its host .dwg, so the lookup for an already open
            // document uses the .dwg path.
            if (sessionFileUsedPath.IsDrawingPackage())
            {
                localPath = Path.ChangeExtension(sessionFileUsedPath, ".dwg");
            }

            // If the same item is already open in the editor, it is activated instead of being
            // downloaded again.
            Document openedDrawingForSameItem = App.theApp.isDrawingAlreadyOpenedInEditor(localPath.ToLower(), fsItem.InternalItem);

            if (openedDrawingForSameItem != null)
            {
                // if already opened drawing is same for the selected one, simply make it as active drawing
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = openedDrawingForSameItem;
            }
            else
            {
                if( !string.IsNullOrEmpty(sessionFileUsedPath) && !App.IsCloudItemRenamed(sessionFileUsedPath, fsItem.InternalItem) )
                {
                    // It means that drawing is not opened, however it is closed. In such case we check whether the file is locked or not.
                    if (App.IsFileLocked(sessionFileUsedPath))
                    {
                        Dictionary<string, string> args = new();
                        args.Add("DwgFile", Path.GetFileName(sessionFileUsedPath));

                        AppUI.ShowTaskDialog( "AcWebMob.Open.DwgOpenedInAnotherSession", args);
                        return;
                    }
                    else
                    {
                        // If drawing is not locked, we can still have drawing opened from the same path.
                        destinationPath = Path.Combine(Path.GetDirectoryName(sessionFileUsedPath), Path.GetFileName(destinationPath));
                    }
                }

                CloudFileContext fileContext = new CloudFileContext(CloudStorage.Instance.Storage, fsItem.InternalItem, destinationPath);

                bool bDownloadOkay = await OpenInBackgroundAsync(fileContext);
                if (bDownloadOkay)
                {
                    OpenDrawingInEditor(fileContext);
                }
            }
        }

        internal static void OpenDrawingInEditor( CloudFileContext fileContext )
        {
            try
            {
                OpenDrawing(fileContext.GetLocalPath());

                if (Application.DocumentManager.MdiActiveDocument != null)
                {
                    string drawingName = Application.DocumentManager.MdiActiveDocument.Name;
                    string localPath = fileContext.GetLocalPath();

                    if (localPath.IsDrawingPackage())
                    {
                        // If it's a package, we'll show .dwgzip drawing. So, let's change it from .dwg to .dwgzip
                        drawingName = Path.ChangeExtension(drawingName, ".dwgzip");
                    }

                    // The document is registered as a cloud document only when the editor actually
                    // opened the downloaded file, with package names compared using the .dwgzip
                    // extension.
                    if (String.Compare(localPath, drawingName, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        App.theApp.AddCloudDocument(Application.DocumentManager.MdiActiveDocument, fileContext);
                    }

                    if (Internal.CipUtils.Instance() != null && Internal.CipUtils.Instance().IsOperational() == true)
                    {
                        App.theApp.Analytics.SendXrefStatus(fileContext.Item(), Application.DocumentManager.MdiActiveDocument.Database);
                        App.theApp.Analytics.SendOpenDrawingSuccess(fileContext.Item(), Application.DocumentManager.MdiActiveDocument.Database);
                    }
                }
            }
            catch (System.Exception ex)
            {
                if (Internal.CipUtils.Instance() != null && Internal.CipUtils.Instance().IsOperational() == true)
                {
                    Autodesk.AutoCAD.Runtime.Exception a360Ex = ex.GetBaseException() as Autodesk.AutoCAD.Runtime.Exception;
                    // MdiActiveDocument can be null at this point, and then no drawing is handed on.
                    App.theApp.Analytics.SendOpenDrawingFailure(fileContext.GetLocalPath(), fileContext.Item(), Application.DocumentManager.MdiActiveDocument?.Database,
                        a360Ex != null ? a360Ex.ErrorStatus : Autodesk.AutoCAD.Runtime.ErrorStatus.OtherError);
                }

                throw;
            }
        }

		/// <summary>
		/// A trailing separator is added so that a sibling such as "C:\a\bc" is not taken as being
		/// inside "C:\a\b".
		/// </summary>
		private static bool IsInsideFolder(string folder, string fullPath)
		{
			var root = Path.GetFullPath(folder);
			if (!Path.EndsInDirectorySeparator(root))
			{
				root += Path.DirectorySeparatorChar;
			}
			return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		public static void OpenDrawing(string path)
		{
			var targetPath = path;
			if (File.Exists(targetPath))
			{
				var isPackage = targetPath.IsDrawingPackage();
				if (isPackage)
				{
					var folder = Path.GetDirectoryName(targetPath);
					var hostDwgName = $"{Path.GetFileNameWithoutExtension(targetPath)}.dwg";
					using (var archive = ZipFile.OpenRead(path))
					{
						// The user is warned before extraction because every reference is written
						// as read-only.
						AppUI.ShowTaskDialog("AcWebMob.Open.ReadOnlyReferenceWarning");

						foreach (var entry in archive.Entries)
						{
							// The first pass validates the whole package before any file is
							// written. A .ver entry whose leading number is above 1 is rejected,
							// and a non-numeric name throws FormatException.
							if ((string.Compare(Path.GetExtension(entry.Name), ".ver", true) == 0) && (Convert.ToInt32(Path.GetFileNameWithoutExtension(entry.Name).Split('.')[0]) > 1))
							{
								AppUI.ShowTaskDialog("AcWebMob.Open.UnsupportedPackageVersionError");
								return;
							}
							else if (string.Compare(entry.Name, hostDwgName, true) == 0)
							{
								Dictionary<string, string> args = new();
								args.Add("filename", Path.GetFileName(targetPath));
								//assertion, the host drawing should not go through this codepath
								AppUI.ShowTaskDialog("AcWebMob.Open.DuplicateReferenceNameError", args);
								return;
							}
						}
						foreach (var entry in archive.Entries)
						{
							if (string.Compare(Path.GetExtension(entry.Name), ".ver", true) != 0)
							{
								var hostDwg = (entry.FullName == "hostdwg");
								var entryPath = hostDwg ? hostDwgName : entry.FullName;
								// The entry path is resolved before extraction, and any entry that
								// would land outside the drawing folder aborts the open.
								var extractPath = Path.GetFullPath(Path.Combine(folder, entryPath));
								if (!IsInsideFolder(folder, extractPath))
								{
									throw new InvalidDataException("Package entry path is outside the drawing folder");
								}

								if ((entryPath != hostDwgName) && File.Exists(extractPath))
								{
									// A copy left read-only by an earlier extract would make the
									// overwrite fail, so the flag is cleared first.
									File.SetAttributes(extractPath, File.GetAttributes(extractPath) & ~FileAttributes.ReadOnly);
								}
								entry.ExtractToFile(extractPath, true);

								// the release build overwrite the binary (via copy protection) that cause DWG timestamp update which cause reference check in drawings
								if (!hostDwg && string.Compare(Path.GetExtension(extractPath), ".dwg", true) == 0)
								{
									// need to advance file timestamp since unziping file loses file timestamp even with overrite
									var lastWriteTime = File.GetLastWriteTime(extractPath);
									// The file is moved two seconds forward so that drawings
									// referencing it see it as newer. The host drawing is
									// excluded.
									File.SetLastWriteTime(extractPath, lastWriteTime.AddSeconds(2));
								}

								// Every reference ends up read-only, while the host drawing stays
								// writable.
								if (entryPath != hostDwgName)
								{
									File.SetAttributes(extractPath, File.GetAttributes(extractPath) | FileAttributes.ReadOnly);
								}
							}
						}
					}

					//Redundancy:
					// Navis published the wrong package on production, this guard is for graceful failure.
					// The guard asserts that the host drawing extracted was one of the acceptable targets as intended.
					targetPath = Path.Combine(folder, hostDwgName);
					// A package without a "hostdwg" entry leaves no host drawing, and that is
					// treated as an error.
					if (!File.Exists(targetPath))
					{
						//For diagnostics, the message will not be surfaced to the user.
						throw new InvalidOperationException("Host drawing not found");
					}
				}

				//suppress the recent documents
				Internal.WebMobileRecentDocs.SupressRecentDocuments(true);

				try
				{
					//Open the package for program success.
					// The call acedSyncFileOpen blocks until the editor is initialized, do not use in conjunction with CJ namespace
					if ((short)Application.GetSystemVariable("*SDI") == 0)
	                {
	                    Application.DocumentManager.AppContextOpenDocument(targetPath);                
	                }
					else
					{
						acedSyncFileOpen(targetPath, string.Empty);
					}
				}
				finally
				{
					//reinstate the recent document, even when the open fails
					Internal.WebMobileRecentDocs.SupressRecentDocuments(false);
				}
				//add item under Dwgzip extension
				// The recent-documents entry uses the original path, so a package is listed as its
				// .dwgzip and not the extracted .dwg.
				Internal.WebMobileRecentDocs.AddRecentDocument(path);
			}
			else
			{
				Application.ShowAlertDialog(LocalResources.IDS_FileNotFound);
			}
		}
    }
}
