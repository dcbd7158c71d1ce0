/*
 * Watches one downloaded file for local edits and uploads each changed version to the online
 * service. Start polls the file once a second. When the last-write time moves forward and the
 * SHA-1 differs from the known one, OnFileChanged makes sure the user is signed in, and
 * EnqueueAndProcessSaveTask checks or re-acquires the server lock, keeps a timestamped local copy
 * and uploads the content. On failure, a save-a-local-copy dialog opens on its own STA thread and
 * Stop is called; Stop waits for any running upload, sets the flag that ends the polling loop and
 * raises StoppedMonitoring. Stop is given removeLock true when the file vanishes, after a day of
 * monitoring or after a loop error, and false after a save failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CSharpFunctionalExtensions;
using CalroLia.Commands;
using CalroLia.Configuration;
using CalroLia.Configuration.Providers;
using CalroLia.Features.Authentication;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Services.Helpers;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace CalroLia.Services
{
    public class FileMonitor : ProcessMessaging
    {
        /// <summary>
        /// Last-write time of the version already handled. Only a later time leads to a hash check,
        /// and this value advances only when the hash actually differs.
        /// </summary>
        private DateTime _fileLastWriteDateTime;
        /// <summary>
        /// Set by Stop and checked at the top of each pass of Start's loop, so a stop requested
        /// from elsewhere takes effect on the next pass.
        /// </summary>
        private bool _shouldStopMonitoring;
        private readonly IAuthenticate _authenticator;
        private readonly IRequestProcessor _requestProcessor;
        private readonly IFileUploadService _newUploadService;
        private readonly NumberOfCopiesToKeepPerFile _numberOfCopiesToKeepPerFile;
        private readonly CopiesFolderNameProvider _copiesFolderNameProvider;
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineService;

        /// <summary>
        /// Builds a monitor for one file from its information alone; the other constructor
        /// arguments come from whatever code supplies this delegate.
        /// </summary>
        public delegate FileMonitor Factory(FileInformation fileInformation);

        /// <summary>
        /// Raised by Stop with the monitored file and the removeLock value Stop was given.
        /// </summary>
        public delegate void FileMonitoringStopped(FileInformation fileInformation, bool removeLock);

        public event FileMonitoringStopped? StoppedMonitoring;

        public string FileToMonitor => FileInformation.FullLocalPathAndFilename;

        public FileInformation FileInformation { get; }

        public FileMonitor(FileInformation fileInformation, IAuthenticate authenticator, IRequestProcessor requestProcessor, IFileUploadService newUploadService,
            NumberOfCopiesToKeepPerFile numberOfCopiesToKeepPerFile, CopiesFolderNameProvider copiesFolderNameProvider, IGalsaLiaOnlineService galsaLiaOnlineService)
        {
            FileInformation = fileInformation;
            _authenticator = authenticator;
            _requestProcessor = requestProcessor;
            _newUploadService = newUploadService;
            _numberOfCopiesToKeepPerFile = numberOfCopiesToKeepPerFile;
            _copiesFolderNameProvider = copiesFolderNameProvider;
            _galsaLiaOnlineService = galsaLiaOnlineService;
        }

        public async Task Start()
        {
            // Installs a plain SynchronizationContext on the calling thread, so continuations
            // after the awaits below are queued to the thread pool instead of any UI context the
            // caller had.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());

            if (string.IsNullOrEmpty(FileInformation.FullLocalPathAndFilename) || FileInformation == null) return;

            var fileInfo = new FileInfo(FileInformation.FullLocalPathAndFilename);
            var startedMonitoringAt = DateTime.Now;
            // The baseline is the write time when monitoring starts, so edits made before Start
            // are uploaded only if the file is written again.
            _fileLastWriteDateTime = fileInfo.LastWriteTime;

            while (true)
            {
                if (_shouldStopMonitoring)
                {
                    return;
                }

                try
                {
                    // Polls once a second; the stop flag is checked before this delay on every
                    // pass.
                    await Task.Delay(1000);

                    if (!fileInfo.Exists)
                    {
                        Log.Debug("Unable to find {File}, so am going to stop monitoring it for changes.", FileInformation.FullLocalPathAndFilename);
                        await Stop(true);
                        break;
                    }

                    // Refresh reloads the cached attributes so that LastWriteTime reflects saves
                    // made since the previous pass.
                    fileInfo.Refresh();
                    var fileLastWriteDateTime = fileInfo.LastWriteTime;

                    if (HaveBeenMonitoringForToLong(startedMonitoringAt))
                    {
                        Log.Debug("Been monitoring {File} for to long, so am going to stop now.", FileInformation.FullLocalPathAndFilename);
                        await Stop(true);
                        break;
                    }

                    // An equal or older write time means nothing new was saved, so the pass ends
                    // without opening the file.
                    if (_fileLastWriteDateTime >= fileLastWriteDateTime)
                    {
                        continue;
                    }

                    // Declared outside the inner try so the finally block can close whatever
                    // stream TryGetStream produced.
                    Stream? fileStream = null;

                    try
                    {
                        // The file is opened read-only with FileShare.ReadWrite so the editor
                        // holding it can keep it open. If no stream is obtained, the stored write
                        // time stays unchanged, so the next pass tries again.
                        if (Common.TryGetStream(FileInformation.FullLocalPathAndFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, out fileStream))
                        {
                            var localFileSha1 = Common.GetSha1ForStream(fileStream);
                            // If the write time is newer but the SHA-1 is the same, nothing is
                            // uploaded and the stored time is not advanced, so the hash is
                            // computed again on later passes.
                            if (localFileSha1 != FileInformation.Sha1)
                            {
                                // The write time is recorded before the save, so a failed save is
                                // not retried for this same write; only a newer write triggers
                                // another attempt.
                                _fileLastWriteDateTime = fileLastWriteDateTime;
                                await OnFileChanged(fileStream!, localFileSha1).ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        // The stream is closed only after OnFileChanged returns, because the copy
                        // and the upload both read from it.
                        fileStream?.Close();
                        fileStream?.Dispose();
                    }

                    fileStream = null;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Ceasing to monitor {File} for changes due to error in monitor loop.", FileInformation.FileName);
                    await Stop(true);
                }
            }
        }

        private static bool HaveBeenMonitoringForToLong(DateTime startedMonitoringAt)
        {
            // True once more than 24 hours have passed since start; for example, monitoring
            // started at 09:00 ends on the first pass after 09:00 the next day.
            return startedMonitoringAt < DateTime.Now.AddDays(-1);
        }

        /// <summary>
        /// An unauthenticated user is signed in before the save. The identity flow is used when the
        /// remote feature flag enables it, and the login form otherwise. A login form result other
        /// than OK or None stops monitoring and skips the upload, while the identity path always
        /// goes on to the save.
        /// </summary>
        private async Task OnFileChanged(Stream fileStream, string sha1)
        {
            if (!_authenticator.IsUserAuthenticated())
            {
                if (Program.RemoteFeatureFlags.IdentityEnabled)
                {
                    await _authenticator.AuthenticateUser();
                }
                else
                {
                    var result = await IoC.Resolve<LoginFormService>().Show();
                    if (result is not (DialogResult.OK or DialogResult.None))
                    {
                        Log.Warning("Ceasing to monitor {File} for changes. User cancelled login process", FileInformation.FileName);
                        await Stop(true);
                        return;
                    }
                }
            }

            Log.Verbose("Saving {FileName} to server", FileInformation.FileName);
            await EnqueueAndProcessSaveTask(FileInformation, fileStream, sha1).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Lock handling comes first. If the user holds the lock, the save goes ahead. Otherwise, a
        /// failed lock lookup stops with a general error, a lock held by someone else stops with a
        /// locked message, and an unlocked file goes to HandleInvalidLockResult, which may obtain a
        /// new lock. Only after that are old copies trimmed, a new copy made and the upload done.
        /// </summary>
        private async Task EnqueueAndProcessSaveTask(FileInformation fileInformation, Stream fileStream, string sha1)
        {

            if (!await HasValidLock(fileInformation).ConfigureAwait(false))
            {
                var fileIsCurrentlyLockedResult = await IsFileCurrentlyLocked(fileInformation).ConfigureAwait(false);
                if (fileIsCurrentlyLockedResult.IsFailure)
                {
                    await HandleGeneralErrorSavingResult(fileInformation);
                    return;
                }
                
                if (fileIsCurrentlyLockedResult.Value)
                {
                    await HandleFileIsCurrentlyLockedResult(fileInformation).ConfigureAwait(false);
                    return;
                }
                
                var handleInValidLockResult = await HandleInvalidLockResult(fileInformation).ConfigureAwait(false);
                if (handleInValidLockResult.IsFailure)
                {
                    return;
                }
            }

            // Trimming runs before the new copy is made, so the folder can end up with one copy
            // more than the configured count; with a count of 5, it is trimmed to 5 and then a
            // sixth is added.
            TryToCleanUpOldCopiesOfThisFile(fileInformation.FullLocalPathAndFilename);

            MakeCopyOfFile(fileStream, fileInformation.FullLocalPathAndFilename);

            // The firm is looked up on every save, and its id is passed to the upload together
            // with a fresh token and the new hash.
            var firmIdResult = await _galsaLiaOnlineService.GetFirm().ConfigureAwait(false);
            if (firmIdResult.IsFailure)
            {
                await HandleGeneralErrorSavingResult(fileInformation);
                return;
            }
            
            var uploadResult = await _newUploadService.UploadDocumentAsync(fileStream, fileInformation.FileId, fileInformation.FileTypeId, fileInformation.ClientId,
                    fileInformation.FileName, await _authenticator.GetToken(), firmIdResult.Value.Id, sha1)
                .ConfigureAwait(false);

            if (uploadResult.IsFailure)
            {
                await HandleGeneralErrorSavingResult(fileInformation);
            }
        }

        /// <summary>
        /// Shows the general error dialog and stops with removeLock false.
        /// </summary>
        private async Task HandleGeneralErrorSavingResult(FileInformation fileInformation)
        {
            // Calling .Value on the Create results relies on these fixed strings passing
            // validation.
            DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error").Value,
                GeneralMessage.Create(
                        "There has been an error saving your changes to GalsaLia Online. Please save a copy of the file locally and try opening it again for editing")
                    .Value, fileInformation);
            await Stop(false);
        }

        /// <summary>
        /// Names the last editor in the message when that lookup succeeds; otherwise it uses a
        /// generic text that points to the audit log. Stops with removeLock false.
        /// </summary>
        private async Task HandleFileIsCurrentlyLockedResult(FileInformation fileInformation)
        {
            var lastEditorResult = fileInformation.IsADocument
                ? await _galsaLiaOnlineService.GetLastEditorDetailsForDocumentAsync(fileInformation.FileId)
                : await _galsaLiaOnlineService.GetLastEditorDetailsForTemplateAsync(fileInformation.FileId);
                           
            var lastEditorForMessageResult = GeneralMessage.Create(
                "The lock has expired or been removed and the file is currently locked by another user. Please save and upload this file manually. You can review " +
                "the files audit log to find out who has it locked and work with them to add changes to the document.");
            
            if (lastEditorResult.IsSuccess)
            {
                lastEditorForMessageResult = GeneralMessage.Create("The lock has expired or been removed and the file is currently locked by " + lastEditorResult.Value.ToString() +
                                                                   ". Please save and upload this file manually and work " +
                                                                   "with " + lastEditorResult.Value.ToString() + " to add changes to the document.");
            }
            
            DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error (Invalid Lock)").Value, lastEditorForMessageResult.Value, fileInformation);
            await Stop(false);
            Log.Warning(
                "Save operation failed due to the user not having an active lock for {File} and another user having one. Aborting monitoring of the file for changes, have informed user.",
                fileInformation.FileName);
        }

        /// <summary>
        /// Returns without stopping when reauthentication succeeds or the login form returns OK or
        /// None; otherwise it logs and stops with removeLock false.
        /// </summary>
        private async Task HandleUnauthorisedResult(FileInformation fileInformation)
        {
            if (Program.RemoteFeatureFlags.IdentityEnabled)
            {
                var result = await _authenticator.ReauthenticateUser();
                if (result) return;
            }
            else
            {
                var result = await IoC.Resolve<LoginFormService>().Show();
                if (result is DialogResult.OK or DialogResult.None) return;
            }

            Log.Warning("Ceasing to monitor {File} for changes. User cancelled login process", fileInformation.FileName);
            await Stop(false);
        }

        /// <summary>
        /// Called when the user holds no lock and nobody else does. It refuses if the last editor
        /// or last upload can't be fetched or the id isn't a valid DatabaseId, if a last editor is
        /// recorded, or if the last upload is newer than the last edit. Otherwise it requests a new
        /// lock and succeeds only if that request succeeds. Each refusal shows a dialog, stops with
        /// removeLock false and returns a failure, which makes the caller skip the upload.
        /// </summary>
        private async Task<Result> HandleInvalidLockResult(FileInformation fileInformation)
        {
            var lastEditorDetailsResult = fileInformation.IsADocument
                ? await _galsaLiaOnlineService.GetLastEditorDetailsForDocumentAsync(fileInformation.FileId)
                : await _galsaLiaOnlineService.GetLastEditorDetailsForTemplateAsync(fileInformation.FileId);

            var lastUploadAuditResult = fileInformation.IsADocument
                ? await _galsaLiaOnlineService.GetLastUploadAuditForDocumentAsync(fileInformation.FileId)
                : await _galsaLiaOnlineService.GetLastUploadAuditForTemplateAsync(fileInformation.FileId);

            var databaseIdResult = DatabaseId.Create(fileInformation.FileId);
            
            if (lastEditorDetailsResult.IsFailure || lastUploadAuditResult.IsFailure || databaseIdResult.IsFailure)
            {
                DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error (Invalid Lock)").Value,
                    GeneralMessage.Create(
                            "These changes are unable to saved automatically to GalsaLia Online. It can not be determined who has edited the file last - please save and upload this file manually.")
                        .Value, fileInformation);
                await Stop(false);
                Log.Warning(
                    "Save operation failed due to the user not having an active lock for {File} and we couldn't workout who the last editor was or if another version of the file has been uploaded. Aborting monitoring of the file for changes, have informed user.",
                    fileInformation.FileName);

                return Result.Failure("Invalid Lock");
            }
            
            if (lastEditorDetailsResult.Value != null)
            {
                DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error (Expired Lock)").Value, GeneralMessage.Create("The lock has expired or been removed and the file has been edited since your last edit to this file. " +
                                                                                                                          "Your changes are not able to be saved automatically. Please save and upload this file manually.").Value, fileInformation);
                await Stop(false);
                Log.Warning(
                    "Save operation failed due to the user not having an active lock for {File} and another user has edited it since they last did. Aborting monitoring of the file for changes, have informed user.",
                    fileInformation.FileName);

                return Result.Failure("Expired Lock");
            }

            // DateTime.Compare returns a positive value when the upload audit's time is later than
            // the last edit time.
            if (lastUploadAuditResult.Value != null && DateTime.Compare(lastUploadAuditResult.Value.CreatedAt, lastEditorDetailsResult.Value.EditedDateTime) > 0)
            {
                DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error (Expired Lock)").Value, GeneralMessage.Create("The lock has expired or been removed and the " +
                                                                                                                          "file has been edited since your last edit to this file. " +
                                                                                                                          "Your changes are not able to be saved automatically. Please save and upload this file manually.").Value,
                    fileInformation);

                await Stop(false);
                Log.Warning(
                    "Save operation failed due to the user not having an active lock for {File} and another user has uploaded a change to it since the user last edited it. Aborting monitoring of the file for changes, have informed user.",
                    fileInformation.FileName);
                return Result.Failure("Expired Lock");
            }

            // The new lock is requested by sending a RequestLockCommand through the request
            // processor, using the validated DatabaseId and the file type.
            var requestLockResult = await _requestProcessor.ProcessAsync<CommandResult>(
                new RequestLockCommand(databaseIdResult.Value, fileInformation.FileTypeId));

            if (!requestLockResult.Succeeded)
            {
                DisplaySaveLocalCopyForm(GeneralMessageTitle.Create("Error (Expired Lock)").Value, GeneralMessage.Create(
                        "Your lock has expired or been removed and we were unable to get a lock. Your changes are not able to be saved automatically. Please save and upload this file manually.")
                    .Value, fileInformation);

                await Stop(false);
                Log.Warning(
                    "Save operation failed due not being able to automatically get a lock for {File}. Aborting monitoring of the file for changes, have informed user. Reason for automatic lock failure: {FailureReason}",
                    fileInformation.FileName, requestLockResult.FailureReason);

                return Result.Failure("Expired Lock");
            }

            return Result.Success();
        }

        /// <summary>
        /// Runs on the dialog thread. The modal dialog gets a top-most, minimized owner form so it
        /// opens above other windows, and both are disposed once the dialog closes.
        /// </summary>
        private void CreateAndShowSaveLocalCopyForm(GeneralMessageTitle titleToDisplay, GeneralMessage messageToDisplay, FileInformation fileInformation)
        {
            using var saveToDiskDialog = new SaveFileLocallyMessageToUser
            {
                MessageToDisplay = messageToDisplay,
                TitleToDisplay = titleToDisplay,
                FileInformation = fileInformation
            };

            using var form = new Form
            {
                TopMost = true,
                WindowState = FormWindowState.Minimized
            };

            saveToDiskDialog.ShowDialog(form);
        }

        /// <summary>
        /// Starts a separate STA thread for the dialog, as Windows Forms requires, and returns at
        /// once. Callers therefore go on to Stop without waiting for the user to answer the dialog.
        /// </summary>
        private void DisplaySaveLocalCopyForm(GeneralMessageTitle titleToDisplay, GeneralMessage messageToDisplay, FileInformation fileInformation)
        {
            Thread? threadSaveToDiskDialog = new Thread(() =>
            {
                CreateAndShowSaveLocalCopyForm(titleToDisplay, messageToDisplay, fileInformation);
            });

            threadSaveToDiskDialog.SetApartmentState(ApartmentState.STA);
            threadSaveToDiskDialog.Name = $"Save local copy thread for {fileInformation.FileName}";
            threadSaveToDiskDialog.Start();
        }

        /// <summary>
        /// Waits while an upload of this file is in progress, checking once a second for at most
        /// 120 checks (about two minutes), then stops anyway. Setting the flag ends Start's loop at
        /// its next check. Nothing blocks repeated calls, and each call shows the message and
        /// raises the event again.
        /// </summary>
        public async Task Stop(bool removeLock = true)
        {
            var uploadInProgress = _newUploadService.IsUploadInProgress(FileInformation.FileId, FileInformation.FileTypeId);
            var activeSaveTaskCheckCount = 0;
            while (uploadInProgress && activeSaveTaskCheckCount < 120)
            {
                await Task.Delay(1000);
                ++activeSaveTaskCheckCount;
                uploadInProgress = _newUploadService.IsUploadInProgress(FileInformation.FileId, FileInformation.FileTypeId);
            }

            _shouldStopMonitoring = true;
            DisplayMessage($"Ceasing to monitor {FileInformation.FileName} for changes.", "Stopping");
            Log.Debug("Ceasing to monitor {File} for changes.", FileInformation.FullLocalPathAndFilename);
            // Subscribers get the removeLock value passed in: true for the file vanishing, the
            // one-day limit or a loop error, and false after save failures.
            StoppedMonitoring?.Invoke(FileInformation, removeLock);
        }

        /// <summary>
        /// Asks the service whether the current user holds the lock for a document or a template.
        /// Any other file type, or any exception, counts as not holding the lock.
        /// </summary>
        private async Task<bool> HasValidLock(FileInformation fileInformation)
        {
            try
            {
                if (FileInformation.IsADocument)
                {
                    return await _galsaLiaOnlineService.IsDocumentLockedByMeAsync(fileInformation.FileId).ConfigureAwait(false);
                }

                return FileInformation.IsATemplate && await _galsaLiaOnlineService.IsTemplateLockedByMeAsync(fileInformation.FileId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in HasValidLock");
                return false;
            }
        }

        /// <summary>
        /// Reports whether anyone holds the lock. Fails if the id isn't a valid DatabaseId, if the
        /// lock lookup fails, or on any exception. A type that is neither a document nor a template
        /// keeps the initial "Blank result" failure.
        /// </summary>
        private async Task<Result<bool>> IsFileCurrentlyLocked(FileInformation fileInformation)
        {
            try
            {
                var fileDatabaseIdResult = DatabaseId.Create(fileInformation.FileId);
                if (fileDatabaseIdResult.IsFailure)
                {
                    return Result.Failure<bool>(fileDatabaseIdResult.Error);
                }
                
                var lockDetailsResult = Result.Failure<CurrentLockDetailsDto>("Blank result");
                if (fileInformation.IsADocument)
                {
                    lockDetailsResult = await _galsaLiaOnlineService.GetDocumentLockDetailsAsync(fileDatabaseIdResult.Value.Value);
                }
                if (fileInformation.IsATemplate)
                {
                    lockDetailsResult = await _galsaLiaOnlineService.GetTemplateLockDetailsAsync(fileDatabaseIdResult.Value.Value);
                }

                if (lockDetailsResult.IsFailure)
                {
                    return Result.Failure<bool>(lockDetailsResult.Error);
                }

                return Result.Success<bool>(lockDetailsResult.Value.Locked);

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in IsFileCurrentlyLocked");
                return Result.Failure<bool>("Error");
            }
        }

        /// <summary>
        /// Deletes the oldest copies in the copies folder so that only the newest configured number
        /// remain; for example, with 7 copies and a count of 5, the first 2 in sorted order are
        /// deleted. A failed delete is logged and the remaining deletes still run. Any other error
        /// is logged and swallowed, so the save goes on.
        /// </summary>
        private void TryToCleanUpOldCopiesOfThisFile(string fullLocalPathAndFilename)
        {
            var copiesToKeepPerFile = _numberOfCopiesToKeepPerFile.Value;

            try
            {
                var currentFileDirectory = Path.GetDirectoryName(fullLocalPathAndFilename);

                if (string.IsNullOrEmpty(currentFileDirectory))
                {
                    Log.Warning("Tried to clearn up old copies of a file but was unable to work out folder to work within. File full local path and name: {FullLocalPathAndFilename}",
                        fullLocalPathAndFilename);
                    return;
                }

                // The copies folder is a subfolder of the file's own folder, named by the
                // configured provider; if it doesn't exist yet, there is nothing to trim.
                var copiesFolder = Path.Combine(currentFileDirectory, _copiesFolderNameProvider.Value);

                if (!Directory.Exists(copiesFolder))
                {
                    return;
                }

                // Copies are named with the original name, then the tick count, then the
                // extension. Sorting by name is chronological only while the tick counts have the
                // same number of digits, which holds for current dates. Only names with that many
                // digits after this file's name are kept, so copies of other files whose names
                // start with this one are left alone.
                var copiesOfFiles = Directory.GetFiles(copiesFolder,
                        Path.GetFileNameWithoutExtension(fullLocalPathAndFilename) + "*" +
                        Path.GetExtension(fullLocalPathAndFilename))
                    .Where(copy => Path.GetFileNameWithoutExtension(copy).Length == Path.GetFileNameWithoutExtension(fullLocalPathAndFilename).Length + DateTime.Now.Ticks.ToString().Length)
                    .OrderBy(d => d).ToList();

                // If the count is already at or below the limit, nothing is deleted.
                if (copiesOfFiles.Count <= copiesToKeepPerFile)
                {
                    return;
                }

                // Takes from the start of the ascending list, which holds the oldest copies.
                var filesToDelete = copiesOfFiles.Take(copiesOfFiles.Count - copiesToKeepPerFile);

                foreach (var fileToDelete in filesToDelete)
                {
                    try
                    {
                        File.Delete(fileToDelete);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Failed to delete {File}", fileToDelete);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to clean up past copies of {File}", fullLocalPathAndFilename);
            }
        }

        /// <summary>
        /// Copies the whole stream into the copies folder, creating that folder if needed. Any
        /// failure is logged and swallowed, so the upload still runs.
        /// </summary>
        private void MakeCopyOfFile(Stream fileStream, string fullLocalPathAndFilename)
        {
            try
            {
                var currentFileDirectory = Path.GetDirectoryName(fullLocalPathAndFilename);

                if (string.IsNullOrEmpty(currentFileDirectory))
                {
                    Log.Error("Tried to make a copy of a local file but unable to work out folder to work within. Full local path and name: {File}", fullLocalPathAndFilename);
                    return;
                }

                var copiesFolder = Path.Combine(currentFileDirectory, _copiesFolderNameProvider.Value);

                if (!Directory.Exists(copiesFolder))
                {
                    Directory.CreateDirectory(copiesFolder);
                }

                // The copy is named from the original name, the current tick count and the
                // original extension; for example, report.docx becomes report<ticks>.docx. This is
                // the pattern the cleanup filter and sort expect.
                var fileCopyFullPath = $"{Path.GetFileNameWithoutExtension(fullLocalPathAndFilename)}{DateTime.Now.Ticks}{Path.GetExtension(fullLocalPathAndFilename)}";

                using var fileCopy = new FileStream(Path.Combine(copiesFolder, fileCopyFullPath), FileMode.Create);
                var buffer = new byte[1024 * 64];
                // The stream has already been read to compute the hash, so it is rewound to copy
                // the file from its start.
                fileStream.Seek(0, SeekOrigin.Begin);
                int read;
                while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileCopy.Write(buffer, 0, read);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to make copy of {File}", fullLocalPathAndFilename);
            }
        }
    }
}
