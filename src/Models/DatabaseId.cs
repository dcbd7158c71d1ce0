/*
 * Wraps a positive integer id as a value object. Create is the only way to build one, and it
 * returns a failed Result for zero or a negative number. Two instances are equal whenever their
 * numbers match.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Models
{
    public class DatabaseId : ValueObject<DatabaseId>
    {
        public int Value { get; private set; }

        private DatabaseId(int value)
        {
            Value = value;
        }

        public static Result<DatabaseId> Create(int value)
        {
            if (value > 0) return Result.Success(new DatabaseId(value));

            return Result.Failure<DatabaseId>("Id must be grater than zero");
        }

        protected override bool EqualsCore(DatabaseId other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
