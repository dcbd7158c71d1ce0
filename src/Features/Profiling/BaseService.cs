/*
 * Gives derived services an in-memory cache with a fixed time-to-live, wrapping reads and writes
 * in Result values. Derived classes read with GetFromCache first. On a failed read they fetch
 * fresh data and store it with AddToCache, which replaces any earlier entry under the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using CSharpFunctionalExtensions;
using ConfigInjector;
using CalroLia.Configuration;
using CalroLia.Models.ProfileModels;
using CalroLia.Services;
using Serilog;


namespace CalroLia.Features.Profiling
{
    public class BaseService
    {
        private readonly int _cacheTTLInMinutes;
        /// <summary>
        /// Each service instance creates its own cache, so entries are not shared between
        /// instances; the hash code in the log lines tells instances apart.
        /// </summary>
        private readonly MemoryCache _memoryCache = new MemoryCache("Services");

        protected BaseService(MemoryCacheTTLInMinutes memoryCacheTTLInMinutes)
        {
            _cacheTTLInMinutes = memoryCacheTTLInMinutes;
        }

        protected Result<T> AddToCache<T>(T value, string key)
        {
            if (_memoryCache.Contains(key))
            {
                // MemoryCache.Add does not replace an existing key, so the old entry is removed
                // first to let a refresh overwrite it.
                _memoryCache.Remove(key);
            }
            // The expiry is absolute: with a TTL of 10, an entry added at minute 0 expires at
            // minute 10, however often it is read.
            var absoluteExpiration = DateTimeOffset.Now.AddMinutes(_cacheTTLInMinutes);
            if (!_memoryCache.Add(key, value, absoluteExpiration))
            {
                Log.Warning("Failed to add value to cache with key {Key}. Service Hash {HashCode}", key, GetHashCode());
            }
            else
            {
                Log.Debug("Added items to cache with key {Key}, expires {Expiration} local time. Service Hash {HashCode}", key, absoluteExpiration.ToLocalTime(), GetHashCode());
            }
            return Result.Success<T>(value);
        }

        protected Result<T> GetFromCache<T>(string key) where T : class
        {
            try
            {
                var cachedItem = _memoryCache.GetCacheItem(key);
                if (cachedItem == null)
                {
                    Log.Debug("No cached items with key {Key}. Service Hash {HashCode}", key, GetHashCode());
                    // A missing or expired key comes back as a failure, which callers treat as the
                    // signal to refetch.
                    return Result.Failure<T>("Unable to find any cached items");
                }
                Log.Debug("Successfully returned items from cache with key {Key}. Service Hash {HashCode}", key, GetHashCode());
                return Result.Success(cachedItem.Value as T);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error attempting to retrieve cached items from cache key {Key}.Service Hash {HashCode}", key, GetHashCode());
                return Result.Failure<T>("Error finding cached items");
            }
        }
    }
}
