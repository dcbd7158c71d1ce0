using CalroLia.Models;

namespace CalroLia.Services.EventArgs
{
    /// <summary>
    /// Raised when the program editing a file has exited, or could not be started.
    /// </summary>
    public class ProcessExitedEventArgs : System.EventArgs
    {
        public ProcessExitedEventArgs(FileInformation fileInformation)
        {
            FileInformation = fileInformation;
        }

        public FileInformation FileInformation { get; }
    }
}
