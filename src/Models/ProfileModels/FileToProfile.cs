/*
 * A validated value object for a file path. A missing value fails, surrounding whitespace is
 * trimmed, and an empty result or a path ending in a forward or back slash is rejected. For
 * example, " C:\data\a.csv " becomes C:\data\a.csv, while C:\data\ fails.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Models.ProfileModels
{
    public class FileToProfile : ValueObject<FileToProfile>
    {
        private FileToProfile(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
        public static Result<FileToProfile> Create(Maybe<string> fileNameAndPath)
        {
            return fileNameAndPath.ToResult("Filename and path can not be empty")
                .Map(fileName => fileName.Trim())
                .Ensure(fileName => fileName != string.Empty, "Filename and path can not be empty")
                .Ensure(fileName => !fileName.EndsWith("/"), "Filename and path can not end with a forward slash")
                .Ensure(fileName => !fileName.EndsWith("\\"), "Filename and path can not end with a back slash")
                .Map(fileName => new FileToProfile(fileName));
        }
        /// <summary>
        /// Equality compares the trimmed paths with ordinal, case-sensitive string equality.
        /// </summary>
        protected override bool EqualsCore(FileToProfile other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
