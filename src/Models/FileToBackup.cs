/*
 * Wraps a backup file path as a value object. Create builds one only after the trimmed path passes
 * every check, including that the file exists.
 */
using System.IO;
using CSharpFunctionalExtensions;
using CalroLia.Services;

namespace CalroLia.Models
{
    public class FileToBackup : ValueObject<FileToBackup>
    {
        public string Value { get; private set; }

        private FileToBackup(string value)
        {
            Value = value;
        }

        public static Result<FileToBackup> Create(Maybe<string> fileNameAndPath)
        {
            // The checks run in order and stop at the first failure, and a missing value fails
            // first. The path is then trimmed, so "  C:\a.txt " is stored as "C:\a.txt" and the
            // existence test uses the trimmed form.
            return fileNameAndPath.ToResult("Filename and path can not be empty")
                .Map(fileName => fileName.Trim())
                .Ensure(fileName => fileName != string.Empty, "Filename and path can not be empty")
                .Ensure(fileName => !fileName.EndsWith("/"), "Filename and path can not end with a forward slash")
                .Ensure(fileName => !fileName.EndsWith("\\"), "Filename and path can not end with a back slash")
                .Ensure(filename => File.Exists(filename), "File must exist")
                .Map(fileName => new FileToBackup(fileName));
        }

        protected override bool EqualsCore(FileToBackup other)
        {
            return
                Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
