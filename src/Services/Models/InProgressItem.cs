namespace CalroLia.Services.Models
{
    /// <summary>
    /// One upload in progress; Progress is a percentage.
    /// </summary>
    public class InProgressItem
    {
        public InProgressItem(int databaseId, int fileType, string filename)
        {
            DatabaseId = databaseId;
            FileType = fileType;
            Filename = filename;
        }

        public int DatabaseId { get; }
        public int FileType { get; }
        public string Filename { get; }
        public int Progress { get; set; }
    }
}
