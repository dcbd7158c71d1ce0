using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;


namespace CalroLia.Features.Profiling
{
    public class TeamService : BaseService
    {
        private const string AllTeamsCacheKey = "AllTeams";
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;

        public TeamService(IGalsaLiaOnlineService galsaLiaOnlineApi, MemoryCacheTTLInMinutes memoryCacheTTLInMinutes) : base(memoryCacheTTLInMinutes)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
        }

        public async Task<Result<Team[]>> GetAll()
        {
            return await GetAll(new ServiceOptions {BustCache = false}).ConfigureAwait(false);
        }

        /// <summary>
        /// Same cache-then-server flow as the client service: sorted by name before caching, and
        /// nothing is cached when the server gives no teams.
        /// </summary>
        public async Task<Result<Team[]>> GetAll(ServiceOptions options)
        {
            Log.Debug("Retrieving team records, checking cache: {NotBustCache}", !options.BustCache);
            var cachedItems = !options.BustCache ?
                GetFromCache<Team[]>(AllTeamsCacheKey) :
                Result.Failure<Team[]>("Cache busting enabled");

            if (cachedItems.IsFailure)
            {
                return await GetTeams()
                    .ToResult("Failed to get teams from server")
                    .Bind(teams => SortAscendingByName(teams))
                    .Bind(teams => AddToCache(teams, AllTeamsCacheKey)
                        .TapError(failure => Log.Error(failure)))
                    .ConfigureAwait(false);
            }

            return cachedItems;
        }

        private async Task<Maybe<Team[]>> GetTeams()
        {
            Log.Debug("Retrieving team records from server. Service Hash {HashCode}", GetHashCode());
            return await _galsaLiaOnlineApi.GetAllTeams().ConfigureAwait(false);
        }

        private static Result<Team[]> SortAscendingByName(IEnumerable<Team> teams)
        {
            return Result.Success(teams.OrderBy(team => team.Name).ToArray());
        }
    }
}
