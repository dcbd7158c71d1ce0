/*
 * Gathers everything needed to profile a file into one read-only object. One of two factories
 * builds it, and that choice fixes whether it is for a document or a template. Optional parts are
 * Maybe values, the description is kept as plain text, and Name mirrors the new filename.
 */
using CSharpFunctionalExtensions;

// Encapsulates all aspects of a document or template

namespace CalroLia.Models.ProfileModels
{
    public class FullProfile
    {
        public LocalFile FileToProfile { get; }
        public Filename NewFilename { get; }
        public string Description { get; }
        public Maybe<Client> Client { get; }
        public Maybe<Filter> Filter { get; }
        public Maybe<Team> Team { get; }
        public bool IsForADocument { get; }
        public bool HasMergeFields { get; }
        public string Name { get; }
        public Maybe<DocumentStatus> Status { get; }

        private FullProfile(LocalFile fileToProfile, Filename newFilename, string description, 
            Maybe<Client> client, Maybe<Filter> filter, Maybe<Team> team, bool isForADocument, bool hasMergeFields,
            Maybe<DocumentStatus> status) 
        {
            FileToProfile = fileToProfile;
            NewFilename = newFilename;
            Description = description;
            Client = client;
            Filter = filter;
            Team = team;
            IsForADocument = isForADocument;
            HasMergeFields = hasMergeFields;
            // Name is a plain copy of the new filename's text, so the two always agree.
            Name = newFilename.Value;
            Status = status;
        }

        public static Result<FullProfile> CreateForADocument(LocalFile fileToProfile, Filename filename, 
            Description description, Maybe<Client> client, Maybe<Filter> filter, Maybe<Team> team, 
            Maybe<DocumentStatus> status)
        {
            // Never fails; a document profile always has merge fields turned off.
            return Result.Success(new FullProfile(fileToProfile, filename, description.Value, 
                client, filter, team, true, false, status)); // wrapping response in Result monad.
        }

        public static Result<FullProfile> CreateForATemplate(LocalFile fileToProfile, Filename filename, 
            Description description, Maybe<Client> client, Maybe<Filter> filter, 
            Maybe<Team> team, bool hasMergeFields)
        {
            return Result.Success(new FullProfile(fileToProfile, filename, description.Value, 
                client, filter, team, false, hasMergeFields,null)); // wrapping response in Result monad.
        }
    }
}
