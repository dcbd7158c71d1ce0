/*
 * Uploads a seekable file stream to a files web service in three stages, all under one generated
 * flow identifier. The stream is cut into 2,048,000-byte chunks that are posted concurrently. The
 * server is then told to commit the assembled upload. Finally it copies the committed file to
 * permanent storage, linked to a document or a template. Each running upload is kept in a
 * synchronized list with a progress percentage, which callers can poll through UploadInProgress
 * and IsUploadInProgress. Stages report failure as a Result rather than throwing, and an upload's
 * entry is removed once it ends, whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using ConfigInjector;
using CSharpFunctionalExtensions;
using CalroLia.Configuration;
using CalroLia.Models;
using CalroLia.Services.Models;
using Newtonsoft.Json;
using Serilog;

namespace CalroLia.Services
{
    public class FileUploadService : IFileUploadService
    {
        /// <summary>
        /// Example: a 5,000,000-byte file becomes three chunks of 2,048,000, 2,048,000 and 904,000
        /// bytes.
        /// </summary>
        private const long FileUploadChunkSizeInBytes = 2048000;
        /// <summary>
        /// Every request path in this class starts with '/', so resolving it against this base
        /// replaces any path the base URL carries.
        /// </summary>
        private readonly FileServiceBaseUrl _fileServiceBaseUrl;
        private readonly HttpClient _httpClient;
        private readonly ILogger _logger;

        public FileUploadService(FileServiceBaseUrl fileServiceBaseUrl, HttpClient httpClient, ILogger logger)
        {
            _fileServiceBaseUrl = fileServiceBaseUrl;
            _httpClient = httpClient;
            _logger = logger;

            // The synchronized wrapper lets concurrent uploads add and remove their own entries
            // without corrupting the shared list.
            UploadsInProgress = ArrayList.Synchronized(new ArrayList());
        }

        public ArrayList UploadsInProgress { get; }
        /// <summary>
        /// True while any upload started on this instance has not yet finished.
        /// </summary>
        public bool UploadInProgress => UploadsInProgress.Count > 0;

        public async Task<Result> UploadDocumentAsync(Stream fileStream, 
            int databaseId, 
            int fileType, 
            int clientId, 
            string filename, 
            string authToken, 
            int firmId, 
            string sha1)
        {
            // Created before the try so that the finally block can always remove it.
            var inProgressItem = new InProgressItem(databaseId, fileType, filename);
            try
            {
                UploadsInProgress.Add(inProgressItem);

                // The same identifier is sent with every chunk and used in the commit and copy
                // URLs, which is how the server ties the pieces of one upload together.
                var flowIdentifier = Guid.NewGuid();
                var logger = _logger
                    .ForContext("DatabaseId", databaseId)
                    .ForContext("FileType", fileType)
                    .ForContext("FlowIdentifier", flowIdentifier);
                
                // Progress runs 5 at the start, up to 55 more spread across the chunks, 65 after
                // all chunks, 80 after commit and 100 after a successful copy.
                inProgressItem.Progress = 5;
                var chunkProgress = 55;
                // ToArray enumerates GetChunkTasks, which reads each chunk and starts its post
                // before reading the next, so the posts overlap. Result.Combine fails if any chunk
                // failed. Progress callbacks can run concurrently, hence the lock. The increment
                // uses integer division: with 3 chunks each adds 55/3 = 18, reaching 59 before the
                // jump to 65.
                var chunkResult = Result.Combine(await Task.WhenAll(GetChunkTasks(fileStream, 
                    FileUploadChunkSizeInBytes, 
                    logger,
                    databaseId,
                    clientId, 
                    filename, 
                    flowIdentifier, 
                    authToken,
                    fileType,
                    (chunkNumber, totalChunks) => { lock (inProgressItem) inProgressItem.Progress += chunkProgress / totalChunks; }).ToArray()));
                inProgressItem.Progress = 65;

                // When any chunk failed, the commit and copy are skipped.
                if (chunkResult.IsFailure)
                {
                    return chunkResult;
                }

                try
                {
                    var commitRequest = new { FileName = filename };
                    var commitRequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(_fileServiceBaseUrl, $"/api/files/{flowIdentifier}/commit"));
                    commitRequestMessage.Headers.Clear();
                    commitRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // Added without validation so the token value is sent exactly as supplied.
                    commitRequestMessage.Headers.TryAddWithoutValidation("Authorization", authToken);
                    commitRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(commitRequest), Encoding.UTF8, "application/json");
                    var commitResult = await _httpClient.SendAsync(commitRequestMessage);
                    // A non-success status throws here, so the catch below reports it as a commit
                    // failure.
                    commitResult.EnsureSuccessStatusCode();
                    inProgressItem.Progress = 80;
                }
                catch (Exception exception)
                {
                    logger.Error(exception, "Commit call to Files API failed");
                    return Result.Failure("Commit call to Files API failed");
                }

                // Exceptions thrown during the copy are not caught inside it; they reach the outer
                // catch below.
                var copyResult = await CopyFileFromTemporaryToPermanentStorage(firmId, 
                    clientId, 
                    databaseId, 
                    fileType, 
                    flowIdentifier, 
                    filename, 
                    authToken,
                    sha1);

                if (copyResult.IsSuccess)
                {
                    inProgressItem.Progress = 100;
                }

                return copyResult;
            }
            catch (Exception exception)
            {
                // Catches anything the stage-level handling lets through, such as a stream read
                // error or a copy exception, and turns it into a generic failure Result.
                _logger.Error(exception, "An error occurred whilst uploading the file {File}", filename);
                return Result.Failure("Upload failed");
            }
            finally
            {
                // Runs on success, failure and exception alike, so a finished upload never stays
                // listed.
                UploadsInProgress.Remove(inProgressItem);
            }
        }

        public bool IsUploadInProgress(int databaseId, int fileType)
        {
            // Matches on database id and file type only, so it reports any running upload aimed at
            // that target.
            return UploadsInProgress.Cast<InProgressItem>().Any(p => p.DatabaseId == databaseId && p.FileType == fileType);
        }

        private IEnumerable<Task<Result>> GetChunkTasks(Stream fileStream, 
            long uploadChunkSize, 
            ILogger logger, 
            int databaseId, 
            int clientId, 
            string filename,
            Guid flowIdentifier,
            string authToken,
            int fileType, 
            Action<int, int> progressed)
        {
            // Reading Length and seeking require a seekable stream. An empty stream gives zero
            // chunks and no tasks.
            var contentLength = fileStream.Length;
            var chunkNumber = 0;
            var chunkTotal = (int) Math.Ceiling((double) contentLength / uploadChunkSize);

            // Rewinds so the whole stream is uploaded even if it was read before.
            fileStream.Seek(0, SeekOrigin.Begin);
            for (var offset = 0L; offset < contentLength; offset += uploadChunkSize)
            {
                // Only the final chunk can be shorter than the chunk size.
                var chunkSize = offset + uploadChunkSize > contentLength
                    ? contentLength - offset
                    : uploadChunkSize;
                var buffer = new byte[chunkSize];
                // A single Read can return fewer bytes than requested, so it is read until the
                // chunk is full or the stream ends.
                var read = 0;
                int count;
                while (read < buffer.Length && (count = fileStream.Read(buffer, read, buffer.Length - read)) > 0)
                {
                    read += count;
                }
                // Chunk numbers are 1-based. The async method runs until its first await, so each
                // post is already under way when it is yielded.
                yield return UploadChunkTask(
                    ++chunkNumber, 
                    chunkTotal,
                    contentLength,
                    logger, 
                    databaseId, 
                    clientId, 
                    filename, 
                    buffer, 
                    flowIdentifier, 
                    authToken, 
                    fileType, 
                    progressed);
            }
        }

        private async Task<Result> UploadChunkTask(int chunkNumber, 
            int totalChunks,
            long totalSize,
            ILogger logger, 
            int databaseId, 
            int clientId, 
            string filename, 
            byte[] chunkContent,
            Guid flowIdentifier,
            string authToken,
            int fileType, 
            Action<int, int> progressed)
        {
            // Each chunk is posted as multipart form data: the bytes under "sendfile", plus fields
            // describing the chunk and the whole upload.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_fileServiceBaseUrl, "/api/files/chunks"));
            request.Headers.Clear();
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("Authorization", authToken);
            var multiPartContent = new MultipartFormDataContent();
            var byteArrayContent = new ByteArrayContent(chunkContent);
            multiPartContent.Add(byteArrayContent, "sendfile", filename);
            multiPartContent.Add(new StringContent(totalChunks.ToString(CultureInfo.InvariantCulture)), "flowTotalChunks");
            multiPartContent.Add(new StringContent(fileType.ToString(CultureInfo.InvariantCulture)), "uploadType");
            multiPartContent.Add(new StringContent(clientId.ToString(CultureInfo.InvariantCulture)), "clientId");
            multiPartContent.Add(new StringContent(databaseId.ToString(CultureInfo.InvariantCulture)), "fileDbId");
            multiPartContent.Add(new StringContent(chunkNumber.ToString(CultureInfo.InvariantCulture)), "flowChunkNumber");
            // This is the chunk's own length, so a shorter final chunk reports its real size.
            multiPartContent.Add(new StringContent(chunkContent.LongLength.ToString()), "flowChunkSize");
            multiPartContent.Add(new StringContent(totalSize.ToString()), "flowTotalSize");
            multiPartContent.Add(new StringContent(flowIdentifier.ToString()), "flowIdentifier");
            multiPartContent.Add(new StringContent(filename), "flowFilename");

            request.Content = multiPartContent;

            try
            {
                var result = await _httpClient.SendAsync(request);
                // A rejected chunk returns a failure without advancing progress.
                if (!result.IsSuccessStatusCode)
                {
                    return Result.Failure($"Got non-success response {result.StatusCode}");
                }

                progressed(chunkNumber, totalChunks);
                return Result.Success();
            }
            catch (Exception exception)
            {
                // Exceptions are converted to a failed Result so that Task.WhenAll completes and
                // Result.Combine sees the failure.
                logger.Error(exception, "Failed to transfer chunk {ChunkNumber}", chunkNumber);
                return Result.Failure("Failed to transfer file chunk");
            }
        }

        private async Task<Result> CopyFileFromTemporaryToPermanentStorage(
            int firmId, 
            int? clientId, 
            int databaseId,
            int fileType,
            Guid flowIdentifier,
            string permanentFileName,
            string authToken,
            string sha1)
        {
            // databaseId goes to DocumentId or TemplateId according to fileType, with the other
            // left null; for any other file type both are null.
            var commitCopyRequest = new
            {
                FirmId = firmId,
                ClientId = clientId,
                DocumentId = fileType == FileTypeIds.Document ? databaseId : (int?) null,
                TemplateId = fileType == FileTypeIds.Template ? databaseId : (int?) null,
                FileName = permanentFileName,
                Sha1 = sha1
            };
            var commitCopyRequestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(_fileServiceBaseUrl, $"/api/files/{flowIdentifier}/copy"));
            commitCopyRequestMessage.Headers.Clear();
            commitCopyRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            commitCopyRequestMessage.Headers.TryAddWithoutValidation("Authorization", authToken);
            commitCopyRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(commitCopyRequest), Encoding.UTF8, "application/json");
            var commitCopyResult = await _httpClient.SendAsync(commitCopyRequestMessage);
            // Unlike the commit, a non-success status here returns a failure rather than throwing.
            return commitCopyResult.IsSuccessStatusCode 
                ? Result.Success() 
                : Result.Failure($"Got non-success response {commitCopyResult.StatusCode}");
        }
    }
}
