/*
 * Pairs an OAuth2 token string with an error state that is fixed at construction, and declares an
 * interface that returns such a pair.
 */
namespace Autodesk.AutoCAD.AcCloudAccess.Services
{
    public class OAuth2Token
    {
        private readonly string _token;
        public string Token { get { return _token; } }
        public TokenErrorState ErrorState { get; private set; }

        public enum TokenErrorState
        {
            /// <summary>
            /// Set to zero, so a default enum value reads as NoError.
            /// </summary>
            NoError = 0,
            LoginNeeded,
            UnknownError,
        }

        public OAuth2Token(string token, TokenErrorState errorState)
        {
            _token = token;
            ErrorState = errorState;
        }
    }

    public interface IAutoCADServices
    {
        OAuth2Token GetOAuth2Token();
        bool Login();
    }
}
