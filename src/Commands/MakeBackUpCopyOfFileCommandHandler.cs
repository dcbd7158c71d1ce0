/*
 * Handles a backup request by copying the file into a subfolder beside it, named by
 * BackupsFolderNameProvider. The copy is stamped with the current DateTime.Now tick count, and
 * older backups of the same file are then pruned down to NumberOfBackupsToKeepPerFile. Failing to
 * create the folder or copy the file is logged and returned as CommandResult.Failure. A failure
 * while pruning is only logged, so a backup that was made is still reported as Success. Pruning
 * treats the stamp as the last characters of the backup's name before its extension.
 */
using System;
using System.IO;
using System.Linq;
using CalroLia.Configuration;
using CalroLia.Configuration.Providers;
using CalroLia.Features.Requests;
using CalroLia.Helpers;
using Serilog;

namespace CalroLia.Commands
{
    public class MakeBackUpCopyOfFileCommandHandler : IRequestHandler<MakeBackUpCopyOfFileCommand, CommandResult>
    {
        private readonly NumberOfBackupsToKeepPerFile _numberOfBackupsToKeepPerFile;
        private readonly BackupsFolderNameProvider _backupsFolderNameProvider;
        private readonly ILogger _logger;

        public MakeBackUpCopyOfFileCommandHandler(NumberOfBackupsToKeepPerFile numberOfBackupsToKeepPerFile, BackupsFolderNameProvider backupsFolderNameProvider, ILogger logger)
        {
            _numberOfBackupsToKeepPerFile = numberOfBackupsToKeepPerFile;
            _backupsFolderNameProvider = backupsFolderNameProvider;
            _logger = logger;
        }

        public CommandResult Handle(MakeBackUpCopyOfFileCommand query)
        {
            var folder = Path.GetDirectoryName(query.File.Value);
            var filename = Path.GetFileName(query.File.Value);
            string backupsFolder = _backupsFolderNameProvider.Value;
            // The path is built with backslash separators and a trailing backslash, which is the
            // form passed to the filename helper.
            var backupFolder = $@"{folder}\{backupsFolder}\";
            try
            {
                if (!Directory.Exists(backupFolder))
                {
                    Directory.CreateDirectory(backupFolder);
                }

                // Ticks are the stamp. Current tick values all have 18 digits, so sorting their
                // strings gives time order during cleanup.
                var ticks = DateTime.Now.Ticks.ToString();
                var backupFilename = FileNameHelper.GetFullLocalPathAndFilename(backupFolder, filename, ticks);
                var fi = new FileInfo(query.File.Value);
                // With overwrite false, a backup already carrying the same stamp makes CopyTo
                // throw. The catch then returns Failure instead of replacing the earlier copy.
                fi.CopyTo(backupFilename, overwrite: false);
                // Cleanup catches its own exceptions, so it cannot turn this result into a
                // Failure.
                TryToCleanUpOldBackupsOfThisFile(backupFolder, backupFilename, ticks);
                return CommandResult.Success();
            }
            catch (Exception e)
            {
                // {File} is a Serilog template property, so the path is logged as a structured
                // value.
                _logger.Error(e, "Unable to make backup of {File}", query.File.Value);
                return CommandResult.Failure("Unable to make backup of " + query.File.Value);
            }
        }

        /// <summary>
        /// Deletes the oldest backups of one file so that at most numberOfFilesToKeep remain. It
        /// never throws; every failure is logged instead.
        /// </summary>
        private void TryToCleanUpOldBackupsOfThisFile(string backupFolder, string nameOfFileToBackup, string identifier)
        {
            var numberOfFilesToKeep = _numberOfBackupsToKeepPerFile.Value;
            try
            {
                if (!Directory.Exists(backupFolder))
                {
                    return;
                }

                var currentFilenameWithoutExtension = Path.GetFileNameWithoutExtension(nameOfFileToBackup);
                // The identifier is cut off the end of the backup name to rebuild the prefix
                // shared by every backup of this file, then a wildcard matches any stamp. Only
                // names as long as this backup's are kept, so backups of a file whose name starts
                // with this one's are left alone.
                var matchingFiles = Directory.GetFiles(backupFolder, currentFilenameWithoutExtension.Substring(0, currentFilenameWithoutExtension.Length - identifier.Length) + "*" + Path.GetExtension(nameOfFileToBackup)).ToList()
                    .Where(d => Path.GetFileNameWithoutExtension(d).Length == currentFilenameWithoutExtension.Length)
                    .OrderBy(d => d);
                // matchingFiles is a deferred query over the list, so Count and Take each re-run
                // the filter and sort, but over the same directory snapshot. For example, with 5
                // matches and 3 to keep, the 2 lowest-stamped files are deleted. With 0 to keep,
                // every match is deleted, including the copy just made.
                var numberOfFiles = matchingFiles.Count();
                if (numberOfFiles <= numberOfFilesToKeep)
                {
                    return;
                }

                // Delete the oldest files, leaving the amount we want to keep.
                foreach (var fileToDelete in matchingFiles.Take(numberOfFiles - numberOfFilesToKeep))
                {
                    // Each delete has its own try, so one locked or missing backup does not stop
                    // the rest from being removed.
                    try
                    {
                        File.Delete(fileToDelete);
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "Failed to delete {File}", fileToDelete);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unable to clean up backups of {File}", nameOfFileToBackup);
            }
        }
    }
}
