namespace CalroLia.Services.Helpers
{
    /// <summary>
    /// Shared by the process runners; they call nothing on it yet.
    /// </summary>
    public class FileLockHelper
    {
    }
}
