/*
 * Represents an existing local file with an extension and a rooted path, as a value object whose
 * equality rests only on the path string given to Create. Create validates the path and the
 * Filename it builds from it. Only then does the constructor read the file's full path, size and
 * extension, and derive a display name without the profiling suffix.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using CalroLia.Models.ProfileModels;
using CSharpFunctionalExtensions;

namespace CalroLia.Models
{
    public class LocalFile : ValueObject<LocalFile>
    {
        public string NameAndPath { get; private set; }
        public Filename Name { get; private set; }
        public string Path { get; private set; }
        public long Size { get; private set; }
        public string DisplayName { get; private set; }
        public string Extension { get; private set; }

        private LocalFile(string nameAndPath, Filename filename)
        {
            NameAndPath = nameAndPath;
            Name = filename;
            // GetFullPath keeps the file name, so Path holds the full path to the file itself, not
            // to its folder.
            Path = System.IO.Path.GetFullPath(nameAndPath);
            // Size is read from disk once, when the object is built, and does not follow later
            // changes to the file.
            Size = new FileInfo(nameAndPath).Length;
            DisplayName = GetDisplayNameFromName(filename.Value);
            Extension = System.IO.Path.GetExtension(filename.Value);
        }
        
        /// <summary>
        /// Get display name, strip out profiling information that is be attached to the end of docs and templates
        /// </summary>
        private string GetDisplayNameFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;

            // For "Plan_t_42_t_.docx" the name without extension is "Plan_t_42_t_". The pattern
            // removes the trailing _t_..._t_ block, giving "Plan", and the extension is added back
            // to make "Plan.docx". A name without such a trailing block comes back unchanged.
            var expression = "_t_(.*?)_t_$";
            return Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(name), expression, string.Empty) + System.IO.Path.GetExtension(name);
        }

        public static Result<LocalFile> Create(string nameAndPath)
        {
            // The checks run in order and stop at the first failure. A null path fails first, and
            // the existence test runs last, after the cheaper checks on the path's shape.
            return Maybe<string>.From(nameAndPath)
                .ToResult("Filename and path can not be empty")
                .Ensure(filenameAndPath => System.IO.Path.GetFileName(filenameAndPath) != string.Empty,
                    "Filename and path must contain a file name")
                .Ensure(filenameAndPath => System.IO.Path.GetFullPath(filenameAndPath) != string.Empty,
                    "Filename and path must contain the path to the file")
                .Ensure(filenameAndPath => System.IO.Path.HasExtension(filenameAndPath),
                    "Filename must have an extension")
                .Ensure(filenameAndPath => System.IO.Path.IsPathRooted(filenameAndPath),
                    "Path must contain a root")
                .Ensure(filenameAndPath => FileExists(filenameAndPath),
                    "File must exist")
                .TapError(failure => Result.Failure<LocalFile>(failure))
                .Bind(Filename.Create)
                .Finally(filename =>
                {
                    if (!filename.IsSuccess) return Result.Failure<LocalFile>(filename.Error);
                    return Result.Success(new LocalFile(nameAndPath, filename.Value));
                });
        }

        private static bool FileExists(string nameAndPath)
        {
            return File.Exists(nameAndPath);
        }

        protected override bool EqualsCore(LocalFile other)
        {
            return
                NameAndPath == other.NameAndPath;
        }

        protected override int GetHashCodeCore()
        {
            return NameAndPath?.GetHashCode() ?? 0;
        }
    }
}
