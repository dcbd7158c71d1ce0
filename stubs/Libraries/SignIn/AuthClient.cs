// Stand-in for BusinessFitness.Identity.DesktopClientCore (not served by any registry here). It is not the
// identity service: the interactive sign-in signs in the machine's user at once, without a window.
using System;
using System.Threading.Tasks;

namespace BusinessFitness.Identity.DesktopClientCore
{
    public class LoginDetails
    {
        public bool IsLoggedIn { get; set; }
    }

    public class TokenResult
    {
        public bool IsSuccess { get; set; }
        public string AccessToken { get; set; }
    }

    public class AuthClient
    {
        private string _token;

        public AuthClient(string identityUrl, string clientId, string scope, string applicationName, bool useRefreshTokens)
        {
        }

        public Task<TokenResult> GetTokenAsync()
        {
            return Task.FromResult(new TokenResult { IsSuccess = _token != null, AccessToken = _token });
        }

        public Task<LoginDetails> SignInAsync()
        {
            _token = UnsignedToken.Create(Environment.UserName, TimeSpan.FromHours(8));
            return Task.FromResult(new LoginDetails { IsLoggedIn = true });
        }

        /// <summary>
        /// Signed in only while a session from an earlier sign-in in this run is held.
        /// </summary>
        public Task<LoginDetails> AttemptLoginAsync()
        {
            return Task.FromResult(new LoginDetails { IsLoggedIn = _token != null });
        }

        public Task LogoutAsync(bool signOutOfBrowser)
        {
            _token = null;
            return Task.CompletedTask;
        }
    }
}
