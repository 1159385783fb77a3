/*
 * Opens the per-user registry keys under the host product's root and its WebMobile subkey, and
 * reads one setting from them.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    internal static class RegistryTools
    {
        /// <summary>
        /// Any failure, including a missing key that leaves key null, returns defaultValue. A
        /// stored DWORD of 1 or the string True converts to true.
        /// </summary>
        public static bool GetShowGeneralErrorDetails(bool defaultValue)
        {
            try
            {
                using (var productKey = OpenCurrentUserProductRootKey(false))
                using (var key = OpenWebMobileSubKey(productKey, false))
                {
                    return Convert.ToBoolean(key.GetValue("ShowGeneralErrorDetails", defaultValue));
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns null when the product key does not exist under the current user.
        /// </summary>
        public static RegistryKey OpenCurrentUserProductRootKey(Boolean writable)
        {
            var productKeyPath = HostApplicationServices.Current.MachineRegistryProductRootKey;
            return Registry.CurrentUser.OpenSubKey(productKeyPath, writable);
        }

        /// <summary>
        /// Read-only callers get null when WebMobile is missing; writable callers have the subkey
        /// created.
        /// </summary>
        public static RegistryKey OpenWebMobileSubKey(RegistryKey productKey, Boolean writable)
        {
            var subKey = productKey.OpenSubKey("WebMobile", writable);
            if (subKey != null)
                return subKey;

            return writable ? productKey.CreateSubKey("WebMobile") : null;
        }
    }
}
