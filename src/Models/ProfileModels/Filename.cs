/*
 * A validated value object for a file name taken from a possibly full path. It keeps only the
 * final name component and records that component's extension.
 */
using System.IO;
using System.Linq;
using CSharpFunctionalExtensions;

namespace CalroLia.Models.ProfileModels
{
    public class Filename : ValueObject<Filename>
    {
        private static readonly char[] InvalidFilenameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        private Filename(string value)
        {
            Value = value;
            Extension = Path.GetExtension(value);
        }

        public string Value { get; private set; }
        public string Extension { get; private set; }

        /// <summary>
        /// Checks run in order on the trimmed input: null, empty, no name after the last separator,
        /// no extension, then forbidden characters in the name part. For example, "
        /// C:\docs\report.pdf " gives Value report.pdf and Extension .pdf, C:\docs\ fails as empty,
        /// and notes fails for lacking an extension.
        /// </summary>
        public static Result<Filename> Create(string filename)
        {
            Maybe<string> maybeName = Maybe<string>.From(filename);

            return maybeName.ToResult("Filename can not be null")
                .Map(name => name.Trim())
                .Ensure(name => name != string.Empty, "Filename can not be empty")
                .Ensure(name => Path.GetFileName(name) != string.Empty, "Filename can not be empty")
                .Ensure(name => Path.HasExtension(name), "Filename must have an extension")
                .Map(name => Path.GetFileName(name))
                .Ensure(name => IsValidWindowsFilename(name),
                    "Filename contains invalid values for a Windows filename, please remove any of the following, " +
                    string.Join(", ", InvalidFilenameChars).TrimEnd(','))
                .Map(name => new Filename(Path.GetFileName(name)));
        }

        private static bool IsValidWindowsFilename(string name)
        {
            return name.IndexOfAny(InvalidFilenameChars) == -1;
        }

        /// <summary>
        /// Equality and hashing use Value only, since Extension is derived from it.
        /// </summary>
        protected override bool EqualsCore(Filename other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
