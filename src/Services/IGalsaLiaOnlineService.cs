/*
 * Declares the async contract for an online service that handles documents and templates side by
 * side. It covers lock checks, lock requests and releases, notices telling other users to refresh
 * their lists, lookup lists, upload recording, item creation, and audit or last-editor queries.
 * Most operations come in a document form and a template form, each keyed by an int id. Failures
 * are carried through Result, Result<T> or CommandResult, except where a plain bool or array is
 * returned.
 */
using System.Threading.Tasks;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Models.ProfileModels;
using CalroLia.Models.ValueObjects;
using CSharpFunctionalExtensions;

namespace CalroLia.Services
{
    public interface IGalsaLiaOnlineService
    {
        /// <summary>
        /// Returns a plain bool rather than a Result, so it carries no failure detail.
        /// </summary>
        Task<bool> IsDocumentLockedByMeAsync(int documentId);
        Task<bool> IsTemplateLockedByMeAsync(int templateId);
        Task<Result<bool>> UnlockDocumentAsync(int documentId);
        Task<Result<bool>> UnlockTemplateAsync(int templateId);
        Task<CommandResult> NotifyUsersDocumentListShouldBeRefreshed();
        Task<CommandResult> NotifyUsersTemplateListShouldBeRefreshed();
        Task<Client[]> GetAllClients();
        Task<Team[]> GetAllTeams();
        Task<Filter[]> GetAllTemplateFilters();
        Task<Filter[]> GetAllDocumentFilters();
        /// <summary>
        /// Narrows the document filters to one team, unlike GetAllDocumentFilters.
        /// </summary>
        Task<Filter[]> GetDocumentFiltersForTeam(int teamId);
        /// <summary>
        /// Takes the id of an existing document, and the returned Result carries no value.
        /// </summary>
        Task<Result> RecordDocumentUploadSuccess(int documentId);
        Task<Result> RecordTemplateUploadSuccess(int templateId);
        Task<CommandResult<EmailAddress>> GetClientEmailAddressAsync(int clientId);

        /// <summary>
        /// statusId is a single optional int; null leaves the status unset. The returned
        /// DatabaseId is the new item's id.
        /// </summary>
        Task<Result<DatabaseId>> CreateDocument(string name, string description, long size, int[] clientIds,
            int[] teamIds,
            int[] filterIds, int? statusId = null);

        /// <summary>
        /// Unlike CreateDocument, takes no client, team or status ids but flags whether the
        /// template has merge fields.
        /// </summary>
        Task<Result<DatabaseId>> CreateTemplate(string name, string description, long size, int[] filterIds,
            bool hasMergeFields);

        /// <summary>
        /// Returns CommandResult rather than Result, unlike the matching unlock calls.
        /// </summary>
        Task<CommandResult> RequestLockForDocumentAsync(int documentId);
        Task<CommandResult> RequestLockForTemplateAsync(int templateId);
        Task<Result<CurrentLockDetailsDto>> GetDocumentLockDetailsAsync(int documentId);
        Task<Result<CurrentLockDetailsDto>> GetTemplateLockDetailsAsync(int templateId);
        Task<Result<FileAuditRecord>> GetLastUploadAuditForTemplateAsync(int templateId);
        Task<Result<FileAuditRecord>> GetLastUploadAuditForDocumentAsync(int documentId);
        Task<Result<LastEditor>> GetLastEditorDetailsForTemplateAsync(int templateId);
        Task<Result<LastEditor>> GetLastEditorDetailsForDocumentAsync(int documentId);
        Task<DocumentStatus[]> GetAvailableDocumentStatus();
        Task<Result<Firm>> GetFirm();
    }
}
