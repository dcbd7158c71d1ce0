/*
 * Returns all clients from the cache unless the caller busts it. Otherwise it fetches them from
 * the server, sorts them by name and caches them under one fixed key. A failed fetch is not
 * cached, so the next call tries the server again.
 */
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
    public class ClientService : BaseService
    {
        private const string AllClientsCacheKey = "AllClients";
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;

        public ClientService(IGalsaLiaOnlineService galsaLiaOnlineApi, MemoryCacheTTLInMinutes memoryCacheTTLInMinutes) : base(memoryCacheTTLInMinutes)
        {
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
        }

        public async Task<Result<Client[]>> GetAll()
        {
            return await GetAll(new ServiceOptions {BustCache = false}).ConfigureAwait(false);
        }

        public async Task<Result<Client[]>> GetAll(ServiceOptions options)
        {
            Log.Debug("Retrieving client records, checking cache: {NotBustCache}", !options.BustCache);
            // Cache busting is expressed as a failed lookup, so both paths meet at the same
            // refetch branch below.
            var cachedItems = !options.BustCache ?
                GetFromCache<Client[]>(AllClientsCacheKey) :
                Result.Failure<Client[]>("Cache busting enabled");
            
            if (cachedItems.IsFailure)
            {
                // ToResult turns an empty server answer into a failure carrying this message; the
                // later Bind steps run only on success, so nothing is sorted or cached in that
                // case.
                return await GetClients()
                    .ToResult("Failed to get clients from server")
                    .Bind(clients => SortAscendingByName(clients))
                    .Bind(clients => AddToCache(clients, AllClientsCacheKey)
                        .TapError(failure => Log.Error(failure)))
                    .ConfigureAwait(false);   
            }

            return cachedItems;
        }

        private async Task<Maybe<Client[]>> GetClients()
        {
            Log.Debug("Retrieving client records from server. Service Hash {HashCode}", GetHashCode());
            return await _galsaLiaOnlineApi.GetAllClients().ConfigureAwait(false);
        }

        private static Result<Client[]> SortAscendingByName(IEnumerable<Client> clients)
        {
            // The sorted array is what gets cached, so cache hits come back already ordered.
            return Result.Success(clients.OrderBy(client => client.Name).ToArray());
        }
    }
}
