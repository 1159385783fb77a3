/*
 * Opens a drawing from a local path recorded for a cloud item. It checks connectivity first and
 * asks the user before continuing offline. It then finds the storage item whose LOCALPATH user
 * property matches the lowercased path, and switches to the item's working path if the item was
 * renamed. If that drawing, or the .dwg of a drawing package, is already open, it is activated;
 * otherwise the item is fetched in the background and then opened in the editor. A failed lookup
 * and every caught exception end in the same file-not-found dialog with logged details.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.AcCloudAccess
{
	/// <summary>
	///     Allows to open a DWG from its local WebMobile equivalent
	/// </summary>
	internal class OpenRecentCommand : OpenFromWebMobileCommand
	{
		/// <summary>
		/// Puts the message first in the detail list, ahead of the stack or exception details,
		/// before logging and showing the file-not-found error.
		/// </summary>
		private static void LogAndShowFileNotFound( string message, List<string> details )
		{
			var fullDetails = new List<string>();
			fullDetails.Add( message );
			fullDetails.AddRange( details );
			ErrorTools.LogAndShowError( LocalResources.IDS_FileNotFound, fullDetails );
		}

		private OpenRecentCommand( string path )
		{
			DwgPath = path;
		}

		private string DwgPath { get; set; }

		/// <summary>
		/// This is async void, so callers get control back at the first await and cannot observe
		/// when the command finishes or whether it threw.
		/// </summary>
		public static async void OpenRecent( string path )
		{
			var cmd = new OpenRecentCommand( path );
			await cmd.RunCommand();
		}

		public async override Task RunCommandCoreAsync()
		{
			var status = await ConnectionHelper.EnforceConnectivityOrGoOfflineAsync();
			if ( status == ConnectionHelper.ConnectionStatus.No )
			{
				AppUI.ShowTaskDialog( "AcWebMob.Generic.NotSignedIn" );
				return;
			}

			bool isOfflineMode = false;
			if ( status == ConnectionHelper.ConnectionStatus.Offline )
			{
				isOfflineMode = true;
				var shouldOpenOffline = AppUI.ShowOpenOfflineWarning();
				if ( !shouldOpenOffline )
					return;
			}

			try
			{
				//we need to handle *copies*
				var localFileProps = CloudStorage.Instance.Storage.findItemsByUserPropery( "ACAD360", "LOCALPATH", DwgPath.ToLower() );
				// An empty match list stops the command here and logs the current stack trace;
				// otherwise only the first match is used below.
				if ( localFileProps?.Count == 0 )
				{
					var details = ErrorTools.GetStackTraceDetails( Environment.StackTrace );
					LogAndShowFileNotFound( "OpenRecent fails cannot find LOCALFILEPROP for " + DwgPath, details );
					return;
				}

				var item = localFileProps[ 0 ];

				if( isOfflineMode && item != null )
					App.theApp.Analytics.SendOfflineErrorDialogLoad(item.RemoteId);

				//when right clicking from the file dialog, we want to open the renamed file
				if ( App.IsCloudItemRenamed( DwgPath, item ) )
				{
					// After a rename, the path is rebuilt from the item's current name, so the
					// checks and the open below use the new file.
					DwgPath = App.theApp.GenerateWorkingPath( item.Name, false );
				}

                //open a drawing package as dwg instead
                string currCheckFileName = DwgPath;
                if (AcCloudFilesDialog.Extensions.Extensions.IsDrawingPackage(DwgPath))
                {
                    // Only the already-open check uses the .dwg name; the background open and the
                    // editor still receive the package path.
                    currCheckFileName = System.IO.Path.ChangeExtension(DwgPath, ".dwg");
                }
				var doc = App.theApp.isDrawingAlreadyOpenedInEditor( currCheckFileName.ToLower(), item );

				if ( doc != null )
				{
					Application.DocumentManager.MdiActiveDocument = doc;
					return;
				}

				var fileContext = new CloudFileContext( CloudStorage.Instance.Storage, item, DwgPath);
				var opened = await WebMobileCommand.OpenInBackgroundAsync( fileContext );

				if ( !opened )
                    return;

				OpenFromWebMobileCommand.OpenDrawingInEditor( fileContext );
			}
			catch ( AcCloudFsMgd.CCFSCloudFileContextException ex )
			{
				var details = ErrorTools.GetExceptionDetails( ex );
				LogAndShowFileNotFound( "OpenRecent failed.", details );
			}
			catch ( AcCloudFsMgd.CCFSCloudStorageException ex )
			{
				var details = ErrorTools.GetExceptionDetails(ex);
				LogAndShowFileNotFound( "OpenRecent failed.", details );
			}
			catch ( System.Exception ex )
			{
				var details = ErrorTools.GetExceptionDetails( ex );
				// give more info but the user won't see it anyway
				LogAndShowFileNotFound( "OpenRecent unexpected error with " + ex.ToString(), details );
			}
		}
	}
}
