/*
 * Builds a local file path from a folder, a file name and an optional identifier placed before the
 * extension, and shortens the name when the result would go over 259 characters. The folder is
 * joined by plain concatenation, so it must already end with a separator.
 */
using System.IO;

namespace CalroLia.Helpers
{
    public static class FileNameHelper
    {
        public static string GetFullLocalPathAndFilename(string localFullPath, string fileName, string identifier = null)
        {
            if (identifier == null)
            {
                identifier = string.Empty;
            }
            
            var localPathAndFilename = string.IsNullOrEmpty(identifier) ? localFullPath + fileName : BuildFullWithIdentifier(localFullPath, fileName, identifier);
    
            // Why so small? So we leave some space for suffix's if we download multiple files with the same name
            if (localPathAndFilename.Length <= 259)
            {
                return localPathAndFilename;
            }
            
            // Example: a 200-character folder, identifier "_1" and a 70-character name ending
            // ".docx" give 272 characters. The room left for the name is 259 - 200 - 2 = 57, minus
            // 5 for ".docx" gives 52, so 52 name characters plus "_1.docx" make exactly 259.
            var maxFilenameLength = 259 - localFullPath.Length - identifier.Length;
            var fileExtension = Path.GetExtension(fileName);
            if (fileExtension == null)
            {
                return localFullPath + fileName.Substring(0, maxFilenameLength) + identifier;
            }
            
            var adjustedMaxFileNameWithoutExt = maxFilenameLength - fileExtension.Length;

            return localFullPath + fileName.Substring(0, adjustedMaxFileNameWithoutExt) + identifier + fileExtension;
        }

        private static string BuildFullWithIdentifier(string localFullPath, string fileName, string identifier)
        {
            return localFullPath + Path.GetFileNameWithoutExtension(fileName) + identifier + Path.GetExtension(fileName);
        }
    }
}
