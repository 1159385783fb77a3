/*
 * Holds the AcDb native library file name as a compile-time constant.
 */
namespace Autodesk.AutoCAD.Internal
{
    static class BuildInfo
    {
        public const string DllName_AcDb = "acdb25.dll";
    }
}
