namespace CalroLia.Services.Models
{
    public class CreateDocumentModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public long Size { get; set; }
        public int[] ClientIds { get; set; }
        public int[] TeamIds { get; set; }
        public int[] FilterIds { get; set; }
        public int? DocumentStatusId { get; set; }
        public int? FileStatusId { get; set; }
    }
}
