namespace Autodesk.AutoCAD {
    using System.Drawing;
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class LocalResources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LocalResources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Autodesk.AutoCAD.LocalResources", typeof(LocalResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static global::System.Drawing.Icon acadapp1 {
            get {
                object obj = ResourceManager.GetObject("acadapp1", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static global::System.Drawing.Icon DwgZip16 {
            get {
                object obj = ResourceManager.GetObject("DwgZip16", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static global::System.Drawing.Icon DwgZip32 {
            get {
                object obj = ResourceManager.GetObject("DwgZip32", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }

        internal static string IDS_AutoCADWebAndMobile {
            get {
                return ResourceManager.GetString("IDS_AutoCADWebAndMobile", resourceCulture);
            }
        }

        internal static string IDS_Cancel {
            get {
                return ResourceManager.GetString("IDS_Cancel", resourceCulture);
            }
        }

        internal static string IDS_DateModified {
            get {
                return ResourceManager.GetString("IDS_DateModified", resourceCulture);
            }
        }

        internal static string IDS_FileName {
            get {
                return ResourceManager.GetString("IDS_FileName", resourceCulture);
            }
        }

        internal static string IDS_FileNotFound {
            get {
                return ResourceManager.GetString("IDS_FileNotFound", resourceCulture);
            }
        }

        internal static string IDS_FilesOfType {
            get {
                return ResourceManager.GetString("IDS_FilesOfType", resourceCulture);
            }
        }

        internal static string IDS_ForbiddenCharactersToolTipText {
            get {
                return ResourceManager.GetString("IDS_ForbiddenCharactersToolTipText", resourceCulture);
            }
        }

        internal static string IDS_GeneralError_TryAgain {
            get {
                return ResourceManager.GetString("IDS_GeneralError_TryAgain", resourceCulture);
            }
        }

        internal static string IDS_GeneralError_UnknownErrorOccurred {
            get {
                return ResourceManager.GetString("IDS_GeneralError_UnknownErrorOccurred", resourceCulture);
            }
        }

        internal static string IDS_GeneralError_WindowTitle_Error {
            get {
                return ResourceManager.GetString("IDS_GeneralError_WindowTitle_Error", resourceCulture);
            }
        }

        internal static string IDS_KiloBytes {
            get {
                return ResourceManager.GetString("IDS_KiloBytes", resourceCulture);
            }
        }

        internal static string IDS_Name {
            get {
                return ResourceManager.GetString("IDS_Name", resourceCulture);
            }
        }

        internal static string IDS_No {
            get {
                return ResourceManager.GetString("IDS_No", resourceCulture);
            }
        }

        internal static string IDS_Ok {
            get {
                return ResourceManager.GetString("IDS_Ok", resourceCulture);
            }
        }

        internal static string IDS_Open {
            get {
                return ResourceManager.GetString("IDS_Open", resourceCulture);
            }
        }

        internal static string IDS_OpenDialogMessageBoxCaption {
            get {
                return ResourceManager.GetString("IDS_OpenDialogMessageBoxCaption", resourceCulture);
            }
        }

        internal static string IDS_OpenDialogMessageBoxText {
            get {
                return ResourceManager.GetString("IDS_OpenDialogMessageBoxText", resourceCulture);
            }
        }

        internal static string IDS_OpenDialogTitle {
            get {
                return ResourceManager.GetString("IDS_OpenDialogTitle", resourceCulture);
            }
        }

        internal static string IDS_OpenFrom {
            get {
                return ResourceManager.GetString("IDS_OpenFrom", resourceCulture);
            }
        }

        internal static string IDS_PackageReferencedFilesWithDrawing {
            get {
                return ResourceManager.GetString("IDS_PackageReferencedFilesWithDrawing", resourceCulture);
            }
        }

        internal static string IDS_PrepareToOpenWebMobileFile {
            get {
                return ResourceManager.GetString("IDS_PrepareToOpenWebMobileFile", resourceCulture);
            }
        }

        internal static string IDS_Save {
            get {
                return ResourceManager.GetString("IDS_Save", resourceCulture);
            }
        }

        internal static string IDS_SaveDialogTitle {
            get {
                return ResourceManager.GetString("IDS_SaveDialogTitle", resourceCulture);
            }
        }

        internal static string IDS_SaveIn {
            get {
                return ResourceManager.GetString("IDS_SaveIn", resourceCulture);
            }
        }

        internal static string IDS_SaveOverwriteFileConfirmationCaption {
            get {
                return ResourceManager.GetString("IDS_SaveOverwriteFileConfirmationCaption", resourceCulture);
            }
        }

        internal static string IDS_SaveOverwriteFileConfirmationText {
            get {
                return ResourceManager.GetString("IDS_SaveOverwriteFileConfirmationText", resourceCulture);
            }
        }

        internal static string IDS_Size {
            get {
                return ResourceManager.GetString("IDS_Size", resourceCulture);
            }
        }

        internal static string IDS_TimeoutError_Content {
            get {
                return ResourceManager.GetString("IDS_TimeoutError_Content", resourceCulture);
            }
        }

        internal static string IDS_TimeoutError_MainInstruction {
            get {
                return ResourceManager.GetString("IDS_TimeoutError_MainInstruction", resourceCulture);
            }
        }

        internal static string IDS_TimeoutError_WindowTitle {
            get {
                return ResourceManager.GetString("IDS_TimeoutError_WindowTitle", resourceCulture);
            }
        }

        internal static string IDS_WebMobileData {
            get {
                return ResourceManager.GetString("IDS_WebMobileData", resourceCulture);
            }
        }

        internal static string IDS_Yes {
            get {
                return ResourceManager.GetString("IDS_Yes", resourceCulture);
            }
        }
    }
}
