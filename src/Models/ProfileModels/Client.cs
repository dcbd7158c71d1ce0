using CSharpFunctionalExtensions;
using Newtonsoft.Json;

namespace CalroLia.Models.ProfileModels
{
    /// <summary>
    /// Client shown in selection lists; equality ignores Code, so two clients with the same Id and
    /// Name but different codes are equal.
    /// </summary>
    public class Client : ValueObject<Client>, INullSelectable
    {
        public int Id { get; private set; }

        /// <summary>
        /// Full name of Client
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Client code 
        /// </summary>
        public string Code { get; private set; }

        [JsonConstructor]
        private Client(int id, string name, string code) // Private as use factory method Create to instantiate
        {
            Id = id;
            Name = name;
            Code = code;
        }

        public static Result<Client> Create(int id, Maybe<string> name, Maybe<string> code)
        {
            // An empty name fails the Result; an empty code gives a client without one.
            if (id > 0 && name.HasNoValue) return Result.Failure<Client>("Name can not be empty");
            if (id > 0) return Result.Success(new Client(id, name.Value, code.GetValueOrDefault())); // wrapping response in Result monad.

            return Result.Failure<Client>("Id can not be less than or equal to zero");
        }

        public override string ToString()
        {
            // Example: Name "Acme" and Code "AC1" give "Acme [AC1]"; a null or empty code gives
            // just "Acme".
            return Name + (string.IsNullOrEmpty(Code) ? string.Empty : " [" + Code + "]"); 
        }

        protected override bool EqualsCore(Client other)
        {
            return
                Id == other.Id
                && Name == other.Name;
        }

        /// <summary>
        /// Hashes only Id and Name to stay consistent with EqualsCore.
        /// </summary>
        protected override int GetHashCodeCore()
        {
            unchecked
            {
                return (Id.GetHashCode() * 397) ^ (Name?.GetHashCode() ?? 0);
            }
        }
    }
}
