/*
 * Shows the plug-in's alert boxes and task dialogs, which are loaded by id from a XAML resource
 * and may take a map of values to fill in. Every other helper here goes through the three
 * ShowTaskDialog overloads. A static flag is shared between the offline save and open warnings, so
 * showing the open warning also stops the later save warning. A static list makes the size warning
 * appear at most once per file string. The general error dialog is built from an options object
 * and falls back to a plain alert box if the task dialog throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Compression;
using Autodesk.Windows;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    class AppUI
    {
        internal const String AcWebMobClosing = "AcWebMob.Closing";
        // Save
        internal const String AcWebMobSaveConnectionError = "AcWebMob.Save.ConnectionError";
        internal const String AcWebMobSaveVersionConflict = "AcWebMob.Save.VersionConflict";
        internal const String AcWebMobSaveNotSignedInError = "AcWebMob.Save.NotSignedInError";
        internal const String AcWebMobSaveDuplicateReferenceNameError = "AcWebMob.Save.DuplicateReferenceNameError";
        internal const String AcWebMobSaveConflictingReferencesError = "AcWebMob.Save.ConflictingReferencesError";
        internal const String AcWebMobSaveMaxFileSizeError = "AcWebMob.Save.MaxFileSizeError";
        internal const String AcWebMobSaveDWGFileLockedError = "AcWebMob.Save.DWGFileLockedError";
        internal const String AcWebMobSaveRefsWillNotUpload = "AcWebMob.Save.RefsWillNotUpload";

        // Open
        internal const String AcWebMobOpenConnectionError = "AcWebMob.Open.ConnectionError";
        internal const String AcWebMobOpenVersionConflict = "AcWebMob.Open.VersionConflict";
        internal const String AcWebMobOpenDuplicateReferenceNameError = "AcWebMob.Open.DuplicateReferenceNameError";
        internal const String AcWebMobOpenUnsupportedPackageVersionError = "AcWebMob.Open.UnsupportedPackageVersionError";
        internal const String AcWebMobOpenReadOnlyReferenceWarning = "AcWebMob.Open.ReadOnlyReferenceWarning";

        // Generic
        internal const String AcWebMobConnectionError = "AcWebMob.Generic.ConnectionError";
        internal const String AcWebMobNotSignedIn = "AcWebMob.Generic.NotSignedIn";
        internal const String AcWebMobAlreadyOpenedInAnotherSession = "AcWebMob.Open.DwgOpenedInAnotherSession";
        internal const String AcWebMobGeneralError = "AcWebMob.GeneralError";

        /// <summary>
        /// Shows a plain AutoCAD alert box; this is the fallback used when the task dialog fails.
        /// </summary>
        public static void ShowAlertDialog(string message)
        {
            AcApplication.ShowAlertDialog(message);
        }

        public static bool ShowConnectionErrorGotRetry()
        {
            // Every result except 2 counts as a retry, so any button that does not return 2 also
            // leads to a retry.
            return (ShowTaskDialog(AcWebMobConnectionError) != 2);
        }

        public static int ShowTaskDialog(String id)
        {
            return ShowTaskDialog(id, null);
        }

        public static int ShowTaskDialog(String id, Dictionary<String, String> map)
        {
            return ShowTaskDialog(id, map, out bool _);
        }

        /// <summary>
        /// The map may be null, as the shorter overloads pass it. bVerification receives the state
        /// of the dialog's verification checkbox, and the dialog is parented to the AutoCAD main
        /// window.
        /// </summary>
        public static int ShowTaskDialog(String id, Dictionary<String, String> map, out bool bVerification)
        {
            TaskDialog td = TaskDialog.CreateFromFile(
                new Uri("/AcCloudAccess;component/Resources/Taskdialogs.xaml", UriKind.Relative), id, map);
            return td.Show(AcApplication.MainWindow.Handle, out bVerification, out _);
        }

        /// <summary>
        /// This flag is shared by the save and open warnings and is never reset, so the save
        /// warning shows at most once while the class is loaded.
        /// </summary>
        private static bool HasShownSaveOfflineWarning { get; set; } = false;

        public static void ShowOfflineSaveWarning()
        {
            // This function should only show the warning once. After that it will not show it again.
            if (!HasShownSaveOfflineWarning)
            {
                ShowTaskDialog(AcWebMobSaveConnectionError);
                HasShownSaveOfflineWarning = true;
            }
        }

        public static bool ShowOpenOfflineWarning()
        {
            // The flag is set before the dialog is shown, so after an offline open the later
            // offline save warning is skipped.
            HasShownSaveOfflineWarning = true;
            return (ShowTaskDialog(AcWebMobOpenConnectionError) != 2);
        }

        /// <summary>
        /// Entries are compared as exact strings, so the same file written in a different case or
        /// path form is warned about again.
        /// </summary>
        static List<String> _warnedAboutSizeDwgs = new List<string>();
        public static void checkFileSize(string file, long size)
        {
            var maxSize = new MaxFileSizeUtil();
            // The limit is in megabytes. With a Premium limit of 30, the threshold is 30 * 1048576
            // = 31457280 bytes, so a file of 31457281 bytes triggers the warning and one of
            // exactly 31457280 does not. The L suffixes keep the multiplication in long.
            if (size > (maxSize.MaxFileSizeAllowed() * 1024L * 1024L) && !_warnedAboutSizeDwgs.Contains(file))
            {
                Dictionary<String, String> map = new Dictionary<string, string>();
                // The megabyte value is passed to the dialog as "MaxSize", not the byte count.
                string szmax = maxSize.MaxFileSizeAllowed().ToString();
                map.Add("MaxSize", szmax);
                ShowTaskDialog(AcWebMobSaveMaxFileSizeError, map);
                _warnedAboutSizeDwgs.Add(file);
            }
        }


        /// <summary>
        /// The constructor fills in localized default texts, and callers override only the
        /// properties they need. Leaving ExpandedText null hides the details section.
        /// </summary>
        public class GeneralErrorOptions
        {
            public GeneralErrorOptions()
            {
                MainInstruction = LocalResources.IDS_GeneralError_UnknownErrorOccurred;
                ContentText = LocalResources.IDS_GeneralError_TryAgain;
                WindowTitle = LocalResources.IDS_GeneralError_WindowTitle_Error;
            }

            public String ContentText { get; set; }
            public String ExpandedText { get; set; }
            public Boolean ForceTaskDialogException { get; set; }
            public String MainInstruction { get; set; }
            public String WindowTitle { get; set; }

            /// <summary>
            /// Details are shown only when there is expanded text and the registry setting returns
            /// true. When the setting cannot be read, the default passed here is false.
            /// </summary>
            public Boolean IsShowingDetails()
            {
                // no text, so no way to expand
                if (string.IsNullOrEmpty(ExpandedText)) {
                    return false;
                }

                // may be true or false
                return RegistryTools.GetShowGeneralErrorDetails(defaultValue: false);
            }
        }

        public static void ShowGeneralErrorDialog(string message, string details = null)
        {
            // If details is null, IsShowingDetails returns false, so no details section appears.
            ShowGeneralErrorDialog(new GeneralErrorOptions() { ContentText = message, ExpandedText = details });
        }

        public static void ShowGeneralErrorDialog(GeneralErrorOptions geo)
        {
            // Null option values are turned into empty strings, so no value in the map is null.
            String expandedText = geo.ExpandedText ?? string.Empty;
            String mainContent = geo.ContentText ?? string.Empty;
            String mainInstruction = geo.MainInstruction ?? string.Empty;
            Boolean isExpandedText = geo.IsShowingDetails();

            Dictionary<String, String> map = new Dictionary<string, string>();
            map.Add("ContentText", mainContent);
            // When details are not shown, an empty string is passed for the expanded text rather
            // than leaving out the key.
            map.Add("ExpandedText", isExpandedText ? expandedText : string.Empty);
            map.Add("MainInstruction", mainInstruction);
            map.Add("WindowTitle", geo.WindowTitle ?? string.Empty);

            try {
                ShowTaskDialog(AcWebMobGeneralError, map);

                // Support unit test testing exception catch
                if (geo.ForceTaskDialogException) {
                    // The exception is thrown after the dialog has been shown, so a test reaches
                    // the fallback alert even when the dialog succeeded.
                    throw new ArgumentException("Forced exception.");
                }
            } catch (Exception ex) {
                // Fallback to using an alert dialog for a CRITICAL error if the TaskDialog fails.
                // This is due to an internal error that is being handled this way in the hope that the message
                // is sufficient to enable the user to continue and/or capture a profile, etc. as necessary.

                StringBuilder sb = new StringBuilder();
                // The alert repeats the same texts, and includes the details only when the dialog
                // would have shown them.
                sb.AppendLine(string.Format("INTERNAL ERROR: Failed ShowTaskDialog({0})", AcWebMobGeneralError));
                sb.AppendLine("CAUGHT EXCEPTION:");
                sb.AppendLine(ex.Message);
                sb.AppendLine("MESSAGE MAIN:");
                sb.AppendLine(mainInstruction);
                sb.AppendLine("MESSAGE CONTENT:");
                sb.AppendLine(mainContent);
                if (isExpandedText) {
                    sb.AppendLine("MESSAGE DETAILS:");
                    sb.AppendLine(expandedText);
                }
                ShowAlertDialog(sb.ToString());
            }
        }

    }
}
