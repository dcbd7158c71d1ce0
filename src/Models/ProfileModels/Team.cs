/*
 * A value object pairing a positive numeric id with a name. Create returns a failed result, rather
 * than throwing, for a non-positive id or a missing name.
 */
using CSharpFunctionalExtensions;
using Newtonsoft.Json;

namespace CalroLia.Models.ProfileModels
{
    public class Team : ValueObject<Team>, INullSelectable
    {
        /// <summary>
        /// Json.NET deserialises through this private constructor, so Create's checks do not run on
        /// deserialised teams.
        /// </summary>
        [JsonConstructor]
        private Team(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }

        public static Result<Team> Create(int id, Maybe<string> name)
        {
            if (id <= 0)
            {
                return Result.Failure<Team>("Id can not be less than or equal to zero");
            }

            if (name.HasNoValue)
            {
                return Result.Failure<Team>("Name can not be empty");
            }

            return Result.Success(new Team(id, name.Value));
        }

        public override string ToString()
        {
            return Name;
        }

        protected override bool EqualsCore(Team other)
        {
            return Id == other.Id && Name == other.Name;
        }

        protected override int GetHashCodeCore()
        {
            unchecked
            {
                // unchecked lets Id * 397 wrap on overflow instead of throwing in checked builds.
                // For Id 3 the left side is 1191 before the name's hash is XORed in.
                return (Id * 397) ^ (Name != null ? Name.GetHashCode() : 0);
            }
        }
    }
}
