using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using Autodesk.AutoCAD.AcCloudAccess.Services;


namespace Autodesk.AutoCAD.AcCloudAccess
{
    static class ConnectionHelper
    {
        public enum ConnectionStatus
        {
            No,
            Online,
            Offline,
        }
        /// <summary>
        /// Online when connected and signed in; Offline when there is no network but the user is
        /// signed in, with storage marked offline; No otherwise.
        /// </summary>
        public static async Task<ConnectionStatus> EnforceConnectivityOrGoOfflineAsync()
        {
            if (hasInternetConnection())
            {
                return await EnforceConnectivityAsync() ? ConnectionStatus.Online : ConnectionStatus.No;
            }

            AutoCADServicesImpl acServicesImpl = new AutoCADServicesImpl();
            if (!acServicesImpl.IsLoggedIn())
            {
                return ConnectionStatus.No;
            }

            CloudStorage.Instance.InitCCFS();
            CloudStorage.Instance.Storage.setReachability(AcCloudFsMgd.CCFSReachability.CCFS_Offline);
            // The token is cleared so that the next online check reconnects instead of reusing a
            // stale session.
            CloudStorage.Instance.CurrentToken = null;

            return ConnectionStatus.Offline;
        }

        public static async Task<bool> EnforceConnectivityAsync()
        {
            // We need to present the user with a UI to allow them to resolve connection issues.
            if (!hasInternetConnection())
            {
                // The loop repeats for as long as the user chooses retry, and it exits as soon as
                // the network returns.
                while (true)
                {
                    if (!hasInternetConnection())
                    {
                        //device does not have internet connection
                        bool query = AppUI.ShowConnectionErrorGotRetry();
                        if (query)
                        {
                            continue;
                        }

                        return false;
                    }
                    break;
                }
            }

            AutoCADServicesImpl acServicesImpl = new AutoCADServicesImpl();
            bool bWasNotLoggedIn = !acServicesImpl.IsLoggedIn();
            bool bJustLoggedIn = false;

            // we must only login when on main UI thread
            if (IsMainThread)
            {
                // Login can show UI, so it is called only on the thread that loaded this class.
                bJustLoggedIn = acServicesImpl.Login();
            }

            if (!acServicesImpl.IsLoggedIn())
            {
                // Do not try to connect if not Logged In or if the login occured in a background thread.  We cannot show the userUI if in the background, so
                // the OAuthToken is unreachable.
                return false;
            }

            bool upgradeConnection = CloudStorage.Instance.CurrentToken == null;
            OAuth2Token currentToken = acServicesImpl.GetOAuth2Token();
            if (!upgradeConnection)
            {
                // A token string that differs from the stored one means the access token was
                // refreshed, so the storage has to reconnect with it.
                upgradeConnection = currentToken != null && currentToken.Token != CloudStorage.Instance.CurrentToken.Token;
            }

            if (upgradeConnection)
            {
                // If not connected OR if the Access Token changed, re-connect
                CloudStorage.Instance.CurrentToken = null;
                await CloudStorage.Instance.ConnectAsync();
                if (bWasNotLoggedIn && bJustLoggedIn)
                {
                    // The success event is sent only for a login that happened during this call,
                    // not for a session that was already signed in.
                    App.theApp.Analytics.SendLoginSuccess(true);
                }
                return CloudStorage.Instance.IsConnected();
            }

            if (bWasNotLoggedIn && bJustLoggedIn)
            {
                App.theApp.Analytics.SendLoginSuccess(true);
            }

            return true;
        }

        /// <summary>
        /// Any failure of the network query counts as no connection.
        /// </summary>
        private static bool hasInternetConnection()
        {
            try
            {
                NetworkListManager networkListManager = new NetworkListManager();
                return networkListManager.IsConnectedToInternet;

            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// This is captured when the class is first touched, which is assumed to happen on the
        /// editor's main thread.
        /// </summary>
        private static int mainThreadId = Thread.CurrentThread.ManagedThreadId;

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;
    }
}
