using CSharpFunctionalExtensions;
using Newtonsoft.Json;

namespace CalroLia.Models.ProfileModels
{
    /// <summary>
    /// Filter or subfilter; a null ParentId marks a top-level filter, and a set ParentId points to
    /// the parent filter's Id.
    /// </summary>
    public class Filter : ValueObject<Filter>, INullSelectable
    {
        public int Id { get; private set; }
       
        /// <summary>
        /// Name of Filter
        /// </summary>
        public string Name { get; private set; } // "Discrimination", "Discrimination+", "Incapacity", "Incapacity+" for example

        /// <summary>
        /// Id property of Filter entity that this entity is a child of
        /// If defined then this entity is for Subfilter
        /// </summary>
        public int? ParentId { get; private set; } // filter id - "Discrimination" set this to null, "Incapacity+" set this to same id as "Incapacity"

        [JsonConstructor]
        private Filter(int id, string name, int? parentId) // Private as use factory method Create to instantiate
        {
            Id = id;
            Name = name;
            ParentId = parentId;
        }

        public static Result<Filter> Create(int id, Maybe<string> name, int? parentId)
        {
            // No check is made that parentId refers to an existing filter or differs from id.
            if (id > 0) return Result.Success(new Filter(id, name.Value, parentId)); // wrapping response in Result monad.

            return Result.Failure<Filter>("Id can not be less than or equal to zero");
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// ParentId is left out of equality, so the same Id and Name under different parents
        /// compare equal.
        /// </summary>
        protected override bool EqualsCore(Filter other)
        {
            return 
                Id == other.Id
                && Name == other.Name;
        }

        protected override int GetHashCodeCore()
        {
            unchecked
            {
                return (Id.GetHashCode() * 397) ^ (Name?.GetHashCode() ?? 0);
            }
        }
    }
}
