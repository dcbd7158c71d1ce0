using System;
using System.IO;
using System.Linq;
using CSharpFunctionalExtensions;
using CalroLia.Models;
using Serilog;

namespace CalroLia.Features.PickupPath
{
    /// <summary>
    /// Moves and removes picked up files. A moved file keeps its name unless the target folder
    /// already holds one with that name, in which case " (1)", " (2)", ... is added.
    /// </summary>
    public class PickupPathService : IPickupPathService
    {
        private static readonly string UsersTempFolder = Path.Combine(Path.GetTempPath(), "GalsaLia", "Edit", "Pickup");

        /// <summary>
        /// Fails, naming the files, when any of them could not be deleted; the others are deleted
        /// anyway.
        /// </summary>
        public Result<LocalFile[]> RemoveFiles(LocalFile[] filesToRemove)
        {
            var notRemoved = filesToRemove.Where(file => !TryDelete(file)).ToArray();
            return notRemoved.Any()
                ? Result.Failure<LocalFile[]>("Unable to remove " + string.Join(", ", notRemoved.Select(file => file.NameAndPath)))
                : Result.Success(filesToRemove);
        }

        public Result<Tuple<Result, LocalFile>[]> MoveFilesToUsersTempFolder(LocalFile[] filesToMove)
        {
            return MoveFilesToAnotherFolder(filesToMove, new DirectoryInfo(UsersTempFolder));
        }

        /// <summary>
        /// Creates the folder when needed. A moved file is paired with its new location, a file
        /// that could not be moved with its old one.
        /// </summary>
        public Result<Tuple<Result, LocalFile>[]> MoveFilesToAnotherFolder(LocalFile[] filesToMove, FileSystemInfo folderToMoveTo)
        {
            try
            {
                Directory.CreateDirectory(folderToMoveTo.FullName);
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to create folder {Folder}", folderToMoveTo.FullName);
                return Result.Failure<Tuple<Result, LocalFile>[]>($"Unable to create the folder {folderToMoveTo.FullName}");
            }

            return Result.Success(filesToMove.Select(file => Move(file, folderToMoveTo.FullName)).ToArray());
        }

        private static Tuple<Result, LocalFile> Move(LocalFile file, string folder)
        {
            try
            {
                var destination = GetFreeNameAndPath(folder, file.Name.Value);
                File.Move(file.NameAndPath, destination);
                Log.Debug("Moved {File} to {Destination}", file.NameAndPath, destination);
                return LocalFile.Create(destination)
                    .Finally(moved => moved.IsSuccess
                        ? Tuple.Create(Result.Success(), moved.Value)
                        : Tuple.Create(Result.Failure(moved.Error), file));
            }
            catch (Exception e)
            {
                Log.Warning(e, "Unable to move {File} to {Folder}", file.NameAndPath, folder);
                return Tuple.Create(Result.Failure($"Unable to move {file.DisplayName}: {e.Message}"), file);
            }
        }

        private static string GetFreeNameAndPath(string folder, string filename)
        {
            var nameAndPath = Path.Combine(folder, filename);
            for (var i = 1; File.Exists(nameAndPath); i++)
            {
                nameAndPath = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(filename)} ({i}){Path.GetExtension(filename)}");
            }

            return nameAndPath;
        }

        private static bool TryDelete(LocalFile file)
        {
            try
            {
                File.Delete(file.NameAndPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to remove {File}", file.NameAndPath);
                return false;
            }
        }
    }
}
