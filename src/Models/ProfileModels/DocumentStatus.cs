/*
 * Describes a document status as a value object carrying an id, a full name, a short name and a
 * default marker. Create turns a non-positive id into a failed Result, and equality and hashing
 * compare all four values.
 */
using CSharpFunctionalExtensions;
using Newtonsoft.Json;

namespace CalroLia.Models.ProfileModels
{
    public class DocumentStatus : ValueObject<DocumentStatus>
    {
        public int Id { get; private set; }

        /// <summary>
        /// Full name of status
        /// </summary>
        public string Name { get; private set; } // "Work Started / Incomplete" for example

        /// <summary>
        /// Very short status to indicate status
        /// N|S|I|W|C for example signifies - None Started, Started, Incomplete, Ready For Review and Completed
        /// </summary>
        public string ShortName { get; private set; } 

        public bool IsDefault { get; private set; }

        /// <summary>
        /// This constructor is public and marked for Json.NET, so both deserialization and direct
        /// calls can build a status without Create's id check.
        /// </summary>
        [JsonConstructor]
        public DocumentStatus(int id, string name, string shortName, bool isDefault)
        {
            Id = id;
            Name = name;
            ShortName = shortName;
            IsDefault = isDefault;
        }

        public static Result<DocumentStatus> Create(int id, Maybe<string> name, Maybe<string> shortName,
            bool isDefault)
        {
            // Reading Value on an empty Maybe throws rather than failing the Result, so a positive
            // id needs both names present.
            if (id > 0) return Result.Success(new DocumentStatus(id, name.Value, shortName.Value,isDefault)); // wrapping response in Result monad.

            return Result.Failure<DocumentStatus>("Id can not be less than or equal to zero");
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Two statuses with the same id but different names or default flags count as different.
        /// </summary>
        protected override bool EqualsCore(DocumentStatus other)
        {
            return
                Id == other.Id
                && Name == other.Name
                 && ShortName == other.ShortName
                  && IsDefault == other.IsDefault;
        }
     

        protected override int GetHashCodeCore()
        {
            unchecked
            {
                var hash = Id.GetHashCode();
                hash = (hash * 397) ^ (Name?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ (ShortName?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ IsDefault.GetHashCode();
                return hash;
            }
        }
    }
}
