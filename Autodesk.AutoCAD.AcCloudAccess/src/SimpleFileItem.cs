/*
 * A plain file entry for the cloud dialogs' item lists, with settable name, date and size and
 * IsFolder always false; RunCommandCoreAsync appends one carrying the drawing's name.
 */
using System;
using AcCloudFilesDialog.Interfaces;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    class SimpleFileItem : IFileSystemItem
    {
        public bool IsFolder
        {
            get
            {
                return false;
            }
        }

        public DateTime LastModified
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }
    }
}
