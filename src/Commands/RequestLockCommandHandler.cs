/*
 * Makes sure the user is signed in, then asks the online service for a lock on either a document
 * or a template. If the user is not authenticated, one reauthentication is tried. If that fails,
 * the handler logs and throws InvalidOperationException instead of returning a failed
 * CommandResult, so callers must expect an exception.
 */
using System;
using System.Threading.Tasks;
using CalroLia.Features.Authentication;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Services;
using Serilog;

namespace CalroLia.Commands
{
    public class RequestLockCommandHandler : IAsyncRequestHandler<RequestLockCommand, CommandResult>
    {
        private readonly IAuthenticate _authenticator;
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;
        private readonly ILogger _logger;

        public RequestLockCommandHandler(IGalsaLiaOnlineService galsaLiaOnlineApi, IAuthenticate authenticator, ILogger logger)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
            _authenticator = authenticator;
            _logger = logger;
        }

        public async Task<CommandResult> Handle(RequestLockCommand query)
        {
            if (!_authenticator.IsUserAuthenticated())
            {
                if (!await _authenticator.ReauthenticateUser())
                {
                    _logger.Error("Auth problem. Could not handle request-lock-command query.");
                    throw new InvalidOperationException("User is not authenticated");
                }
            }

            // Only FileTypeIds.Document picks the document lock. Any other FileType value,
            // including unknown ones, goes to the template lock.
            return query.FileType == FileTypeIds.Document ? await _galsaLiaOnlineApi.RequestLockForDocumentAsync(query.DatabaseId.Value) : await _galsaLiaOnlineApi.RequestLockForTemplateAsync(query.DatabaseId.Value);
        }
    }
}
