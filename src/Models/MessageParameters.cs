/*
 * A settable pair naming a file by its id and by its numeric file type.
 */
namespace CalroLia.Models
{
    public class MessageParameters
    {
        public int FileId { get; set; }
        public int FileType { get; set; }
    }
}
