/*
 * A request names a file by id and type, and its handler makes sure a current local copy exists,
 * then opens a draft email with that copy attached. It then releases the server-side lock on the
 * file and asks other users to refresh their document or template list. Handle runs these steps in
 * a fixed order: authentication check, file lookup, download when needed, recipient lookup, draft,
 * unlock, refresh notice. A failed download, unlock or notify step ends the run with that error. A
 * failed address lookup only leaves the recipient null. The draft is opened before unlocking, so a
 * later failure still leaves the draft on screen.
 */
using System.IO;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Commands.Results;
using CalroLia.Features.Authentication;
using CalroLia.Features.Email;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Models.ValueObjects;
using CalroLia.Services;
using CalroLia.Services.EventArgs;
using CalroLia.Services.Helpers;

namespace CalroLia.Commands
{
    public class EmailFileCommand : IAsyncRequest<Result>
    {
        public EmailFileCommand(int fileId, int fileType)
        {
            FileId = fileId;
            FileType = fileType;
        }
        
        public int FileId { get; }
        public int FileType { get; }
    }
    
    public class EmailFileCommandHandler : IAsyncRequestHandler<EmailFileCommand, Result>
    {
        private readonly IAuthenticate _authenticator;
        private readonly FileManagerService _fileManager;
        private readonly ISendEmail _emailSender;
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineApi;

        public EmailFileCommandHandler(IAuthenticate authenticator, FileManagerService fileManager, ISendEmail emailSender, IGalsaLiaOnlineService galsaLiaOnlineApi)
        {
            _authenticator = authenticator;
            _fileManager = fileManager;
            _emailSender = emailSender;
            _galsaLiaOnlineApi = galsaLiaOnlineApi;
        }
        
        public async Task<Result> Handle(EmailFileCommand query)
        {
            if (!_authenticator.IsUserAuthenticated())
            {
                return Result.Failure<UnauthenticatedResult>("You are not currently authenticated!");
            }

            var messageParameters = new MessageParameters
            {
                FileId = query.FileId,
                FileType = query.FileType
            };

            var fileInformation = await _fileManager.GetFileInformation(messageParameters);

            if (fileInformation == null)
            {
                return Result.Failure("Failed to get file information");
            }
            
            // Starts as success so that when the local copy exists and matches the remote one, no
            // download runs and the check below passes.
            var downloadResult = Result.Success();
            
            if (Common.LocalCopyExists(fileInformation))
            {
                if (Common.IsLocalCopyDifferentToRemote(fileInformation))
                {
                    // The progress callback is empty, so download progress is ignored.
                    downloadResult = await _fileManager.DownloadAndSaveAsync(fileInformation, 
                        (DownloadProgressEvtArgs args) => { });
                }
            }
            else
            {
                // With no local copy, the target folder is created first so that the download has
                // somewhere to save.
                if (!Directory.Exists(fileInformation.LocalFullPath))
                {
                    Directory.CreateDirectory(fileInformation.LocalFullPath);
                }
                downloadResult = await _fileManager.DownloadAndSaveAsync(fileInformation, (DownloadProgressEvtArgs args) => { });
            }
            
            if (downloadResult.IsFailure)
            {
                return Result.Failure(downloadResult.Error);
            }
            
            // Points at the file kept or saved by the steps above.
            var attachments = new[] { new FileInfo(fileInformation.FullLocalPathAndFilename) };
            // The subject is the file name without its extension, e.g. "Report.docx" gives
            // "Report".
            var emailSubject = Path.GetFileNameWithoutExtension(fileInformation.FileName);
            EmailAddress recipientEmailAddress = null;
            
            // A ClientId of -1 or lower means no client, and the draft is opened with a null
            // recipient.
            if (fileInformation.ClientId > -1)
            {
                var emailAddressResult = 
                    await _galsaLiaOnlineApi.GetClientEmailAddressAsync(fileInformation.ClientId);
        
                if (emailAddressResult.Succeeded)
                {
                    recipientEmailAddress = emailAddressResult.Value;
                }
            }
            
            // The body is an empty TextBuilder, and the result of drafting is not checked.
            _emailSender.DraftEmail(recipientEmailAddress, emailSubject, new TextBuilder(), attachments);

            var unlockDocumentResult = await UnlockDocument(fileInformation);
            
            if (!unlockDocumentResult.Succeeded)
            {
                return Result.Failure(unlockDocumentResult.FailureReason);
            }

            var refreshResult = await NotifyUsersToRefreshGrids(fileInformation);

            if (!refreshResult.Succeeded)
            {
                return Result.Failure(refreshResult.FailureReason);
            }
            
            return Result.Success();
        }

        /// <summary>
        /// Chooses the document or template unlock call by IsADocument. Success needs both the call
        /// to succeed and its value to be true; a false value becomes its own failure message.
        /// </summary>
        private async Task<CommandResult> UnlockDocument(FileInformation fileInformation)
        {
            Result<bool> result;
            
            if (fileInformation.IsADocument)
            {
                result = await _galsaLiaOnlineApi.UnlockDocumentAsync(fileInformation.FileId);
            }
            else
            {
                result = await _galsaLiaOnlineApi.UnlockTemplateAsync(fileInformation.FileId);
            }

            if (result.IsSuccess)
            {
                return result.Value 
                    ? CommandResult.Success() 
                    : CommandResult.Failure("Request to unlock document returned false");
            }
            return CommandResult.Failure(result.Error);
        }

        /// <summary>
        /// Uses the same document/template split as UnlockDocument, and hands the service's
        /// CommandResult back unchanged.
        /// </summary>
        private async Task<CommandResult> NotifyUsersToRefreshGrids(FileInformation fileInformation)
        {
            if (fileInformation.IsADocument)
            {
                return await _galsaLiaOnlineApi.NotifyUsersDocumentListShouldBeRefreshed();
            }

            return await _galsaLiaOnlineApi.NotifyUsersTemplateListShouldBeRefreshed();
        }
    }
}
