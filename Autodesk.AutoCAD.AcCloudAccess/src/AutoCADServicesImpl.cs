using Autodesk.AutoCAD.AcCloudAccess.Services;
using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Exposes sign-in state, user name, server choice and access tokens to the cloud services
    /// layer.
    /// </summary>
    public class AutoCADServicesImpl : IAutoCADServices
    {
        public bool Login()
        {
            // Sign-in is only attempted when the user is not already signed in, so repeated calls
            // do not prompt again.
            return WSUtils.IsLoggedIn() ? true : WSUtils.Login();
        }

        public bool IsLoggedIn()
        {
            return WSUtils.IsLoggedIn();
        }

        public string GetLoginUserName()
        {
            return WSUtils.GetLoginUserName();
        }

        public bool IsProdServer
        {
            get { return WSUtils.GetServer() == WSUtils.Server.Prod; }
        }

        /// <summary>
        /// This method will try to log in the user if needed 
        /// and fetch an oauth token with required scope (only data:write data:create).
        /// 
        /// This method returns two value 
        ///   If the result token string is null and errorcode is LoginNeeded, the caller can handle this case
        ///   The caller should not assume if result token string is null, the errorcode is always LoginNeeded
        /// </summary>
        public OAuth2Token GetOAuth2Token()
        {
            // The result of Login is not used here; sign-in state is read again below, so a failed
            // or cancelled sign-in yields LoginNeeded.
            Login();
            if (WSUtils.IsLoggedIn())
            {
                string token = WSUtils.GetO2tk("data:write data:create");
                if (token != null)
                {
                    return new OAuth2Token(token, OAuth2Token.TokenErrorState.NoError);
                }
                else
                {
                    // A null token while signed in is reported as UnknownError, never as
                    // LoginNeeded.
                    return new OAuth2Token(null, OAuth2Token.TokenErrorState.UnknownError);
                }
            }
            else
            {
                return new OAuth2Token(null, OAuth2Token.TokenErrorState.LoginNeeded);
            }
        }
    }
}
