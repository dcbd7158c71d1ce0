using System;
using CalroLia.Models;
using Serilog;

namespace CalroLia.Features.PickupPath.TheProfileQueue
{
    /// <summary>
    /// Hands each file waiting to be profiled to whoever listens, in the order they are enqueued.
    /// </summary>
    public class ProfileQueue
    {
        public event EventHandler<LocalFile> TaskEnqueued;

        public void Enqueue(LocalFile fileToProfile)
        {
            Log.Debug("Queued {File} for profiling", fileToProfile.NameAndPath);
            TaskEnqueued?.Invoke(this, fileToProfile);
        }
    }
}
