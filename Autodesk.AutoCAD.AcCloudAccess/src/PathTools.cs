/*
 * Strips a recognized drawing extension from a path and returns only the bare file name, without
 * its directory.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcCloudFs = AcCloudFsMgd;
using AcCloudFd = AcCloudFilesDialog;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    internal static class PathTools
    {
        /// <summary>
        /// Matches .dwg, .dwt or .dxf without regard to case. For example, C:\a\Plan.DWG gives Plan
        /// and true, while Plan.dwgx or an empty input leaves null and returns false. An
        /// ArgumentException from the path call also yields false.
        /// </summary>
        public static bool RemoveDrawingExtension(out string result, string value)
        {
            result = null;

            if (string.IsNullOrEmpty(value))
                return false;
            try
            {
                var exts = new[] { ".dwg", ".dwt", ".dxf" };
                foreach (var ext in exts)
                {
                    if (value.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    {
                        result = System.IO.Path.GetFileNameWithoutExtension(value);
                        return true;
                    }
                }
            }
            catch (ArgumentException)
            {

            }
            return false;
        }
    }
}
