/*
 * Supplies the constant folder name "backups"; it is not read from configuration.
 */
namespace CalroLia.Configuration.Providers
{
    public class BackupsFolderNameProvider
    {
        public string Value => "backups";
    }
}
