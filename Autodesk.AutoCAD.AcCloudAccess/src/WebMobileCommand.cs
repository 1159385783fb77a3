using AcCloudFilesDialog.Interfaces;
using Autodesk.AutoCAD.Runtime;
using static Autodesk.AutoCAD.AcCloudAccess.CloudFileSystemNavigation;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using InvalidOperationException = System.InvalidOperationException;
using System.Security;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcCloudFsMgd;
using AcCloudFilesDialog;
using SynchronizationContext = Autodesk.AutoCAD.Runtime.SynchronizationContext;
using System.Net.Http;
using System.Threading.Channels;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Base class for commands that work on web and mobile cloud documents.
    /// </summary>
    public abstract class WebMobileCommand
    {
        static readonly IErrorDialog _errorDlg = new ErrorDialog();
        static readonly IDialogLocalization _rcproxy = ResourceProxy.Instance();
        private static readonly AcadCloudFilesDialogService _CloudDialogService = CreateCloudFilesDialogService();
        /// <summary>
        /// Static, so it is shared by every subclass: only one command of any kind runs at a time,
        /// and a second call returns at once without touching the running command's meter or window
        /// state.
        /// </summary>
        private static bool IsCommandActive = false;


        public abstract Task RunCommandCoreAsync();

        /// <summary>
        /// True, if the action to perform should run in a new synchronization context.
        /// </summary>
        protected bool CreateNewSynchronizationContext { get; set; } = true;

        /// <summary>
        /// Passing false blocks mouse and keyboard input to the main window until a matching call
        /// passes true.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow")]
        public static extern IntPtr EnableWindow(IntPtr hWnd, bool bEnable);

        public async Task RunCommand()
        {
            if (IsCommandActive)
                return;

            IsCommandActive = true; // this check is make sure the command not run multiple times.

            // Captured before a new context may be installed so the finally block can put it back.
            System.Threading.SynchronizationContext? priorSynchronizationContext = System.Threading.SynchronizationContext.Current;
            ProgressMeter = new ProgressMeter();
            // The meter has 10 steps; the updater below advances it at most 6 times.
            ProgressMeter.SetLimit(10);
            ProgressMeter.Start(LocalResources.IDS_PrepareToOpenWebMobileFile);

            int iStep = 0;
            //Stop editing
            EnableWindow(Application.NonInPlaceMainWindow.Handle, false);

            try
            {
                if (CreateNewSynchronizationContext)
                {
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                }

                // iStep counts every report, but only the first six advance the meter; a seventh
                // or later report is counted and ignored.
                ProgressMeterUpdater = new Progress<double>(d =>
                {
                    //make sure we only call max 6 more times back to make the process complete 
                    iStep++;
                    if (iStep < 7)
                    {
                        ProgressMeter.MeterProgress();
                    }
                });

                await RunTools.RunActionAsync(RunCommandCoreAsync);
            }
            finally
            {
                // Restores only when the context changed; with CreateNewSynchronizationContext
                // false nothing was replaced.
                if (priorSynchronizationContext != System.Threading.SynchronizationContext.Current)
                {
                    System.Threading.SynchronizationContext.SetSynchronizationContext(priorSynchronizationContext);
                }

                //Resume editing
                EnableWindow(Application.NonInPlaceMainWindow.Handle, true);

                // ProgressMeter is cleared after disposal so the static property never refers to a
                // disposed meter, and IsCommandActive is reset last so a new command can start
                // only after this cleanup.
                ProgressMeter.Stop();
                ProgressMeter.Dispose();
                ProgressMeter = null;
                IsCommandActive = false;
            }
        }

        /// <summary>
        /// Shared with OpenInBackgroundAsync, which uses both without null checks; ProgressMeter is
        /// null whenever RunCommand is not running.
        /// </summary>
        internal static ProgressMeter ProgressMeter { get; set; }
        internal static IProgress<double>? ProgressMeterUpdater { get; set; }

        /// <summary>
        /// Asynchronously open the file, and show the progress meter.
        /// </summary>
        /// <param name="fileContext">cloud context</param>
        /// <returns>Operation finished result</returns>
        internal static async Task<bool> OpenInBackgroundAsync(CloudFileContext fileContext)
        {
            //Stop editing
            EnableWindow(Autodesk.AutoCAD.ApplicationServices.Application.NonInPlaceMainWindow.Handle, false);
            // Two reports 500 ms apart on a pool thread use two of the six updater steps, so the
            // meter moves before OpenAsync reports anything.
            Task progressTask = Task.Run(() =>
            {
                // Prevent the progress bar from not updated over 4s.
                WebMobileCommand.ProgressMeterUpdater.Report(0.01);
                Thread.Sleep(500);
                WebMobileCommand.ProgressMeterUpdater.Report(0.02);
            });

            try
            {
                // The same updater goes to OpenAsync, so its reports share the six-step cap.
                Task openTask = fileContext.OpenAsync(DateTime.Now.ToString(), WebMobileCommand.ProgressMeterUpdater);
                await System.Threading.Tasks.Task.WhenAll(progressTask, openTask);
            }
            catch (AcCloudFsMgd.CCFSCloudFileContextException e)
            {
                // An up-to-date file is not an error; returning false tells the caller nothing was
                // opened, while other error codes propagate. The main window is re-enabled by
                // RunCommand's finally, not here.
                if (e.getErrorCode().Code == AcCloudFsMgd.CCFSCloudFileContextErrorCode.CCFSCloudFileContextUpToDate)
                {
                    return false;
                }
                else
                {
                    throw;
                }
            }

            // Resume the progress bar after the open completion.
            for (int i = 0; i < 7; i++)
            {
                WebMobileCommand.ProgressMeter.MeterProgress();
            }
            WebMobileCommand.ProgressMeter.Stop();

            return true;
        }

        /// <summary>
        /// This is a helper function to create CloudFilesDialogService
        /// It will subscribe the WillShowDialogEvent, which will make the dialog modal to the main window.
        /// </summary>
        /// <returns></returns>
        private static AcadCloudFilesDialogService CreateCloudFilesDialogService()
        {
            var cloudService = new AcadCloudFilesDialogService();
            cloudService.WillShowDialogEvent += onWillShowDialog;
            return cloudService;
        }

        /// <summary>
        /// Return cloud files service.
        /// </summary>
        /// <returns></returns>
        protected static AcadCloudFilesDialogService GetCloudDialogService()
        {
            return _CloudDialogService;
        }

        /// <summary>
        /// Return Error dialog interface
        /// </summary>
        /// <returns></returns>
        protected static IErrorDialog GetErrorDlg()
        {
            return _errorDlg;
        }

        /// <summary>
        /// Return resource proxy interface.
        /// </summary>
        /// <returns></returns>
        protected static IDialogLocalization GetRcProxy()
        {
            return _rcproxy;
        }

        /// <summary>
        /// This is a helper function to call list folder function on cloud storage item
        /// </summary>
        /// <returns></returns>
        protected static async Task<List<IFileSystemItem>> GetRootFolders()
        {
            // Retries the listing until it succeeds or the error dialog returns Cancel; Cancel or
            // UserCanceledException yields an empty list.
            while (true)
            {
                try
                {
                    return await CloudStorage.Instance.FileSystemNavigation.ListFolderAsync(null);
                }
                catch (FileSystemNavigationException exp)
                {
                    if (WebMobileCommand._errorDlg.ShowErrorDialog(exp) == ErrorDialogResult.Cancel)
                    {
                        return new List<IFileSystemItem>();
                    }
                }
                catch (UserCanceledException)
                {
                    return new List<IFileSystemItem>();
                }
            }
        }

        /// <summary>
        /// This function will return the folder path for an opened file
        /// So that the open / save add have default folder path
        /// </summary>
        /// <returns></returns>
        public async Task<List<IFileSystemItem>> GetFolderPathForCurrentDocument()
        {
            CloudFileContext? curDocContext = null;
            // Without an active document there is no context, so the root listing is returned.
            if (Application.DocumentManager.MdiActiveDocument != null)
            {
                // DevNote: checking the document's database here could be thread problematic.
                curDocContext = App.theApp.GetCloudContextForDocument(Application.DocumentManager.MdiActiveDocument);
            }

            if (curDocContext == null)
            {
                return await GetRootFolders();
            }
            else
            {
                // Below function will get path from "my Drive" to where the file locates.
                // IFileSystem File / folder don't have a paren path / id info.
                // This is just some workaround to get the path info.

                List<IFileSystemItem> tmpRoot = await GetRootFolders();
                // An empty root list, e.g. after the user cancels, gives an empty path.
                if (tmpRoot.Count < 1)
                {
                    return new List<IFileSystemItem>();
                }

                //Id is int64
                long rootId = (tmpRoot[0] as CloudFileSystemItem).InternalItem.Id;

                List<IFileSystemItem> orderedParent = new List<IFileSystemItem>();
                CCFSCloudStorageItem curItem = curDocContext.Item();

                //iteratively find the parent of the selected item
                while (true)
                {
                    CCFSCloudStorageItem parent = CloudStorage.Instance.Storage.getParentItem(curItem);
                    // Under another root than the first, the walk ends at the top.
                    if (parent == null)
                    {
                        break;
                    }
                    // Inserting at the front orders the list root first: for a file in Root/A/B
                    // the walk visits B, A, Root and returns [Root, A, B]; the file itself is not
                    // included.
                    orderedParent.Insert(0, new CloudFileSystemItem(parent));
                    curItem = parent;
                    if (parent.Id == rootId)
                    {
                        break;
                    }
                }
                return orderedParent;
            }
        }

        /// <summary>
        /// Event handler for Open / Save dialog Loaded event
        /// Set minimize and maximize buttons enable or not, resize the window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private static void onOpenSaveDialogLoaded(object sender, EventArgs args)
        {
            if (sender == null)
            {
                return;
            }
            Window? wnd = sender as Window;
            if (wnd is null)
            {
                return;
            }
            Win32.HideMinimizeAndMaximizeButtons(wnd);
            // Minimum size of 640 by 480.
            wnd.MinHeight = 480;
            wnd.MinWidth = 640;
        }

        /// <summary>
        /// Event handler for AcCloudFilesDialogService WillShowDialogEvent event
        /// The window cannot use OwnedWindow because acadapp_cef.exe is not loading acad.exe
        /// It has to use this way to set the modal window behavior here instead.
        /// Subscribe Loaded event because Setting Owner will reset the Size and Location
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="wnd"></param>
        private static void onWillShowDialog(object sender, Window wnd)
        {
            WindowInteropHelper winInterHelper = new WindowInteropHelper(wnd);
            winInterHelper.Owner = Application.MainWindow.Handle;
            // Hiding the buttons and setting minimum size wait for Loaded because the owner
            // assignment above happens before the window is shown.
            wnd.Loaded += onOpenSaveDialogLoaded;
            wnd.ShowInTaskbar = false;
        }
    }
}
