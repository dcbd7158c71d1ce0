/*
 * Fetches a file's metadata from the file service and downloads its content to local disk.
 * GetFileInformation picks the template or the document information endpoint by file type, sends
 * the authenticator's token, and fills in the type and the local folder on the result.
 * DownloadAndSaveAsync then streams that file's content to FullLocalPathAndFilename and reports
 * progress through an optional callback at a throttled interval. Both methods share the injected
 * HttpClient, base URL and authenticator, and both report failure as a null or a failed Result
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using CalroLia.Commands.Results;
using CalroLia.Configuration;
using CalroLia.Features.Authentication;
using CalroLia.Models;
using CalroLia.Services.EventArgs;
using Newtonsoft.Json;
using Serilog;

namespace CalroLia.Services
{
	public class FileManagerService : ProcessMessaging
	{
		private readonly HttpClient _httpClient;
		private readonly ILogger _logger;
		/// <summary>
		/// Minimum number of seconds between two progress callbacks during one download; the read
		/// loop compares it with the time since the last callback.
		/// </summary>
		private readonly LargeDownloadProgressNotifiationsInSeconds _downloadProgressNotifiationsInSeconds;
		private readonly FileServiceBaseUrl _fileServiceBaseUrl;
		private readonly IAuthenticate _authenticator;

		public FileManagerService(HttpClient httpClient, ILogger logger, LargeDownloadProgressNotifiationsInSeconds downloadProgressNotifiationsInSeconds, FileServiceBaseUrl fileServiceBaseUrl, IAuthenticate authenticator)
		{
			_httpClient = httpClient;
			_logger = logger;
			_downloadProgressNotifiationsInSeconds = downloadProgressNotifiationsInSeconds;
			_fileServiceBaseUrl = fileServiceBaseUrl;
			_authenticator = authenticator;
		}

		/// <summary>
		/// Returns null if any step fails, including a non-success HTTP status or a sign-in error.
		/// Before returning null it shows an error message and logs the exception, so callers only
		/// need to check for null.
		/// </summary>
		public async Task<FileInformation?> GetFileInformation(MessageParameters messageParameters)
		{
			FileInformation? fileInformation;

			// Every file type other than a template is treated as a document.
			var endpoint = messageParameters.FileType == FileTypeIds.Template ? new Uri(_fileServiceBaseUrl.Value, "/Management/GetTemplateInformation/?apikey=YOUR_API_KEY&templateId=" + messageParameters.FileId) :
				new Uri(_fileServiceBaseUrl.Value, "/Management/GetDocumentInformation/?apikey=YOUR_API_KEY&documentId=" + messageParameters.FileId);

			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, endpoint);

				if (!_authenticator.IsUserAuthenticated())
				{
					// Authenticate is synchronous: it returns only once the token is checked or the
					// sign-in has finished, so the token read below follows it.
					_authenticator.Authenticate();
				}

				// The token is sent as the raw Authorization header value, while the download
				// below wraps it in a Bearer scheme.
				var token = await _authenticator.GetToken();
				request.Headers.TryAddWithoutValidation("Authorization", token);
				var result = await _httpClient.SendAsync(request);
				result.EnsureSuccessStatusCode();
				fileInformation = JsonConvert.DeserializeObject<FileInformation>(await result.Content.ReadAsStringAsync());
				// The type comes from the request parameters rather than the response body, so it
				// always matches the endpoint chosen above.
				fileInformation!.FileTypeId = messageParameters.FileType;

				// The local folder is Program.Path, then the file id, then a trailing backslash;
				// for example, id 42 gives Program.Path + "42\".
				fileInformation.LocalFullPath = Program.Path + fileInformation.FileId + "\\";
			}
			catch (Exception ex)
			{
				DisplayMessage("Error while getting file information", "Error");
				_logger.Error(ex, "Failure while getting file information.");
				return default;
			}

			return fileInformation;
		}

		/// <summary>
		/// Creates or overwrites the file at the local path. Returns success only after the whole
		/// body has been written and flushed. IOException and UnauthorizedAccessException get their
		/// own failure messages, and any other exception gets a general one.
		/// </summary>
		public async Task<Result> DownloadAndSaveAsync(FileInformation fileInformation, Action<DownloadProgressEvtArgs>? progressEvt)
		{
			// The type id and file id are serialized to JSON and sent as the jsonData query value.
			var dataObject = new { fileInformation.FileTypeId, fileInformation.FileId };
			var url = new Uri(_fileServiceBaseUrl.Value, "/download/DownloadFile/?jsonData=" + JsonConvert.SerializeObject(dataObject));

			try
			{
				var request = new HttpRequestMessage(HttpMethod.Get, url);
				// No sign-in is attempted here, so this relies on a token already being available
				// from the authenticator.
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _authenticator.GetToken());

				// ResponseHeadersRead returns once the headers arrive, so the body is streamed to
				// disk in chunks rather than buffered whole in memory.
				using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
				response.EnsureSuccessStatusCode();

				using (var contentStream = await response.Content.ReadAsStreamAsync())
				using (var fileStream =
					new FileStream(fileInformation.FullLocalPathAndFilename, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1000, true))
				{
					// The buffer holds 1,024,000 bytes, the same size as the FileStream's internal
					// buffer.
					var buffer = new byte[1024 * 1000];
					var isMoreToRead = true;
					// Starting at MinValue means the first chunk always fires a progress event
					// when a callback is given.
					var lastProgressEvtFired = DateTime.MinValue;
					var bytesDownloaded = 0;

					do
					{
						var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
						// A read of zero bytes marks the end of the content stream and ends the
						// loop.
						if (read == 0)
						{
							isMoreToRead = false;
						}
						else
						{
							await fileStream.WriteAsync(buffer, 0, read);
							bytesDownloaded += read;

							// Example: with a setting of 5, chunks written at 0, 2, 6 and 9
							// seconds fire events at 0 and 6 only. Each event carries the running
							// total of bytes, not the size of the chunk.
							if ((DateTime.Now - lastProgressEvtFired).TotalSeconds >= _downloadProgressNotifiationsInSeconds.Value && progressEvt != null)
							{
								lastProgressEvtFired = DateTime.Now;

								progressEvt(new DownloadProgressEvtArgs
								{
									BytesDownloaded = bytesDownloaded,
									FileInformation = fileInformation
								});
							}
						}
					} while (isMoreToRead);

					await fileStream.FlushAsync();
				}

				return Result.Success();
			}
			catch (IOException ioError)
			{
				_logger.Error(ioError, "Error while saving file content to local drive. File was {File}.", fileInformation.FullLocalPathAndFilename);
				return Result.Failure<IOException>("Error while saving file content to local drive");
			}
			catch (UnauthorizedAccessException unauthorisedAccess)
			{
				_logger.Error(unauthorisedAccess,
					"Error while saving file content to local drive, it would appear that the file is locked or the user doesn't have access to it. File was {File}",
					fileInformation.FullLocalPathAndFilename);
				return Result.Failure<UnauthenticatedResult>("Error while saving file content to local drive, it would appear that the file is locked or the user doesn't have access to it.");
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error downloading file and saving it's content async.");
				return Result.Failure("There was an error downloading the file. Please try again, if this issue continues please inform support");
			}
		}
	}
}
