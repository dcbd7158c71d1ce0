/*
 * Supplies the constant folder name "copies"; it is not read from configuration.
 */
namespace CalroLia.Configuration.Providers
{
    public class CopiesFolderNameProvider
    {
        public string Value => "copies";
    }
}
