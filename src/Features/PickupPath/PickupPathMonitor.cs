using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalroLia.Configuration;
using CalroLia.Features.PickupPath.TheProfileQueue;
using CalroLia.Models;
using Serilog;

namespace CalroLia.Features.PickupPath
{
    /// <summary>
    /// Polls the pickup folder once a second. A file is taken once its size and write time have not
    /// changed since the previous poll, so a file still being written is left for a later poll; a file
    /// that can't be moved yet stays where it is and is tried again.
    /// </summary>
    public class PickupPathMonitor : IPickupPathMonitor
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private readonly IPickupPathService _pickupPathService;
        private readonly ProfileQueue _profileQueue;
        private readonly Dictionary<string, Tuple<long, DateTime>> _lastSeen = new Dictionary<string, Tuple<long, DateTime>>();
        private readonly HashSet<string> _rejected = new HashSet<string>();
        private CancellationTokenSource _cancellation;

        public PickupPathMonitor(IPickupPathService pickupPathService, ProfileQueue profileQueue)
        {
            _pickupPathService = pickupPathService;
            _profileQueue = profileQueue;
        }

        public Task<bool> Start()
        {
            if (_cancellation != null) return Task.FromResult(true);

            string pickupPath;
            try
            {
                Directory.CreateDirectory(UsersPickupPath.Value);
                // The folder's full name has real separators, which Mono needs to list it.
                pickupPath = new DirectoryInfo(UsersPickupPath.Value).FullName;
            }
            catch (Exception e)
            {
                Log.Error(e, "Unable to create the pickup folder {Folder}", UsersPickupPath.Value);
                return Task.FromResult(false);
            }

            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            Task.Run(() => Monitor(pickupPath, token));
            Log.Information("Monitoring {Folder} for files to profile", pickupPath);
            return Task.FromResult(true);
        }

        public void StopMonitoring()
        {
            _cancellation?.Cancel();
        }

        private async Task Monitor(string pickupPath, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    PickUpFiles(pickupPath);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error picking up files from {Folder}", pickupPath);
                }

                await Task.Delay(PollInterval);
            }

            Log.Information("Stopped monitoring {Folder}", pickupPath);
        }

        private void PickUpFiles(string pickupPath)
        {
            var paths = Directory.GetFiles(pickupPath).Select(Path.GetFullPath).OrderBy(path => path).ToArray();
            foreach (var gone in _lastSeen.Keys.Except(paths).ToList()) _lastSeen.Remove(gone);
            _rejected.IntersectWith(paths);

            var filesToMove = new List<LocalFile>();
            foreach (var path in paths.Where(HasStoppedChanging).Where(path => !_rejected.Contains(path)))
            {
                var localFile = LocalFile.Create(path);
                if (localFile.IsSuccess)
                {
                    filesToMove.Add(localFile.Value);
                    continue;
                }

                Log.Warning("Ignoring {File} in the pickup folder: {Reason}", path, localFile.Error);
                _rejected.Add(path);
            }

            if (!filesToMove.Any()) return;

            var moveResult = _pickupPathService.MoveFilesToUsersTempFolder(filesToMove.ToArray());
            if (moveResult.IsFailure)
            {
                Log.Error("Unable to move picked up files: {Reason}", moveResult.Error);
                return;
            }

            foreach (var outcome in moveResult.Value)
            {
                if (outcome.Item1.IsFailure)
                {
                    Log.Warning("{File} stays in the pickup folder for now: {Reason}", outcome.Item2.NameAndPath, outcome.Item1.Error);
                    continue;
                }

                _profileQueue.Enqueue(outcome.Item2);
            }
        }

        private bool HasStoppedChanging(string path)
        {
            var info = new FileInfo(path);
            var seen = Tuple.Create(info.Length, info.LastWriteTimeUtc);
            var unchanged = _lastSeen.TryGetValue(path, out var last) && last.Equals(seen);
            _lastSeen[path] = seen;
            return unchanged;
        }
    }
}
