/*
 * Exposes only an integer Id for an item that can be selected.
 */
namespace CalroLia.Models.ProfileModels
{
    public interface INullSelectable
    {
        int Id { get; }
    }
}
