/*
 * Bundles what an upload needs, taken from a FullProfile and a DatabaseId: the local path, the
 * name to upload under, the database id, the client id and whether it is a document. Equality and
 * hashing use all five values.
 */
using CalroLia.Models.ProfileModels;
using CSharpFunctionalExtensions;

namespace CalroLia.Models
{
    public class FileToUpload : ValueObject<FileToUpload>
    {
        public string LocalNameAndPath { get; }
        public string NameToUploadAs { get; }
        public bool IsADocument { get; }
        public int DatabaseId { get; }
        public int ClientId { get; }

        private FileToUpload(string localNameAndPath, string nameToUploadAs, int databaseId, 
            Maybe<Client> clientOrNothing, bool isADocument)
        {
            LocalNameAndPath = localNameAndPath;
            NameToUploadAs = nameToUploadAs;
            IsADocument = isADocument;

            // Without a client, ClientId becomes -1, so the int field always holds a value.
            if (clientOrNothing.HasValue) ClientId = clientOrNothing.Value.Id;
            else ClientId = -1;

            DatabaseId = databaseId;
        }

        /// <summary>
        /// Never fails; NameToUploadAs comes from the profile's new filename, not from the local
        /// file name.
        /// </summary>
        public static Result<FileToUpload> Create(FullProfile profile, DatabaseId databaseId)
        {
            return Result.Success(new FileToUpload(profile.FileToProfile.NameAndPath, profile.NewFilename.Value, 
                databaseId.Value, profile.Client, profile.IsForADocument)); 
        }

        protected override bool EqualsCore(FileToUpload other)
        {
            return LocalNameAndPath == other.LocalNameAndPath
                && NameToUploadAs == other.NameToUploadAs
                && DatabaseId == other.DatabaseId
                && ClientId == other.ClientId
                && IsADocument == other.IsADocument;
        }

        protected override int GetHashCodeCore()
        {
            // Unchecked lets the multiply-by-397 and XOR chain overflow and wrap instead of
            // throwing; null strings count as 0.
            unchecked
            {
                var hash = LocalNameAndPath?.GetHashCode() ?? 0;
                hash = (hash * 397) ^ (NameToUploadAs?.GetHashCode() ?? 0);
                hash = (hash * 397) ^ DatabaseId.GetHashCode();
                hash = (hash * 397) ^ ClientId.GetHashCode();
                hash = (hash * 397) ^ IsADocument.GetHashCode();
                return hash;
            }
        }
    }
}
