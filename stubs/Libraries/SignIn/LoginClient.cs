// Stand-in for BusinessFitness.Login's LoginClient (not served by any registry here). It is not the sign-in
// service: it checks no password and holds the session of the last login in memory for this run.
using System;
using System.Threading.Tasks;

namespace BusinessFitness.Login
{
    public class LoginClient
    {
        private string _token;

        public LoginClient(string clientId, string connection, string device, string scope, bool offlineAccess,
            string baseUri, bool useRefreshTokens)
        {
        }

        public Task<bool> LoginAsync(string username, string password)
        {
            _token = UnsignedToken.Create(username, TimeSpan.FromHours(8));
            return Task.FromResult(true);
        }

        /// <summary>
        /// True only while a session from an earlier login in this run is held.
        /// </summary>
        public Task<bool> AttemptLoginAsync()
        {
            return Task.FromResult(_token != null);
        }

        public Task<string> GetTokenAsync()
        {
            return Task.FromResult(_token);
        }

        public void Logout()
        {
            _token = null;
        }
    }
}
