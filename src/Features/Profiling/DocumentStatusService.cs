/*
 * Returns the available document statuses, from the cache unless busting is asked for, otherwise
 * from the server, caching the fresh array under a single key. No sorting or filtering is applied.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;


namespace CalroLia.Features.Profiling
{
    public class DocumentStatusService : BaseService
    {
        private const string AllDocumentStatusesCacheKey = "AllDocumentStatuses";
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;

        public DocumentStatusService(IGalsaLiaOnlineService galsaLiaOnlineApi, MemoryCacheTTLInMinutes memoryCacheTTLInMinutes) : base(memoryCacheTTLInMinutes)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
        }

        public Task<Result<DocumentStatus[]>> GetAll()
        {
            // The parameterless overload always reads the cache first.
            return GetAll(new ServiceOptions { BustCache = false });
        }

        public async Task<Result<DocumentStatus[]>> GetAll(ServiceOptions options)
        {
            // BustCache set to true skips the read but still refreshes the cache entry afterwards.
            var cachedItems = !options.BustCache ?
                GetFromCache<DocumentStatus[]>(AllDocumentStatusesCacheKey) :
                Result.Failure<DocumentStatus[]>("Cache busting enabled");
            
            if (cachedItems.IsFailure)
            {
                // An empty server answer becomes a failure with this message and is not cached, so
                // the next call goes back to the server.
                return await GetFromServer()
                    .ToResult("Failed to get document statuses from server")
                    .Bind(documentStatuses => AddToCache(documentStatuses, AllDocumentStatusesCacheKey)
                        .TapError(failure => Log.Error(failure)));  
            }

            return cachedItems;
        }

        private async Task<Maybe<DocumentStatus[]>> GetFromServer()
        {
            return await _galsaLiaOnlineApi.GetAvailableDocumentStatus();
        }
    }
}
