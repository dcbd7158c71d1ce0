/*
 * Serves filter lists for documents, for templates and for a single team, each through the same
 * flow. The flow reads the cache unless busting is requested, otherwise fetches from the server,
 * drops null entries and caches the result. Document and template filters each use one fixed key,
 * while team filters get a key per team id, so teams never share entries. A server answer with no
 * value becomes a failure and is not cached.
 */
using System.Linq;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;


namespace CalroLia.Features.Profiling
{
    public class FilterService : BaseService
    {
        /// <summary>
        /// These are cache keys; the team key is only a prefix, completed by GetTeamFilterCacheKey.
        /// </summary>
        private const string AllDocumentFiltersCacheKey = "AllDocumentFilters";
        private const string AllTemplateFiltersCacheKey = "AllTemplateFilters";
        private const string AllDocumentFiltersForTeamCacheKey = "AllDocumentFiltersForTeam";
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;

        public FilterService(IGalsaLiaOnlineService galsaLiaOnlineApi, MemoryCacheTTLInMinutes memoryCacheTtlInMinutes) : base(memoryCacheTtlInMinutes)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
        }

        public Task<Result<Filter[]>> GetAll(FilterServiceOptions options)
        {
            // The DocumentFilters flag chooses the list, and when it is false the template filters
            // are returned; the same options carry the BustCache setting into the chosen method.
            return options.DocumentFilters ? GetAllForDocuments(options) : GetAllForTemplates(options);
        }

        private async Task<Result<Filter[]>> GetAllForDocuments(FilterServiceOptions options)
        {
            var cachedItems = !options.BustCache ?
                GetFromCache<Filter[]>(AllDocumentFiltersCacheKey) :
                Result.Failure<Filter[]>("Cache busting enabled");
            
            if (cachedItems.IsFailure)
            {
                return await GetAllForDocumentsFromServer()
                    .ToResult("Failed to get document filters from server")
                    .Bind(filters => RemoveEmptyValues(filters))
                    .Bind(filters => AddToCache(filters, AllDocumentFiltersCacheKey)
                        .TapError(failure => Log.Error(failure)));  
            }

            return cachedItems;
        }

        private async Task<Result<Filter[]>> GetAllForTemplates(FilterServiceOptions options)
        {
            var cachedItems = !options.BustCache ?
                GetFromCache<Filter[]>(AllTemplateFiltersCacheKey) :
                Result.Failure<Filter[]>("Cache busting enabled");
            
            if (cachedItems.IsFailure)
            {
                return await GetAllForTemplatesFromServer()
                    .ToResult("Failed to template get filters from server")
                    .Bind(filters => RemoveEmptyValues(filters))
                    .Bind(filters => AddToCache(filters, AllTemplateFiltersCacheKey)
                        .TapError(failure => Log.Error(failure)));  
            }

            return cachedItems;
        }

        /// <summary>
        /// team must not be null: its Id is read to build the key before the cache or the server is
        /// touched.
        /// </summary>
        public async Task<Result<Filter[]>> GetAllForTeam(Team team, bool bustCache = false)
        {
            var cacheKey = GetTeamFilterCacheKey(AllDocumentFiltersForTeamCacheKey, team);
            var cachedItems = !bustCache
                ? GetFromCache<Filter[]>(cacheKey)
                : Result.Failure<Filter[]>("Cache busting enabled");
            
            if (cachedItems.IsFailure)
            {
                return await GetForTeamFromServer(team)
                    .ToResult("Failed to get document filters for team from server")
                    .Bind(filters => RemoveEmptyValues(filters))
                    .Bind(filters => AddToCache(filters, cacheKey)
                        .TapError(failure => Log.Error(failure)));  
            }

            return cachedItems;
        }

        private static string GetTeamFilterCacheKey(string baseCacheKey, Team team)
        {
            // For a team with Id 42 this yields "AllDocumentFiltersForTeam-42".
            return $"{baseCacheKey}-{team.Id}";
        }

        private static Result<Filter[]> RemoveEmptyValues(Filter[] filters)
        {
            // For example [a, null, b] becomes [a, b]; an empty array stays empty and still
            // succeeds.
            return Result.Success(filters.Where(x => x != null).ToArray());
        }

        private async Task<Maybe<Filter[]>> GetAllForDocumentsFromServer()
        {
            return await _galsaLiaOnlineApi.GetAllDocumentFilters();
        }
        
        private async Task<Maybe<Filter[]>> GetAllForTemplatesFromServer()
        {
            return await _galsaLiaOnlineApi.GetAllTemplateFilters();
        }

        private async Task<Maybe<Filter[]>> GetForTeamFromServer(Team team)
        {
            return await _galsaLiaOnlineApi.GetDocumentFiltersForTeam(team.Id);
        }
    }
}
