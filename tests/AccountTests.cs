/*
 * Tests sign-in and tokens against the web services. An on-demand connect must sign in and send
 * the login analytics event. A later sign-in as another user must reach the cloud storage with
 * that user's name and token. Token failures must map to the OAuth2 error states. Failures are
 * switched on through static WSUtils flags and an environment variable, so each step sets the
 * state the next call sees.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.AcCloudAccess;
using Autodesk.AutoCAD.AcCloudAccess.Services;
using Autodesk.AutoCAD.Internal;
using Xunit;

namespace Tests
{
    public class AccountTests : HostTest
    {
        [Fact]
        public void Signing_in_on_demand_sends_the_login_event_with_the_common_properties()
        {
            // Logging out first forces EnforceConnectivityAsync to sign in, and clearing the
            // waypoints leaves only events from this connect.
            WSUtils.Logout();
            CipUtils.Instance().Waypoints.Clear();
            bool connected = false;

            Host.Run(async () => connected = await ConnectionHelper.EnforceConnectivityAsync());

            Assert.True(connected);
            var login = Host.LastEvent("Login");
            Assert.Equal("State Dataflow Login", login.State);
            Assert.Equal("True", login.Attributes["Login Success"]);
            Assert.Equal("Desktop ARX", login.Attributes["Platform"]);
            Assert.Equal("Online", login.Attributes["Connectivity"]);

            // The variable is read back and restored in finally so later tests see the same
            // sign-in user. This test expects the next Login to take its user name from it.
            var user = Environment.GetEnvironmentVariable("STUB_SIGNIN_USER");
            WSUtils.Logout();
            Environment.SetEnvironmentVariable("STUB_SIGNIN_USER", "another-user");
            try
            {
                WSUtils.Login();
                Host.Run(() => CloudStorage.Instance.ConnectAsync());

                Assert.Equal("another-user", CloudStorage.Instance.OnlineUsername);
                // The storage must hold the same token the services give now, so a token left from
                // the first user would fail here.
                Assert.Equal(new AutoCADServicesImpl().GetOAuth2Token().Token, CloudStorage.Instance.CurrentToken.Token);
            }
            finally
            {
                Environment.SetEnvironmentVariable("STUB_SIGNIN_USER", user);
            }
        }

        [Fact]
        public async Task The_token_reports_no_error_login_needed_or_an_unknown_error()
        {
            var services = new AutoCADServicesImpl();
            var token = services.GetOAuth2Token();
            Assert.Equal(OAuth2Token.TokenErrorState.NoError, token.ErrorState);
            Assert.NotNull(token.Token);

            WSUtils.TokenFails = true;
            Assert.Equal(OAuth2Token.TokenErrorState.UnknownError, services.GetOAuth2Token().ErrorState);
            // Clearing the cached token makes ConnectAsync fetch a new one. That fetch fails while
            // TokenFails is set, so the connect returns false.
            CloudStorage.Instance.CurrentToken = null;
            Assert.False(await CloudStorage.Instance.ConnectAsync());

            // Signed out with SignInFails set, the token fetch cannot sign in again, so it reports
            // LoginNeeded with no token.
            WSUtils.Logout();
            WSUtils.SignInFails = true;
            token = services.GetOAuth2Token();
            Assert.Equal(OAuth2Token.TokenErrorState.LoginNeeded, token.ErrorState);
            Assert.Null(token.Token);
        }
    }
}
