/*
 * Implements IAuthenticate over an AuthClient. Each async client call is run through Task.Run and
 * then blocked on, so even the async-named members complete before they return. The logged-in flag
 * is written by the login and logout methods and also by IsJwtTokenExpired. IsUserAuthenticated
 * therefore fetches a token and runs the expiry check before it reads the flag. Login methods try
 * the stored token first and fall back to interactive SignInAsync.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using BusinessFitness.Identity.DesktopClientCore;
using Microsoft.IdentityModel.Logging;
using Serilog;
using System.IdentityModel.Tokens.Jwt;

namespace CalroLia.Features.Authentication
{
    public class IdentityAuthenticator : IAuthenticate
    {
        private readonly AuthClient _authClient;
        private readonly ILogger _logger;
        private bool _isLoggedIn;

        public event EventHandler UserUpdated;

        public IdentityAuthenticator(ILogger logger, AuthClient authClient)
        {
            _logger = logger;
            _authClient = authClient;
        }

        public async Task<bool> AuthenticateUser(string username = null, string password = null)
        {
            if (username != null || password != null)
            {
                _logger.Warning("Identity Authenticator class should not have credentials passed to it.");
            }

            // Task.Run lets the async call continue on pool threads, so blocking here from the UI
            // thread does not wait on that same thread.
            var tokenTask = Task.Run(() => _authClient.GetTokenAsync());
            tokenTask.Wait();
            var tokenResult = tokenTask.GetAwaiter().GetResult();
            var userUpdatedEvt = UserUpdated;

            // Unlike Authenticate, a successful token result is accepted here without an expiry
            // check.
            if (tokenResult.IsSuccess)
            {
                // Listeners are raised before the flag is set to true.
                if (userUpdatedEvt != null)
                {
                    userUpdatedEvt(this, null);
                }

                _isLoggedIn = true;
                return true;
            }

            // Without a usable token, the interactive sign-in decides the outcome.
            var loginResultTask = Task.Run(() => _authClient.SignInAsync());
            loginResultTask.Wait();
            var loginResult = loginResultTask.GetAwaiter().GetResult();

            if (!loginResult.IsLoggedIn)
            {
                _isLoggedIn = false;
                return false;
            }

            if (userUpdatedEvt != null)
            {
                userUpdatedEvt(this, null);
            }

            _isLoggedIn = true;
            return true;
        }

        public bool Authenticate()
        {
            var tokenTask = Task.Run(() => _authClient.GetTokenAsync());
            tokenTask.Wait();
            var tokenResult = tokenTask.GetAwaiter().GetResult();
            var userUpdatedEvt = UserUpdated;

            // IsJwtTokenExpired also sets the flag as a side effect before this branch runs.
            if (tokenResult.IsSuccess && !IsJwtTokenExpired(tokenResult.AccessToken))
            {
                if (userUpdatedEvt != null)
                {
                    userUpdatedEvt(this, null);
                }

                _isLoggedIn = true;
                return true;
            }

            var loginResultTask = Task.Run(() => _authClient.SignInAsync());
            loginResultTask.Wait();
            var loginResult = loginResultTask.GetAwaiter().GetResult();

            if (!loginResult.IsLoggedIn)
            {
                _isLoggedIn = false;
                return false;
            }

            if (userUpdatedEvt != null)
            {
                userUpdatedEvt(this, null);
            }

            _isLoggedIn = true;
            return true;
        }

        /// <summary>
        /// Contains no await, so it finishes synchronously; the body matches ReAuthenticateUser.
        /// </summary>
        public async Task<bool> ReauthenticateUser()
        {
            try
            {
                var loginResult = AttemptLogin();

                if (loginResult.IsLoggedIn)
                {
                    _isLoggedIn = true;
                    UserUpdated?.Invoke(this, null);
                }
                else
                {
                    _isLoggedIn = false;
                }

                return loginResult.IsLoggedIn;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not re-authenticate user.");
                throw;
            }
        }

        public bool ReAuthenticateUser()
        {
            try
            {
                var loginResult = AttemptLogin();

                if (loginResult.IsLoggedIn)
                {
                    _isLoggedIn = true;
                    UserUpdated?.Invoke(this, null);
                }
                else
                {
                    _isLoggedIn = false;
                }

                return loginResult.IsLoggedIn;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not re-authenticate user.");
                throw;
            }
        }

        /// <summary>
        /// Runs the client's silent login and blocks until its LoginDetails are ready.
        /// </summary>
        private LoginDetails AttemptLogin()
        {
            var loginTask = Task.Run(() => _authClient.AttemptLoginAsync());
            loginTask.Wait();
            return loginTask.GetAwaiter().GetResult();
        }

        public void Logout()
        {
            var logOutTask = Task.Run(() => _authClient.LogoutAsync(false));
            logOutTask.Wait();
            logOutTask.GetAwaiter().GetResult();
            _isLoggedIn = false;
            UserUpdated?.Invoke(this, null);
        }

        public async Task<string> GetToken()
        {
            try
            {
                // The access token is returned from the client's result as is, and any exception
                // is logged and rethrown.
                return GetTokenNonAsync();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not get token through IdentityAuthenticator class.");
                throw;
            }
        }

        private string GetTokenNonAsync()
        {
            var idTokenTask = Task.Run(() => _authClient.GetTokenAsync());
            idTokenTask.Wait();
            var idTokenResult = idTokenTask.GetAwaiter().GetResult();
            return idTokenResult.AccessToken;
        }

        public bool IsUserAuthenticated()
        {
            // The boolean from the expiry check is discarded; the call runs for its update of
            // _isLoggedIn, which is then returned.
            var tokenResult = GetTokenNonAsync();
            IsJwtTokenExpired(tokenResult);
            return _isLoggedIn;
        }

        /// <summary>
        /// ReadJwtToken only parses the token and does not check its signature, and ShowPII false
        /// keeps personal data out of IdentityModel messages. ValidTo is compared with UTC now:
        /// with ValidTo at 10:00 UTC and now at 10:05, the flag becomes false and true is returned.
        /// If ValidTo is later than now, the flag becomes true and false is returned. An unparsable
        /// token is logged and returns false, leaving the flag unchanged.
        /// </summary>
        public bool IsJwtTokenExpired(string token)
        {
            IdentityModelEventSource.ShowPII = false;
            var handler = new JwtSecurityTokenHandler();
            JwtSecurityToken jwtToken;

            try
            {
                jwtToken = handler.ReadJwtToken(token);
            }
            catch (Exception e)
            {
                Log.Error(e, "Invalid JWT token.");
                return false;
            }
            
            var expiryDate = jwtToken.ValidTo;
            var currentUtcDateTime = DateTime.UtcNow;

            if (expiryDate < currentUtcDateTime)
            {
                Log.Information("JWT token has expired.");
                _isLoggedIn = false;
                return true;
            }

            Log.Information("JWT token is valid.");
            _isLoggedIn = true;
            return false;
        }
    }
}
