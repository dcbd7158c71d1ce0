/*
 * Uploads a document stream along with its ids, filename, auth token and SHA-1 hash. It also
 * tracks uploads in progress, both overall and for a given database id and file type.
 */
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace CalroLia.Services
{
    public interface IFileUploadService
    {
        ArrayList UploadsInProgress { get; }
        bool UploadInProgress { get; }

        Task<Result> UploadDocumentAsync(Stream fileStream, int databaseId, int fileType, int clientId,
            string filename, string authToken, int firmId, string sha1);

        bool IsUploadInProgress(int databaseId, int fileType);
    }
}
