// Stand-in for Microsoft.Office.Interop.Outlook (not served by any registry here): only the types and members
// that EmailSender names. There is no Outlook or COM on this machine, so nothing implements them here.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderInbox = 6
    }

    public enum OlItemType
    {
        olMailItem = 0
    }

    public enum OlAttachmentType
    {
        olByValue = 1
    }

    public interface MAPIFolder
    {
    }

    public interface NameSpace
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders folderType);
    }

    public interface Application
    {
        NameSpace GetNamespace(string type);
        object CreateItem(OlItemType itemType);
    }

    public interface Attachment
    {
    }

    public interface Attachments
    {
        Attachment Add(object source, object type, object position, object displayName);
    }

    public interface _MailItem
    {
        string To { get; set; }
        string Subject { get; set; }
        string HTMLBody { get; set; }
        Attachments Attachments { get; }
        void Save();
        void Display(object modal);
    }

    public interface MailItem : _MailItem
    {
    }
}
