using CalroLia.Models;

namespace CalroLia.Services.EventArgs
{
    public class DownloadProgressEvtArgs : System.EventArgs
    {
        public int BytesDownloaded { get; set; }
        public FileInformation FileInformation { get; set; }
    }
}
