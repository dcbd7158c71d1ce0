/*
 * Requests, through the async pipeline, a lock on the file with the given database id. The handler
 * compares FileType with FileTypeIds.Document to choose between document and template.
 */
using CalroLia.Features.Requests;
using CalroLia.Models;

namespace CalroLia.Commands
{
    public class RequestLockCommand : IAsyncRequest<CommandResult>
    {
        public RequestLockCommand(DatabaseId databaseId, int fileType)
        {
            DatabaseId = databaseId;
            FileType = fileType;
        }

        public DatabaseId DatabaseId { get; }

        public int FileType { get; }
    }
}
