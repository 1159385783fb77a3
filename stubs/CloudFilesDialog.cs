// Working replacement for the cloud files dialog library: its interfaces, results and exceptions,
// and a service that shows a plain WPF window (CloudDialog) listing a folder of the cloud drive
// through the caller's navigation. WPF is kept out of the signatures of the types that callers
// reach without showing the window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AcCloudFilesDialog.Interfaces;
using AcCloudFilesDialog.Views;

namespace AcCloudFilesDialog.Interfaces
{
    public interface IFileSystemItem
    {
        bool IsFolder { get; }
        DateTime LastModified { get; }
        string Name { get; }
        long Size { get; }
    }

    public interface IFileSystemNavigation
    {
        Task<List<IFileSystemItem>> ListFolderAsync(IFileSystemItem parentItem);
        Task<IFileSystemItem> GetParentFolderAsync(IFileSystemItem item);
    }

    public enum ErrorDialogResult { RetryMore, Cancel }

    public interface IErrorDialog
    {
        ErrorDialogResult ShowErrorDialog(Exception ex);
    }

    public enum DialogLocalizationStringNames
    {
        AdskCloudDescription, CancelButtonLabel, DateModifiedColumnHeaderLabel, FileNameText, FilesOfTypeText,
        ForbiddenCharactersToolTipText, KiloBytesInputLabel, NameColumnHeaderLabel, NoButtonLabel, OkButtonLabel,
        OpenButtonLabel, OpenDialogMessageBoxCaption, OpenDialogMessageBoxText, OpenDialogTitle, OpenFromText,
        PackageReferencedFilesWithDrawingText, SaveButtonLabel, SaveDialogTitle, SaveInText,
        SaveOverwriteFileConfirmationCaption, SaveOverwriteFileConfirmationText, SizeColumnHeaderLabel, YesButtonLabel,
    }

    public interface IDialogLocalization
    {
        string GetString(DialogLocalizationStringNames stringName);
    }

    public class FileSystemNavigationException : Exception
    {
        public FileSystemNavigationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class UserCanceledException : Exception
    {
        public UserCanceledException(string message) : base(message) { }
    }

    public class TypeMismatchException : Exception
    {
        public string ExpectedTypeName { get; set; }
        public string ObjectTypeName { get; set; }
        public override string Message => $"Expected an item of type {ExpectedTypeName}, got {ObjectTypeName}.";
    }

    public class OpenResult
    {
        public IFileSystemItem SelectedFile { get; set; }
    }

    /// <summary>
    /// SelectedFile is the existing file chosen to save over, or null for a new file named
    /// FileName in SaveDirectory.
    /// </summary>
    public class SaveResult
    {
        public IFileSystemItem SelectedFile { get; set; }
        public IFileSystemItem SaveDirectory { get; set; }
        public string FileName { get; set; }
        public bool PackageReferencedFiles { get; set; }
    }

    public static class Constants
    {
        /// <summary>
        /// The marker file in a drawing package; its leading number is the package version.
        /// </summary>
        public const string PACKAGEVERSION_FILENAME = "1.ver";
    }
}

namespace AcCloudFilesDialog.Extensions
{
    public static class Extensions
    {
        public static bool IsDrawingPackage(this string path)
        {
            return string.Equals(Path.GetExtension(path), ".dwgzip", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace AcCloudFilesDialog.Services
{
    /// <summary>
    /// Raised with the window before it is shown, so the host can own it.
    /// </summary>
    public delegate void WillShowDialogEventHandler(object sender, System.Windows.Window window);

    public class CloudFilesDialogService
    {
        public event WillShowDialogEventHandler WillShowDialogEvent;

        public virtual bool? ShowWindow(CloudDialog dlg) => dlg.ShowDialog();

        /// <summary>
        /// Shows the folder at the end of path; null when the user cancels.
        /// </summary>
        public OpenResult ShowOpenDialog(IFileSystemNavigation navigation, IDialogLocalization localization, IErrorDialog errorDialog, List<IFileSystemItem> path)
        {
            var dialog = new CloudDialog(navigation, localization, errorDialog, path, false, false);
            return Show(dialog) ? new OpenResult { SelectedFile = dialog.SelectedFile } : null;
        }

        /// <summary>
        /// Shows the folder at the end of path, with a file item at its end as the name to start
        /// from; the package check box shows only when the drawing has dependencies.
        /// </summary>
        public SaveResult ShowSaveDialog(IFileSystemNavigation navigation, IDialogLocalization localization, IErrorDialog errorDialog, List<IFileSystemItem> path, bool hasDependencies)
        {
            var dialog = new CloudDialog(navigation, localization, errorDialog, path, true, hasDependencies);
            if (!Show(dialog))
                return null;
            return new SaveResult
            {
                SelectedFile = dialog.SelectedFile,
                SaveDirectory = dialog.Folder,
                FileName = dialog.FileName,
                PackageReferencedFiles = dialog.Package,
            };
        }

        private bool Show(CloudDialog dialog)
        {
            WillShowDialogEvent?.Invoke(this, dialog);
            return ShowWindow(dialog) == true;
        }
    }
}
