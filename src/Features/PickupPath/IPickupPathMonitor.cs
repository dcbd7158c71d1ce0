/*
 * Starts and stops watching the pickup path. Start reports its outcome asynchronously.
 */
using System.Threading.Tasks;

namespace CalroLia.Features.PickupPath
{
    public interface IPickupPathMonitor
    {
        Task<bool> Start();
        void StopMonitoring();
    }
}
