/*
 * Moves or removes local files. The move methods return an overall Result that holds one Result
 * per file, paired with that file, so a batch can partly succeed.
 */
using System;
using CSharpFunctionalExtensions;
using CalroLia.Models;
using CalroLia.Services;
using System.IO;

namespace CalroLia.Features.PickupPath
{
    public interface IPickupPathService
    {
        Result<LocalFile[]> RemoveFiles(LocalFile[] filesToRemove);
        Result<Tuple<Result, LocalFile>[]> MoveFilesToUsersTempFolder(LocalFile[] filesToMove);
        Result<Tuple<Result, LocalFile>[]> MoveFilesToAnotherFolder(LocalFile[] filesToMove, FileSystemInfo folderToMoveTo);
    }
}
