namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Size limits are in megabytes; checkFileSize multiplies by 1024 * 1024 and compares the result
    /// with the file size in bytes.
    /// </summary>
    internal class MaxFileSizeUtil
    {
        private const long FreeUserMaxFileSize = 10L;
        private const long PremiumUserMaxFileSize = 30L;
        private const long UltimateUserMaxFileSize = 40L;

        public long MaxFileSizeAllowed()
        {
            App.EntitlementLevel entitlementLevel = App.Level;
            if (entitlementLevel == App.EntitlementLevel.Ultimate)
            {
                return UltimateUserMaxFileSize;
            }
            else if (entitlementLevel == App.EntitlementLevel.Premium)
            {
                return PremiumUserMaxFileSize;
            }
            // Any level other than Ultimate or Premium gets the free limit of 10.
            return FreeUserMaxFileSize;
        }
    }
}
