using System;
using System.IO;
using System.Security.Cryptography;
using CalroLia.Models;
using Serilog;

namespace CalroLia.Services.Helpers
{
    public static class Common
    {
        public static bool LocalCopyExists(FileInformation fileInformation)
        {
            return File.Exists(fileInformation.FullLocalPathAndFilename);
        }

        /// <summary>
        /// Compares the SHA-1 of the local copy with the one the file service reports. A copy that
        /// can't be read counts as different.
        /// </summary>
        public static bool IsLocalCopyDifferentToRemote(FileInformation fileInformation)
        {
            if (!TryGetStream(fileInformation.FullLocalPathAndFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, out var stream))
            {
                return true;
            }

            using (stream)
            {
                return !string.Equals(GetSha1ForStream(stream), fileInformation.Sha1, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool TryGetStream(string path, FileMode mode, FileAccess access, FileShare share, out Stream stream)
        {
            try
            {
                stream = new FileStream(path, mode, access, share);
                return true;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unable to open {File}", path);
                stream = null;
                return false;
            }
        }

        /// <summary>
        /// Hashes from the start of the stream, as 40 upper-case hex characters.
        /// </summary>
        public static string GetSha1ForStream(Stream stream)
        {
            stream.Seek(0, SeekOrigin.Begin);
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
