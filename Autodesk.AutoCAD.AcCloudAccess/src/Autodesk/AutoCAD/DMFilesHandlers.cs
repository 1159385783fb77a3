using Autodesk.AutoCAD.AcCloudAccess;
using static Autodesk.AutoCAD.AcCloudAccess.CloudFileSystemNavigation;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using AcCloudFilesDialog.Interfaces;
using AcCloudFsMgd;
using System.Windows;

namespace Autodesk.AutoCAD;

internal class DMFilesHandlers
{
    protected async static Task<List<IFileSystemItem>> GetRootFolders()
    {
        try
        {
            return await CloudStorage.Instance.FileSystemNavigation.ListFolderAsync(null);
        }
        catch
        {
            return new List<IFileSystemItem>();
        }
    }


    public static bool GetDMFile(string filePath, DMFileData fileData)
    {

        // Blocks on the async check; returns false when offline.
        if (ConnectionHelper.EnforceConnectivityAsync().Result is false)
        {
            return false;
        }
        filePath = filePath.Replace('/', '\\');

        // Matches on the lowercased backslash path, so lookups ignore case and slash style.
        List<CCFSCloudStorageItem> items = CloudStorage.Instance.Storage.findItemsByUserPropery("ACAD360", "LOCALPATH", filePath.ToLower());
        if (items == null || items.Count == 0)
        {
            return false;
        }
        CCFSCloudStorageItem contentItem = items[0];
        fileData.mstrID = contentItem.RemoteId;

        // Any listing failure yields an empty list, which ends here as false. The listing runs on
        // the thread pool, so blocking here never waits for this thread's context to resume it.
        List<IFileSystemItem> roots = Task.Run(GetRootFolders).Result;
        if (roots.Count < 1)
        {
            return false;
        }
        long rootId = (roots[0] as CloudFileSystemItem).InternalItem.Id;

        string path = "/";

        string fileName = contentItem.Name;
        // Walks up parents, prepending each name until the first root is reached; a file under
        // root/A/B gives "/A/B/name". Under another root, the walk ends at the top and the path
        // starts with that root's name.
        while (true)
        {
            CCFSCloudStorageItem parent = CloudStorage.Instance.Storage.getParentItem(contentItem);
            contentItem = parent;
            if (parent == null || parent.Id == rootId)
            {
                break;
            }
            path = "/" + parent.Name + path;
        }
        fileData.mstrRelPath = path + fileName;
        return true;
    }
}
