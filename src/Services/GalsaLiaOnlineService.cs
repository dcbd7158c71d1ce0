/*
 * Wraps the GalsaLia online HTTP API for locking, unlocking, profile creation, upload recording,
 * audit and lookup queries on documents and templates. Every public call goes through one of three
 * private senders: a GET, a JSON POST and a raw-content POST. Each sender resolves a relative path
 * against the configured base URI, adds a bearer token fetched from the authenticator for that
 * request, and logs and rethrows any exception. Most public methods first check authentication and
 * try to re-authenticate, throwing InvalidOperationException outside their try block when both
 * fail; the rest send straight away. Inside the try they check the status code and, where a value
 * is expected, parse the JSON body through the shared deserialise helper. Any exception there
 * becomes false, null or a failed Result/CommandResult, so a transport error is logged twice: once
 * by the sender and once by the caller.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ConfigInjector;
using CSharpFunctionalExtensions;
using CalroLia.Commands.Models;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Models.ValueObjects;
using CalroLia.Services.Models;
using Newtonsoft.Json;
using Serilog;

namespace CalroLia.Services
{
    /// <summary>
    /// All four fields are set once by the constructor and only read afterwards, and no per-call
    /// state is kept on the instance, so each method builds and sends its own request.
    /// </summary>
    public class GalsaLiaOnlineService : IGalsaLiaOnlineService
    {
        private readonly IAuthenticate _authenticator;
        /// <summary>
        /// Base address every relative path is resolved against. With standard Uri resolution, a
        /// base path ending in '/' keeps its last segment and one without it loses that segment. So
        /// 'documents/5/lockdetails' against a base path /svc/ gives /svc/documents/5/lockdetails,
        /// but against /svc it gives /documents/5/lockdetails.
        /// </summary>
        private readonly Uri _galsaliaOnlineApiUri;
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;

        /// <summary>
        /// Stores the injected dependencies without null checks, so a missing one only shows up as
        /// an exception on first use, which the senders log and rethrow.
        /// </summary>
        public GalsaLiaOnlineService(
            HttpClient httpClient,
            GalsaLiaOnlineApiUri galsaliaOnlineApiUri,
            IAuthenticate authenticator,
            ILogger logger)
        {
            _httpClient = httpClient;
            _galsaliaOnlineApiUri = galsaliaOnlineApiUri;
            _authenticator = authenticator;
            _logger = logger;
        }

        /// <summary>
        /// Sends an authenticated GET and returns the response whatever its status code, leaving
        /// status checks to callers. Only exceptions, from URI construction, token retrieval or
        /// transport, are logged and rethrown.
        /// </summary>
        private async Task<HttpResponseMessage> GetAsync(string uriToGet)
        {
            try
            {
                // A new request message is built on every call because an HttpRequestMessage can
                // be sent only once.
                var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_galsaliaOnlineApiUri, uriToGet));
                // The token is asked for on every request, so renewal or caching is left to the
                // authenticator; a null token would give the header value 'Bearer ' with nothing
                // after it.
                var token = await _authenticator.GetToken()
                    .ConfigureAwait(false);
                // TryAddWithoutValidation skips header format parsing and returns false instead of
                // throwing when the header cannot be added; that return value is not checked.
                request.Headers
                    .TryAddWithoutValidation("Authorization", "Bearer " + token);

                return await _httpClient.SendAsync(request)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The relative path is attached as a Serilog context property so the entry shows
                // which endpoint failed, and the bare throw keeps the original stack for the
                // caller's own catch.
                _logger.ForContext("UriToGet", uriToGet)
                    .Error(ex, "Could not perform: GetAsync");

                throw;
            }
        }

        /// <summary>
        /// Serialises the object with Json.NET default settings into a UTF-8 application/json body.
        /// A null object serialises to the JSON literal null, which is what the unlock calls send.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsJsonAsync(string uriToPostTo, object contentToSend)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_galsaliaOnlineApiUri, uriToPostTo));

                request.Headers
                    .TryAddWithoutValidation("Authorization", "Bearer " + await _authenticator.GetToken());

                request.Content = new StringContent(
                    JsonConvert.SerializeObject(contentToSend),
                    Encoding.UTF8,
                    "application/json");

                return await _httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.ForContext("UriToPost", uriToPostTo)
                    .Error(ex, "Could not perform: PostAsJsonAsync");

                throw;
            }
        }

        /// <summary>
        /// Posts caller-supplied HttpContent as is. Passing null, as the upload-record and
        /// lock-request calls do, sends a POST with no body, whereas PostAsJsonAsync would send the
        /// text null.
        /// </summary>
        private async Task<HttpResponseMessage> PostAsync(string uriToPostTo, HttpContent content)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_galsaliaOnlineApiUri, uriToPostTo));

                request.Headers
                    .TryAddWithoutValidation("Authorization", "Bearer " + await _authenticator.GetToken());

                request.Content = content;

                return await _httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.ForContext("UriToPost", uriToPostTo)
                    .Error(ex, "Could not perform: PostAsJsonAsync");

                throw;
            }
        }

        /// <summary>
        /// Reads the whole body as a string and hands it to the string overload, so both overloads
        /// share one set of serializer options.
        /// </summary>
        private static async Task<T> GetDeserialisedResult<T>(HttpResponseMessage response,
            bool allowNonPublicDefaultCtor = false)
        {
            return GetDeserialisedResult<T>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false),
                allowNonPublicDefaultCtor);
        }

        /// <summary>
        /// Without the flag, Json.NET needs a public constructor; with it, a non-public
        /// parameterless constructor may be used, which the client, team, filter and
        /// document-status lists request. A body of null yields null for reference types, which
        /// several callers test for.
        /// </summary>
        private static T GetDeserialisedResult<T>(string responseContent, bool allowNonPublicDefaultCtor = false)
        {
            return allowNonPublicDefaultCtor
                ? JsonConvert.DeserializeObject<T>(responseContent,
                    new JsonSerializerSettings {ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor})
                : JsonConvert.DeserializeObject<T>(responseContent);
        }

        /// <summary>
        /// Returns the server's JSON boolean for whether the current user holds the document lock.
        /// Any failure after the authentication check is logged and reported as false: a
        /// non-success status, a transport error or an unparseable body. A caller therefore cannot
        /// tell 'not locked' from 'could not ask'.
        /// </summary>
        public async Task<bool> IsDocumentLockedByMeAsync(int documentId)
        {
            // Short-circuit: re-authentication is tried only when the user is not already
            // authenticated, and the exception is thrown only when both fail; being outside the
            // try, it reaches the caller instead of becoming false.
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: IsDocumentLockedByMeAsync.");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"documents/{documentId}/lockedbyme")
                    .ConfigureAwait(false);
                // Turns a non-success status into HttpRequestException so it takes the not-locked
                // path below.
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<bool>(response)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error(ex, "Error whilst confirming if document is locked by the current user. Treating as not locked.");

                return false;
            }
        }

        /// <summary>
        /// Same contract as the document version, against the templates path.
        /// </summary>
        public async Task<bool> IsTemplateLockedByMeAsync(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: IsTemplateLockedByMeAsync.");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"templates/{templateId}/lockedbyme");
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<bool>(response);
            }
            catch (Exception ex)
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error(ex, "Error whilst confirming if template is locked by the current user. Treating as not locked.");

                return false;
            }
        }

        /// <summary>
        /// Asks the server to release the document lock by posting the JSON literal null. A success
        /// result wraps the server's boolean, so a false answer still counts as a successful call;
        /// exceptions become a failure carrying the exception message.
        /// </summary>
        public async Task<Result<bool>> UnlockDocumentAsync(int documentId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: UnlockDocumentAsync.");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await PostAsJsonAsync($"documents/{documentId}/requestunlock", null);
                response.EnsureSuccessStatusCode();

                return Result.Success(await GetDeserialisedResult<bool>(response));
            }
            catch (Exception e)
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error(e, "Failed to unlock document for user.");
                // The raw exception message is what callers see; after EnsureSuccessStatusCode it
                // names the status code, for example 404 (Not Found).
                return Result.Failure<bool>(e.Message);
            }
        }

        /// <summary>
        /// Template counterpart of UnlockDocumentAsync with the same success and failure rules.
        /// </summary>
        public async Task<Result<bool>> UnlockTemplateAsync(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: UnlockTemplateAsync.");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await PostAsJsonAsync($"templates/{templateId}/requestunlock", null);
                response.EnsureSuccessStatusCode();

                return Result.Success(await GetDeserialisedResult<bool>(response));
            }
            catch (Exception e)
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error(e, "Failed to unlock template for user.");
                return Result.Failure<bool>(e.Message);
            }
        }

        /// <summary>
        /// Triggers a server-side refresh notice with a GET; the body is never read, and only the
        /// status code decides success.
        /// </summary>
        public async Task<CommandResult> NotifyUsersDocumentListShouldBeRefreshed()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: NotifyUsersDocumentListShouldBeRefreshed");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("documents/suggestFileListRefresh");
                response.EnsureSuccessStatusCode();

                return CommandResult.Success();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to notify users document list should be refreshed.");
                return CommandResult.Failure(e.Message);
            }
        }

        /// <summary>
        /// Template counterpart of the document refresh notice, with the same success and failure
        /// rules.
        /// </summary>
        public async Task<CommandResult> NotifyUsersTemplateListShouldBeRefreshed()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: NotifyUsersTemplateListShouldBeRefreshed");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("templates/suggestFileListRefresh");
                response.EnsureSuccessStatusCode();

                return CommandResult.Success();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to notify users document list should be refreshed.");
                return CommandResult.Failure(e.Message);
            }
        }

        /// <summary>
        /// Returns the contacts list as Client objects, or null on any failure after the auth
        /// check. An empty JSON array gives an empty array, so callers can tell 'no clients' from
        /// 'request failed' only by testing for null.
        /// </summary>
        public async Task<Client[]> GetAllClients()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: GetAllClients");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("contacts").ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // Passing true lets Json.NET use a non-public parameterless constructor on Client.
                return await GetDeserialisedResult<Client[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get a list of clients.");
                return null;
            }
        }

        /// <summary>
        /// Reads teams from the breeze/documents/teams path; as with the other lookup lists, any
        /// failure after the auth check returns null.
        /// </summary>
        public async Task<Team[]> GetAllTeams()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: GetAllTeams");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("breeze/documents/teams");
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<Team[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get a list of teams.");
                return null;
            }
        }

        /// <summary>
        /// Template filters; null on failure, empty array when the server has none.
        /// </summary>
        public async Task<Filter[]> GetAllTemplateFilters()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: GetAllTemplateFilters");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("templates/filters");
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<Filter[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get a list of filters.");
                return null;
            }
        }

        /// <summary>
        /// Document filters, with the same null-on-failure rule as the template version.
        /// </summary>
        public async Task<Filter[]> GetAllDocumentFilters()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: GetAllDocumentFilters");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("documents/filters");
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<Filter[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get a list of filters.");
                return null;
            }
        }

        /// <summary>
        /// Returns the filters for one team, or null on failure.
        /// </summary>
        public async Task<Filter[]> GetDocumentFiltersForTeam(int teamId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TeamId", teamId)
                    .Error("Auth problem. Could not perform: GetDocumentFiltersForTeam");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                // The team id is appended as the last segment, so teamId 7 requests
                // teams/filters/7; a negative id still forms a path such as teams/filters/-3, and
                // the outcome is left to the server.
                var response = await GetAsync("teams/filters/" + teamId);
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<Filter[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.ForContext("TeamId", teamId)
                    .Error(ex, "Failed to get a list of filters for team.");

                return null;
            }
        }

        /// <summary>
        /// Posts with no body to mark a document upload as finished, and only the status code
        /// matters. Failures return a fixed message instead of the exception text, which goes only
        /// to the log.
        /// </summary>
        public async Task<Result> RecordDocumentUploadSuccess(int documentId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: RecordDocumentUploadSuccess");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await PostAsync("documents/recorduploadsuccess/" + documentId, null);
                response.EnsureSuccessStatusCode();

                return Result.Success();
            }
            catch (Exception ex)
            {
                // FileType and DatabaseId are structured Serilog properties, so document and
                // template failures share one message template and can be filtered by type.
                _logger.Error(ex, "Failed to record upload success for {FileType} {DatabaseId}.", "document", documentId);
                return Result.Failure("Failed to record upload success");
            }
        }

        /// <summary>
        /// Template counterpart of RecordDocumentUploadSuccess with the same status-only check and
        /// fixed failure message.
        /// </summary>
        public async Task<Result> RecordTemplateUploadSuccess(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: RecordTemplateUploadSuccess");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await PostAsync("templates/recorduploadsuccess/" + templateId, null);
                response.EnsureSuccessStatusCode();

                return Result.Success();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to record upload success for {FileType} {DatabaseId}.", "template", templateId);
                return Result.Failure("Failed to record upload success");
            }
        }

        /// <summary>
        /// Fetches one contact's email address. An absent, null or empty EmailAddress field gives
        /// 'No email address found'; a non-empty one goes to EmailAddress.Create and its result is
        /// returned as is. A body of null makes the property access throw, which lands in the
        /// generic failure below.
        /// </summary>
        public async Task<CommandResult<EmailAddress>> GetClientEmailAddressAsync(int clientId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("ClientId", clientId)
                    .Error("Auth problem. Could not perform: GetClientEmailAddressAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"contacts/{clientId}/emailaddress");
                response.EnsureSuccessStatusCode();

                var responseContent = await GetDeserialisedResult<GetClientEmailAddressResponse>(response);

                return string.IsNullOrEmpty(responseContent.EmailAddress)
                    ? CommandResult.Failure<EmailAddress>("No email address found")
                    : EmailAddress.Create(responseContent.EmailAddress);
            }
            catch (Exception e)
            {
                // Logs through the static Serilog Log instead of the injected logger, so this
                // entry carries no ClientId context.
                Log.Error(e, "Failed to get client email address.");
                return CommandResult.Failure<EmailAddress>("Failed to get client email address");
            }
        }

        /// <summary>
        /// The statusId parameter holds at most one status and is sent as DocumentStatusId;
        /// FileStatusId is always sent as null.
        /// </summary>
        public async Task<Result<DatabaseId>> CreateDocument(
            string name,
            string description,
            long size,
            int[] clientIds,
            int[] teamIds,
            int[] filterIds,
            int? statusId)
        {
            // The log entry carries name and description, but the method still throws, so nothing
            // is posted.
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Could not create document: Name: {Name}, description {Description}", name, description);

                throw new InvalidOperationException("User is not authenticated");
            }

            // Client, team and filter id arrays are passed through as given, so a null array is
            // serialised as JSON null.
            var documentModel = new CreateDocumentModel
            {
                Name = name,
                Description = description,
                Size = size,
                ClientIds = clientIds,
                TeamIds = teamIds,
                FilterIds = filterIds,
                DocumentStatusId = statusId,
                FileStatusId = null
            };

            // Stays empty when the request fails before any body is read, and the HTTP error
            // branch then falls back to its own message.
            var responseContent = string.Empty;

            try
            {
                var response = await PostAsJsonAsync("documents/create", documentModel);

                // The body is read before the status check so that, on a non-success status, the
                // server's error text is already held. EnsureSuccessStatusCode throws, so a read
                // after it would never run. A rejected create whose body is a plain error sentence
                // thus returns Result.Failure with exactly that sentence.
                responseContent = await response.Content.ReadAsStringAsync();

                response.EnsureSuccessStatusCode();

                // The create endpoint's reply is parsed as an array of entities, not a single
                // object.
                var apiResponse = GetDeserialisedResult<FileEntityDto[]>(responseContent);

                // Single needs exactly one element: an empty array or more than one throws
                // InvalidOperationException, and a null array throws ArgumentNullException, both
                // ending in the generic failure. An array holding one entity with Id 42 yields
                // DatabaseId.Create(42).
                var result = apiResponse.Single();
                return DatabaseId.Create(result.Id);
            }
            catch (HttpRequestException hre)
            {
                _logger.Error(hre, "HTTP Request Exception when storing document profile in GalsaLia.");
                return Result.Failure<DatabaseId>(string.IsNullOrEmpty(responseContent) ? "Failed to store document profile in GalsaLia" : responseContent);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to store document profile in GalsaLia.");
                return Result.Failure<DatabaseId>("Failed to store document profile in GalsaLia");
            }
        }

        /// <summary>
        /// Creates a template profile. Unlike the document version, it sends a merge-field flag and
        /// no client, team or status ids, and expects one entity object in reply, not an array.
        /// </summary>
        public async Task<Result<DatabaseId>> CreateTemplate(
            string name,
            string description,
            long size,
            int[] filterIds,
            bool hasMergeFields)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Could not create template: Name: {Name}, description {Description}", name, description);

                throw new InvalidOperationException("User is not authenticated");
            }

            var templateModel = new CreateTemplateModel
            {
                Name = name,
                Description = description,
                Size = size,
                FilterIds = filterIds,
                HasMergeFields = hasMergeFields,
                FileStatusId = null
            };

            var responseContent = string.Empty;

            try
            {
                var response = await PostAsJsonAsync("templates/create", templateModel);

                // Read before the status check for the same reason as in CreateDocument, so an
                // HTTP error can return the server's text.
                responseContent = await response.Content.ReadAsStringAsync();

                response.EnsureSuccessStatusCode();

                // Parsed as one object, so a body of null makes apiResponse null and the Id access
                // throws, ending in the generic failure.
                var apiResponse = GetDeserialisedResult<FileEntityDto>(responseContent);

                return DatabaseId.Create(apiResponse.Id);
            }
            catch (HttpRequestException hre)
            {
                _logger.Error(hre, "HTTP Request Exception when storing document profile in GalsaLia.");
                return Result.Failure<DatabaseId>(string.IsNullOrEmpty(responseContent) ? "Failed to store document profile in GalsaLia" : responseContent);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to store document profile in GalsaLia.");
                return Result.Failure<DatabaseId>("Failed to store document profile in GalsaLia");
            }
        }

        /// <summary>
        /// Asks the server for the document lock. No authentication pre-check is made here, so any
        /// exception, including one from token retrieval, becomes a failure with the exception
        /// message instead of a thrown InvalidOperationException.
        /// </summary>
        public async Task<CommandResult> RequestLockForDocumentAsync(int documentId)
        {
            try
            {
                var response = await PostAsync($"documents/{documentId}/requestlock", null);
                response.EnsureSuccessStatusCode();

                // A false reply means the server declined the lock and is reported as a failure
                // with a fixed message; true is the only success.
                return await GetDeserialisedResult<bool>(response) ? CommandResult.Success() : CommandResult.Failure("Request for a lock returned false");
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to request a lock for user.");
                return CommandResult.Failure(e.Message);
            }
        }

        /// <summary>
        /// Template counterpart of RequestLockForDocumentAsync, also without the authentication
        /// pre-check.
        /// </summary>
        public async Task<CommandResult> RequestLockForTemplateAsync(int templateId)
        {
            try
            {
                var response = await PostAsync($"templates/{templateId}/requestlock", null);
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<bool>(response) ? CommandResult.Success() : CommandResult.Failure("Request for a lock returned false");
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to request a lock for user.");
                return CommandResult.Failure(e.Message);
            }
        }

        /// <summary>
        /// Returns who currently holds the document lock; success needs a 2xx status and a non-null
        /// body, while an auth failure still throws to the caller.
        /// </summary>
        public async Task<Result<CurrentLockDetailsDto>> GetDocumentLockDetailsAsync(int documentId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: GetDocumentLockDetailsAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"documents/{documentId}/lockdetails");
                response.EnsureSuccessStatusCode();

                // A body that deserialises to null becomes a failed result, and one that cannot be
                // parsed throws and is caught below.
                var result = await GetDeserialisedResult<CurrentLockDetailsDto>(response);

                return result == null
                    ? Result.Failure<CurrentLockDetailsDto>("Empty lock details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error(e, "Failed to get lock details for requested document.");

                return Result.Failure<CurrentLockDetailsDto>("Failed to get lock details");
            }
        }

        /// <summary>
        /// Template counterpart of GetDocumentLockDetailsAsync.
        /// </summary>
        public async Task<Result<CurrentLockDetailsDto>> GetTemplateLockDetailsAsync(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: GetTemplateLockDetailsAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"templates/{templateId}/lockdetails");
                response.EnsureSuccessStatusCode();

                // Same null and parse handling as the document version: null gives 'Empty lock
                // details returned', and a parse error goes to the catch.
                var result = await GetDeserialisedResult<CurrentLockDetailsDto>(response);

                return result == null
                    ? Result.Failure<CurrentLockDetailsDto>("Empty lock details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error(e, "Failed to get lock details for requested template.");

                return Result.Failure<CurrentLockDetailsDto>("Failed to get lock details");
            }
        }

        /// <summary>
        /// Reads the most recent upload audit for a template from the api/audits path. A null body
        /// and an exception each give their own fixed failure message.
        /// </summary>
        public async Task<Result<FileAuditRecord>> GetLastUploadAuditForTemplateAsync(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: GetLastUploadAuditForTemplateAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"api/audits/templates/{templateId}/getlast/upload");
                response.EnsureSuccessStatusCode();

                var result = await GetDeserialisedResult<FileAuditRecord>(response);

                return result == null
                    ? Result.Failure<FileAuditRecord>("Empty last upload details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                // Uses the static Serilog Log with the template id as a structured property in the
                // message template.
                Log.Error(e, "Failed to get last upload audit for {TemplateId}", templateId);

                return Result.Failure<FileAuditRecord>("Failed to get last upload audit");
            }
        }

        /// <summary>
        /// Document counterpart of the template upload audit lookup, with the same null and
        /// exception handling.
        /// </summary>
        public async Task<Result<FileAuditRecord>> GetLastUploadAuditForDocumentAsync(int documentId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: GetLastUploadAuditForDocumentAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"api/audits/documents/{documentId}/getlast/upload");
                response.EnsureSuccessStatusCode();

                var result = await GetDeserialisedResult<FileAuditRecord>(response);

                return result == null
                    ? Result.Failure<FileAuditRecord>("Empty last upload details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to get last upload audit for {DocumentId}", documentId);

                return Result.Failure<FileAuditRecord>("Failed to get last upload audit");
            }
        }

        /// <summary>
        /// Gets the last editor of a template from the edit path. A null body and an exception give
        /// different fixed messages, so callers can tell an empty answer from a failed request by
        /// the text.
        /// </summary>
        public async Task<Result<LastEditor>> GetLastEditorDetailsForTemplateAsync(int templateId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("TemplateId", templateId)
                    .Error("Auth problem. Could not perform: GetLastEditorDetailsForTemplateAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"edit/template/{templateId}/lasteditordetails");
                response.EnsureSuccessStatusCode();

                var result = await GetDeserialisedResult<LastEditor>(response);

                return result == null
                    ? Result.Failure<LastEditor>("Empty editor details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to get last editor audit for {TemplateId}", templateId);

                return Result.Failure<LastEditor>("Failed to get last editor audit");
            }
        }

        /// <summary>
        /// Document counterpart of the template last-editor lookup.
        /// </summary>
        public async Task<Result<LastEditor>> GetLastEditorDetailsForDocumentAsync(int documentId)
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.ForContext("DocumentId", documentId)
                    .Error("Auth problem. Could not perform: GetLastEditorDetailsForDocumentAsync");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync($"edit/document/{documentId}/lasteditordetails");
                response.EnsureSuccessStatusCode();

                var result = await GetDeserialisedResult<LastEditor>(response);

                return result == null
                    ? Result.Failure<LastEditor>("Empty editor details returned")
                    : Result.Success(result);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to get last editor audit for {DocumentId}", documentId);

                return Result.Failure<LastEditor>("Failed to get last editor audit");
            }
        }

        /// <summary>
        /// Returns the selectable document statuses, or null on any failure after the auth check,
        /// with non-public constructors allowed as for the other lookup lists.
        /// </summary>
        public async Task<DocumentStatus[]> GetAvailableDocumentStatus()
        {
            if (!_authenticator.IsUserAuthenticated() && !await _authenticator.ReauthenticateUser())
            {
                _logger.Error("Auth problem. Could not perform: GetAvailableDocumentStatus");

                throw new InvalidOperationException("User is not authenticated");
            }

            try
            {
                var response = await GetAsync("documents/availablestatus");
                response.EnsureSuccessStatusCode();

                return await GetDeserialisedResult<DocumentStatus[]>(response, true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to get a list of available document statuses.");
                return null;
            }
        }

        /// <summary>
        /// Fetches the user's firm with no authentication pre-check and no EnsureSuccessStatusCode.
        /// A non-success status returns a failure naming the status, for example 'Error getting
        /// firm, got NotFound' for 404, since HttpStatusCode formats as its enum name.
        /// </summary>
        public async Task<Result<Firm>> GetFirm()
        {
            try
            {
                var response = await GetAsync("api/user/GetFirm").ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return Result.Failure<Firm>($"Error getting firm, got {response.StatusCode}");
                }

                var result = await GetDeserialisedResult<Firm>(response).ConfigureAwait(false);

                // A null body or an Id of 0 both count as an invalid reply, so a success always
                // holds a firm with a non-zero Id.
                if (result == null || result.Id == 0)
                {
                    return Result.Failure<Firm>("Error getting firm id, got invalid response");
                }

                return Result.Success(result);
            }
            catch (Exception ex)
            {
                // Only exceptions reach here, from the token, transport or parsing; status
                // failures and invalid bodies have already returned without being logged.
                Log.Error(ex, "Error getting firm id");
                return Result.Failure<Firm>("Error getting firm id");
            }
        }
    }
}
