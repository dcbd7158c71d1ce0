/*
 * Holds the refresh, ID and access tokens from one sign-in; the private setters mean only the
 * constructor assigns them.
 */
namespace CalroLia.Features.Authentication.Models
{
    public class AuthenticationResult
    {
        public AuthenticationResult(string refreshToken, string idToken, string accessToken)
        {
            RefreshToken = refreshToken;
            IdToken = idToken;
            AccessToken = accessToken;
        }
        
        public string RefreshToken { get; private set; }
        public string IdToken { get; private set; }
        public string AccessToken { get; private set; }
    }
}
