/*
 * Supplies the file dialog with localized text and its window icon through IDialogLocalization,
 * from one shared instance. Each string lookup is a direct switch from a dialog string name to a
 * LocalResources entry. The icon is converted from the application icon resource on every call.
 */
using System.Windows;
using System.Windows.Interop;
using AcCloudFilesDialog;
using AcCloudFilesDialog.Interfaces;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    // Intermediate class that outputs the strings used by the File Dialog to display its UI from the
    // local resources. It is needed as the localization of the File Dialog is not handled by the
    // dialog itself
    class ResourceProxy : IDialogLocalization
    {
        /// <summary>
        /// The constructor is private, so the static _instance is the only object of this type.
        /// </summary>
        private ResourceProxy()
        {
        }

        /// <summary>
        /// Returns the one instance created when the type is initialized; no locking is needed
        /// because static readonly initialization runs once.
        /// </summary>
        public static ResourceProxy Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Each recognized name maps to one resource property, which is read at call time rather
        /// than cached here.
        /// </summary>
        public string GetString(AcCloudFilesDialog.Interfaces.DialogLocalizationStringNames stringName)
        {
            switch (stringName)
            {
                case DialogLocalizationStringNames.AdskCloudDescription:
                    return LocalResources.IDS_AutoCADWebAndMobile;
                case DialogLocalizationStringNames.CancelButtonLabel:
                    return LocalResources.IDS_Cancel;
                case DialogLocalizationStringNames.DateModifiedColumnHeaderLabel:
                    return LocalResources.IDS_DateModified;
                case DialogLocalizationStringNames.FileNameText:
                    return LocalResources.IDS_FileName;
                case DialogLocalizationStringNames.FilesOfTypeText:
                    return LocalResources.IDS_FilesOfType;
                case DialogLocalizationStringNames.ForbiddenCharactersToolTipText:
                    return LocalResources.IDS_ForbiddenCharactersToolTipText;
                case DialogLocalizationStringNames.KiloBytesInputLabel:
                    return LocalResources.IDS_KiloBytes;
                case DialogLocalizationStringNames.NameColumnHeaderLabel:
                    return LocalResources.IDS_Name;
                case DialogLocalizationStringNames.NoButtonLabel:
                    return LocalResources.IDS_No;
                case DialogLocalizationStringNames.OkButtonLabel:
                    return LocalResources.IDS_Ok;
                case DialogLocalizationStringNames.OpenButtonLabel:
                    return LocalResources.IDS_Open;
                case DialogLocalizationStringNames.OpenDialogMessageBoxCaption:
                    return LocalResources.IDS_OpenDialogMessageBoxCaption;
                case DialogLocalizationStringNames.OpenDialogMessageBoxText:
                    return LocalResources.IDS_OpenDialogMessageBoxText;
                case DialogLocalizationStringNames.OpenDialogTitle:
                    return LocalResources.IDS_OpenDialogTitle;
                case DialogLocalizationStringNames.OpenFromText:
                    return LocalResources.IDS_OpenFrom;
                case DialogLocalizationStringNames.PackageReferencedFilesWithDrawingText:
                    return LocalResources.IDS_PackageReferencedFilesWithDrawing;
                case DialogLocalizationStringNames.SaveButtonLabel:
                    return LocalResources.IDS_Save;
                case DialogLocalizationStringNames.SaveDialogTitle:
                    return LocalResources.IDS_SaveDialogTitle;
                case DialogLocalizationStringNames.SaveInText:
                    return LocalResources.IDS_SaveIn;
                case DialogLocalizationStringNames.SaveOverwriteFileConfirmationCaption:
                    return LocalResources.IDS_SaveOverwriteFileConfirmationCaption;
                case DialogLocalizationStringNames.SaveOverwriteFileConfirmationText:
                    return LocalResources.IDS_SaveOverwriteFileConfirmationText;
                case DialogLocalizationStringNames.SizeColumnHeaderLabel:
                    return LocalResources.IDS_Size;
                case DialogLocalizationStringNames.YesButtonLabel:
                    return LocalResources.IDS_Yes;
                default:
                    // Names without a case do not throw. The dialog shows Unlocalized string:
                    // followed by the enum member name, which makes an unmapped name visible on
                    // screen.
                    return "Unlocalized string: " + stringName.ToString();
            }
        }

        public System.Windows.Media.ImageSource GetDialogIcon()
        {
            // Wraps the icon's native handle as a WPF bitmap. Int32Rect.Empty takes the whole icon
            // and FromEmptyOptions keeps its own size, so a new ImageSource is built per call.
            return Imaging.CreateBitmapSourceFromHIcon(LocalResources.acadapp1.Handle,
                                                       System.Windows.Int32Rect.Empty,
                                                       System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Created during type initialization; it is internal, so other code in the assembly can
        /// also reach it directly.
        /// </summary>
        internal static readonly ResourceProxy _instance = new ResourceProxy();
    }
}
