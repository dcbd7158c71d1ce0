/*
 * Saves a full profile by wrapping it in a store command and handing it to the request processor.
 * It returns the processor's result, which on success carries a database id.
 */
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Commands;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;


namespace CalroLia.Features.Profiling
{
    public class ProfileService
    {
        private readonly IRequestProcessor _requestProcessor;

        public ProfileService(IRequestProcessor requestProcessor)
        {
            _requestProcessor = requestProcessor;
        }

        public async Task<Result<DatabaseId>> SaveProfileToGalsaLia(FullProfile fullProfile)
        {
            return await _requestProcessor.ProcessAsync(new StoreFileProfileInGalsaLiaCommand(fullProfile));
        }
    }
}
