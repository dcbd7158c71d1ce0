/*
 * Holds the fixed numeric file type codes: template is 1, document is 2.
 */
namespace CalroLia.Models
{
    public struct FileTypeIds
    {
        public static int Document => 2;
        public static int Template => 1;
    }
}
