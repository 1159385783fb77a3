/*
 * Keeps the file name acdb25.dll as a single internal constant.
 */
namespace Autodesk.AutoCAD.Internal
{
    static internal class BuildInfo
    {
        public const string DllName_AcDb = "acdb25.dll";
    };
}
