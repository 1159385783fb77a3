// Stand-in for the host's sign-in service. The user of this machine (or the one that the setting
// STUB_SIGNIN_USER names) is signed in from the start, as after an earlier session, and a token is
// issued only while signed in. A test may sign out, and make sign-in or the token fail.
using System;

namespace Autodesk.AutoCAD.Internal
{
    public static class WSUtils
    {
        public enum Server { Prod, Staging }

        private static string _token = Guid.NewGuid().ToString("N");

        public static bool SignInFails { get; set; }
        public static bool TokenFails { get; set; }

        public static bool IsLoggedIn() => _token != null;

        public static bool Login()
        {
            if (!SignInFails && _token == null)
                _token = Guid.NewGuid().ToString("N");
            return IsLoggedIn();
        }

        public static void Logout() => _token = null;

        public static string GetLoginUserName()
        {
            return IsLoggedIn() ? Environment.GetEnvironmentVariable("STUB_SIGNIN_USER") ?? Environment.UserName : "";
        }

        public static Server GetServer() => Server.Prod;

        /// <summary>
        /// The session's token for the scope; null while signed out.
        /// </summary>
        public static string GetO2tk(string scope) => IsLoggedIn() && !TokenFails ? $"{_token}:{scope}" : null;
    }
}
