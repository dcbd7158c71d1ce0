using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Commands;
using CalroLia.Features.Requests;
using CalroLia.Models;
using CalroLia.Services.EventArgs;
using CalroLia.Services.Helpers;
using Serilog;

namespace CalroLia.Services
{
    /// <summary>
    /// Handles a request to edit a document or template: fetches the file, watches it for saves and
    /// opens it in the program that edits it. Messages of every part it creates are passed on
    /// through its own DisplayMessageToUser.
    /// </summary>
    public class MessageProcessor : ProcessMessaging
    {
        private readonly FileManagerService _fileManagerService;
        private readonly IRequestProcessor _requestProcessor;
        private readonly IGalsaLiaOnlineService _galsaLiaOnlineService;
        private readonly FileMonitor.Factory _fileMonitorFactory;
        private readonly FileLockHelper _fileLockHelper;
        private readonly Dictionary<FileMonitor, IProcessRunner> _processRunners = new Dictionary<FileMonitor, IProcessRunner>();

        public MessageProcessor(FileManagerService fileManagerService, IRequestProcessor requestProcessor,
            IGalsaLiaOnlineService galsaLiaOnlineService, FileMonitor.Factory fileMonitorFactory, FileLockHelper fileLockHelper)
        {
            _fileManagerService = fileManagerService;
            _requestProcessor = requestProcessor;
            _galsaLiaOnlineService = galsaLiaOnlineService;
            _fileMonitorFactory = fileMonitorFactory;
            _fileLockHelper = fileLockHelper;
            _fileManagerService.DisplayMessageToUser += PassOnMessage;
        }

        public async Task Process(int fileId, int fileType)
        {
            var watchedMonitor = Program.FileMonitors.FirstOrDefault(monitor =>
                monitor.FileInformation.FileId == fileId && monitor.FileInformation.FileTypeId == fileType);
            if (watchedMonitor != null)
            {
                if (_processRunners.TryGetValue(watchedMonitor, out var watchedRunner))
                {
                    watchedRunner.SetAsForegroundWindow();
                }

                return;
            }

            var fileInformation = await _fileManagerService.GetFileInformation(new MessageParameters { FileId = fileId, FileType = fileType });
            if (fileInformation == null)
            {
                return;
            }

            if (!await FetchLocalCopy(fileInformation))
            {
                return;
            }

            var fileMonitor = _fileMonitorFactory(fileInformation);
            fileMonitor.DisplayMessageToUser += PassOnMessage;
            fileMonitor.StoppedMonitoring += (stoppedFile, removeLock) => OnStoppedMonitoring(fileMonitor, stoppedFile, removeLock);
            Program.AddFileMonitor(fileMonitor);
            Task.Run(() => fileMonitor.Start());

            var processRunner = ProcessRunner.Create(fileInformation, _fileLockHelper);
            _processRunners[fileMonitor] = processRunner;
            processRunner.DisplayMessageToUser += PassOnMessage;
            processRunner.ProcessExited += async (sender, args) =>
            {
                // A monitor that has already stopped decided then whether to keep the lock.
                if (Program.RemoteFeatureFlags.UnlockOnFileClose && Program.FileMonitors.Contains(fileMonitor))
                {
                    await fileMonitor.Stop(true);
                }
            };

            try
            {
                processRunner.Start();
            }
            catch (Exception ex)
            {
                // The file stays watched, so it can still be opened by hand and its saves uploaded.
                Log.Error(ex, "Unable to open {File} in the program that edits it", fileInformation.FullLocalPathAndFilename);
                DisplayMessage($"Unable to open {fileInformation.FileName}. It is still being watched for changes, so you can open it from {fileInformation.LocalFullPath}", "Error");
            }
        }

        /// <summary>
        /// Makes sure the local folder exists and holds the remote version of the file. A local copy
        /// that differs from the remote one is backed up before it is replaced.
        /// </summary>
        private async Task<bool> FetchLocalCopy(FileInformation fileInformation)
        {
            if (!Directory.Exists(fileInformation.LocalFullPath))
            {
                Directory.CreateDirectory(fileInformation.LocalFullPath);
            }

            if (Common.LocalCopyExists(fileInformation))
            {
                if (!Common.IsLocalCopyDifferentToRemote(fileInformation))
                {
                    return true;
                }

                var backupResult = FileToBackup.Create(fileInformation.FullLocalPathAndFilename)
                    .Map(file => _requestProcessor.Process(new MakeBackUpCopyOfFileCommand(file)));
                if (backupResult.IsFailure || !backupResult.Value.Succeeded)
                {
                    DisplayMessage($"Unable to back up your local copy of {fileInformation.FileName}, so it has not been replaced. Please try again.", "Error");
                    return false;
                }
            }

            var downloadResult = await _fileManagerService.DownloadAndSaveAsync(fileInformation,
                progress => DisplayMessage($"Downloaded {progress.BytesDownloaded:N0} bytes of {fileInformation.FileName}", "Downloading"));
            if (downloadResult.IsFailure)
            {
                DisplayMessage(downloadResult.Error, "Error");
                return false;
            }

            return true;
        }

        private void OnStoppedMonitoring(FileMonitor fileMonitor, FileInformation fileInformation, bool removeLock)
        {
            Program.RemoveFileMonitor(fileMonitor);
            _processRunners.Remove(fileMonitor);

            if (removeLock)
            {
                // Run off the calling thread and waited for, so the lock is released before the
                // program exits even when the monitor is stopped from the UI thread.
                Task.Run(() => ReleaseLock(fileInformation)).Wait();
            }
        }

        private async Task ReleaseLock(FileInformation fileInformation)
        {
            try
            {
                var unlockResult = fileInformation.IsADocument
                    ? await _galsaLiaOnlineService.UnlockDocumentAsync(fileInformation.FileId)
                    : await _galsaLiaOnlineService.UnlockTemplateAsync(fileInformation.FileId);
                if (unlockResult.IsFailure || !unlockResult.Value)
                {
                    Log.Warning("Unable to release the lock on {File}", fileInformation.FileName);
                    return;
                }

                var refreshResult = fileInformation.IsADocument
                    ? await _galsaLiaOnlineService.NotifyUsersDocumentListShouldBeRefreshed()
                    : await _galsaLiaOnlineService.NotifyUsersTemplateListShouldBeRefreshed();
                if (!refreshResult.Succeeded)
                {
                    Log.Warning("Unable to tell other users to refresh after unlocking {File}: {Reason}", fileInformation.FileName, refreshResult.FailureReason);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while releasing the lock on {File}", fileInformation.FileName);
            }
        }

        private void PassOnMessage(object sender, ProcessMessagingEventArgs args)
        {
            DisplayMessage(args.Message, args.MessageTitle);
        }
    }
}
