/*
 * A plain settable pair of a firm's numeric id and its name.
 */
namespace CalroLia.Models
{
    public class Firm
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
