/*
 * Implements IAuthenticate over a LoginClient and keeps its own logged-in flag, which
 * IsUserAuthenticated returns without contacting the server. Credential login and silent re-login
 * set the flag from the client's answer and raise UserUpdated only when they succeed. Logout
 * clears the flag and always raises the event. GetToken shows the shared login form when the flag
 * is false, then asks the client for a token whatever the form returned. The synchronous
 * Authenticate and ReAuthenticateUser throw NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using BusinessFitness.Login;
using Serilog;

namespace CalroLia.Features.Authentication
{
    public class Auth0Authenticator : IAuthenticate
    {
        private readonly LoginClient _loginClient;
        private readonly ILogger _logger;
        private bool _isLoggedIn;

        public event EventHandler UserUpdated;

        
        public Auth0Authenticator(ILogger logger, LoginClient loginClient)
        {
            _logger = logger;
            _loginClient = loginClient;
        }

        public bool ReAuthenticateUser()
        {
            throw new NotSupportedException();
        }

        public async Task<bool> AuthenticateUser(string username, string password)
        {
            // Blank credentials return false before the client is called, and the flag is left as
            // it was.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return false;
            }

            // The handler list is captured before the await, so a subscriber added during the
            // login call is not raised this time.
            var userUpdatedEvt = UserUpdated;

            if (!await _loginClient.LoginAsync(username, password).ConfigureAwait(false))
            {
                _isLoggedIn = false;
                return false;
            }
            // The flag is set before listeners are raised, so during the event IsUserAuthenticated
            // reports the new state.
            _isLoggedIn = true;
            userUpdatedEvt?.Invoke(this, null);
            return true;
        }

        public bool Authenticate()
        {
            throw new NotSupportedException();
        }

        public async Task<bool> ReauthenticateUser()
        {
            try
            {
                var loginSucceeded = await _loginClient.AttemptLoginAsync().ConfigureAwait(false);
                if (loginSucceeded)
                {
                    _isLoggedIn = true;
                    // Here too the flag is set before raising.
                    UserUpdated?.Invoke(this, null);
                }
                else
                {
                    _isLoggedIn = false;
                }
                return loginSucceeded;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not re-authenticate user.");
                // The exception is logged and rethrown, so callers still see it.
                throw;
            }
        }

        public void Logout()
        {
            _loginClient.Logout();
            _isLoggedIn = false;
            UserUpdated?.Invoke(this, null);
        }

        public async Task<string> GetToken()
        {
            try
            {
                if (!IsUserAuthenticated())
                {
                    // The form comes from the IoC container; OK and None pass silently, and any
                    // other result is only logged as a warning.
                    var result = await IoC.Resolve<LoginFormService>().Show();

                    if (result != DialogResult.OK && result != DialogResult.None)
                    {
                        Log.Warning("Login failed when using GetToken");
                    }
                }

                // The token is requested even after a cancelled or failed login, so any error
                // surfaces from the client here.
                return await _loginClient.GetTokenAsync();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Could not get token through Auth0Authenticator class.");
                throw;
            }
        }

        public bool IsUserAuthenticated()
        {
            return _isLoggedIn;
        }
    }
}
