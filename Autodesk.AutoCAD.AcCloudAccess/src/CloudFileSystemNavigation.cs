using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;

using AcCloudFilesDialog.Interfaces;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    public class CloudFileSystemNavigation : IFileSystemNavigation
    {
        private AcCloudFsMgd.CCFSCloudStorage cloudStorage { get; set; }
        /// <summary>
        /// Matches any one character that Path.GetInvalidFileNameChars reports, so a leaf name with
        /// a separator or other forbidden character is rejected.
        /// </summary>
        private static Regex _containsABadFilenameCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]");
        /// <summary>
        /// Path characters are a smaller set than file name characters, so folder names are checked
        /// against this looser pattern.
        /// </summary>
        private static Regex _containsABadPathCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");

        public CloudFileSystemNavigation(AcCloudFsMgd.CCFSCloudStorage cloudStorage)
        {
            this.cloudStorage = cloudStorage;
        }

        /// <summary>
        /// A null parent lists the storage roots; any other item must be a CloudFileSystemItem,
        /// otherwise FileSystemNavigationException is thrown.
        /// </summary>
        public async Task<List<IFileSystemItem>> ListFolderAsync(IFileSystemItem parentItem)
        {
            // Connectivity is checked before every listing, and a declined retry ends the listing
            // as a user cancellation.
            if (!await ConnectionHelper.EnforceConnectivityAsync())
            {
                throw new UserCanceledException("ListFolderAsync.EnforceConnectivity.Canceled");
            }

            if (parentItem == null)
            {
                List<AcCloudFsMgd.CCFSCloudStorageItem> ccfsItems = await cloudStorage.ListRootsAsync();
                List<IFileSystemItem> fsItems = new List<IFileSystemItem>();
                addItems(fsItems, ccfsItems);

                return fsItems;
            }

            CloudFileSystemItem cloudFolder = parentItem as CloudFileSystemItem;

            if (cloudFolder != null)
            {
                List<AcCloudFsMgd.CCFSCloudStorageItem> ccfsItems = await cloudStorage.ListFolderAsync(cloudFolder.InternalItem);
                List<IFileSystemItem> fsItems = new List<IFileSystemItem>();
                addItems(fsItems, ccfsItems);

                return fsItems;
            }

            // The dialog can hand back only items this class created, so any other item type is a
            // caller error that is reported with both type names.
            TypeMismatchException tme = new TypeMismatchException()
            {
                ExpectedTypeName = typeof(CloudFileSystemItem).Name,
                ObjectTypeName = parentItem.GetType().Name
            };

            throw new FileSystemNavigationException(tme.Message, tme);
        }

        /// <summary>
        /// Get a reference to the parent folder of the specified item
        /// </summary>
        public async Task<IFileSystemItem> GetParentFolderAsync(IFileSystemItem item)
        {
            // AcCloudFsMgd doesn't currently support getParentFolder, so always return null
            // Don't call a function that currently returns NotImplemented - the calling dialog
            // doesn't handle NotImplemented correctly.
            TaskCompletionSource<IFileSystemItem> promise = new TaskCompletionSource<IFileSystemItem>();
            // The task already holds its result, so awaiting it yields null at once without a
            // thread switch.
            promise.SetResult(null);
            return await promise.Task;
        }

        /// <summary>
        /// Appends only items whose names pass the character checks, logs each rejected one, and
        /// then logs one summary with a stack trace.
        /// </summary>
        private void addItems(List<IFileSystemItem> fsItems, List<AcCloudFsMgd.CCFSCloudStorageItem> ccfsItems)
        {
            var logErrorCount = 0u;
            foreach (AcCloudFsMgd.CCFSCloudStorageItem ccfsItem in ccfsItems)
            {
                // && binds tighter than ||, so files are checked as leaf names and folders as
                // paths.
                if (!ccfsItem.IsFolder && IsValidFilename(ccfsItem.Name) ||
                    ccfsItem.IsFolder && IsValidPath(ccfsItem.Name))
                    fsItems.Add(new CloudFileSystemItem(ccfsItem));
                else
                {
                    logErrorCount++;
                    ErrorTools.LogError("addItems: Invalid filepath for " + ccfsItem.Name);
                }
            }

            if (logErrorCount > 0)
            {
                // The summary is logged only when something was dropped, so an empty or fully
                // valid listing logs nothing.
                ErrorTools.LogError($"addItems failure count = {logErrorCount}", ErrorTools.GetStackTraceDetails(Environment.StackTrace));
            }
        }

        bool IsValidFilename(string fileName)
        {
            return !_containsABadFilenameCharacter.IsMatch(fileName);
        }

        bool IsValidPath(string filePath)
        {
            return !_containsABadPathCharacter.IsMatch(filePath);
        }

        /// <summary>
        /// CloudFileSystemItem is an implementation of IFileSystemItem that provides a facade around a handle to a native Cloud access layer.  This class allows you to use our cloud access layer
        /// with the Autodesk.AutoCAD.Windows dialog implementations.
        /// </summary>
        internal class CloudFileSystemItem : IFileSystemItem
        {
            internal AcCloudFsMgd.CCFSCloudStorageItem InternalItem { get; set; }

            /// <summary>
            /// Create a new instance of CloudFileSystemItem
            /// </summary>
            public CloudFileSystemItem(AcCloudFsMgd.CCFSCloudStorageItem item)
            {
                this.InternalItem = item;
            }

            /// <summary>
            /// Flag describing whether this item is a folder or not
            /// </summary>
            public bool IsFolder
            {
                get
                {
                    return this.InternalItem.IsFolder;
                }
            }

            /// <summary>
            /// The name of the file or folder.
            /// This should be the leaf name of the file or folder &lt; Eg: operproc.dwg&gt;
            /// NOT a full path &lt; Eg: c:\temp\operproc.dwg >.
            /// For AutoCAD this is how you need to present your
            /// items as the Dialogs will work with the provided
            /// INavigation implementation to navigate the chosen
            /// file system.
            /// </summary>
            public string Name
            {
                get
                {
                    return this.InternalItem.Name;
                }
            }

            /// <summary>
            /// The full name of the file or folder.  This contains the  path and leaf name of the file or folder &lt; Eg: c:\temp\operproc.dwg>.
            /// </summary>
            public string FullName
            {
                get
                {
                    // Cloud items have no local full path, so the dialog always receives an empty
                    // string here.
                    return "";
                }
            }
            /// <summary>
            /// Date describing the last time the file or folder was modified.
            /// </summary>
            public DateTime LastModified
            {
                get
                {
                    return this.InternalItem.LastModified;
                }
            }

            /// <summary>
            /// The size in bytes of the file, this will always be zero for folders.
            /// </summary>
            public long Size
            {
                get
                {
                    return this.InternalItem.Size;
                }
            }
        }
    }
}
