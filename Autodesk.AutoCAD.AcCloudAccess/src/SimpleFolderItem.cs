/*
 * The folder counterpart of SimpleFileItem, with the same settable name, date and size but
 * IsFolder always true.
 */
using System;
using AcCloudFilesDialog.Interfaces;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    class SimpleFolderItem : IFileSystemItem
    {
        public bool IsFolder
        {
            get
            {
                return true;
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
