/*
 * Exposes sign-in state: synchronous and awaitable authentication and reauthentication, a check,
 * logout, token retrieval and a UserUpdated event. ReauthenticateUser and ReAuthenticateUser
 * differ only in capitalisation and return type.
 */
using System;
using System.Threading.Tasks;

namespace CalroLia.Features.Authentication
{
    public interface IAuthenticate
    {
        event EventHandler UserUpdated;
        Task<bool> ReauthenticateUser();
        bool ReAuthenticateUser();
        Task<bool> AuthenticateUser(string username = null, string password = null);
        bool Authenticate();
        bool IsUserAuthenticated();
        void Logout();
        Task<string> GetToken();
    }
}
