namespace CalroLia.Services.Models
{
    public class CreateTemplateModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public long Size { get; set; }
        public int[] FilterIds { get; set; }
        public bool HasMergeFields { get; set; }
        public int? FileStatusId { get; set; }
    }
}
