using System.Diagnostics;
using System.Threading.Tasks;
using CalroLia.Models;

namespace CalroLia.Helpers
{
    public static class FileOpenHelper
    {
        /// <summary>
        /// Opens the file with its associated program on a pool thread. The caller does not wait
        /// for it.
        /// </summary>
        public static void Open(this LocalFile fileToOpen)
        {
            new Task(() =>
            {
                // No need to anticipate/throw any exceptions here. If this fails, we want it to bubble up to the global error handlers.
                Process.Start(fileToOpen.NameAndPath);
            }).Start();
        }
    }
}
