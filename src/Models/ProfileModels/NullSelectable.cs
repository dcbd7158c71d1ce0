/*
 * Stands for no selection: Id is 0 and it displays as empty text.
 */
namespace CalroLia.Models.ProfileModels
{
    public class NullSelectable : INullSelectable
    {
        public int Id => 0;

        public override string ToString()
        {
            return string.Empty; // nothing to display
        }
    }
}
