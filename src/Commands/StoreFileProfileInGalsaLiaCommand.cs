/*
 * Defines the async request that stores a FullProfile online, and its handler, which returns the
 * new record's DatabaseId inside a Result. The handler first checks authentication, tries one
 * reauthentication, and throws InvalidOperationException if that fails. It then flattens the
 * optional client, team and filter selections into id arrays and the optional status into a
 * nullable int. Finally it calls CreateDocument or CreateTemplate, depending on IsForADocument.
 * Both classes are internal.
 */
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Features.Authentication;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;

namespace CalroLia.Commands
{
    class StoreFileProfileInGalsaLiaCommand : IAsyncRequest<Result<DatabaseId>>
    {
        public StoreFileProfileInGalsaLiaCommand(FullProfile profile)
        {
            Profile = profile;
        }

        public FullProfile Profile { get; }
    }

    class StoreFileProfileInGalsaLiaCommandHandler : IAsyncRequestHandler<StoreFileProfileInGalsaLiaCommand, Result<DatabaseId>>
    {
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;
        private readonly IAuthenticate _authenticator;
        private readonly ILogger _logger;

        public StoreFileProfileInGalsaLiaCommandHandler(IGalsaLiaOnlineService galsaLiaOnlineApi, IAuthenticate authenticator, ILogger logger)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
            _authenticator = authenticator;
            _logger = logger;
        }

        public async Task<Result<DatabaseId>> Handle(StoreFileProfileInGalsaLiaCommand query)
        {
            if (!_authenticator.IsUserAuthenticated())
            {
                if (!await _authenticator.ReauthenticateUser())
                {
                    _logger.Error("Could not handle Store-File-Profile-In-GalsaLia-Command.");
                    throw new InvalidOperationException("User is not authenticated");
                }
            }

            // Each optional selection becomes an array of zero or one id, never null. For example,
            // a client with Id 7 gives [7], and no client gives an empty array.
            var clientIds = query.Profile.Client.HasValue ? new[] { query.Profile.Client.Value.Id } : new int[0];
            var teamIds = query.Profile.Team.HasValue ? new[] { query.Profile.Team.Value.Id } : new int[0];
            var filterIds = query.Profile.Filter.HasValue ? new[] { query.Profile.Filter.Value.Id } : new int[0];
            // The cast to int? gives both branches of the conditional the same type, so a missing
            // status passes null.
            var statusId = query.Profile.Status.HasValue ? (int?)query.Profile.Status.Value.Id : null;

            // The template path sends only the filter ids and HasMergeFields. The client, team and
            // status values computed above are not used on that path.
            return query.Profile.IsForADocument ? await _galsaLiaOnlineApi.CreateDocument(query.Profile.Name, query.Profile.Description, query.Profile.FileToProfile.Size, clientIds, teamIds, filterIds, statusId) : await _galsaLiaOnlineApi.CreateTemplate(query.Profile.Name, query.Profile.Description, query.Profile.FileToProfile.Size, filterIds, query.Profile.HasMergeFields);
        }
    }
}
