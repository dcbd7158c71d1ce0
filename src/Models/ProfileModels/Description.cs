/*
 * Wraps a description string as a value object. Create fails on a missing value or an over-long
 * one, and accepts any other text, the empty string included.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Models.ProfileModels
{
    public class Description : ValueObject<Description>
    {
        public string Value { get; private set; }

        private Description(string description)
        {
            Value = description;
        }

        public static Result<Description> Create(Maybe<string> value)
        {
            // A Maybe with no value fails here, before the length check reads the string.
            return value.ToResult("Description can not be null")
                .Ensure(desc => IsNotLargerThanDbFieldSize(desc),
                    "The entered description exceeds the allowed limit of 1073741824 characters")
                .Map(desc => new Description(desc));
        }

        /// <summary>
        /// Database field is nvarchar(max) = 1073741824
        /// </summary>
        private static bool IsNotLargerThanDbFieldSize(string desc)
        {
            const int strTableFieldLength = 1073741824;
            // The check is strictly less-than, so a string of exactly 1073741824 characters is
            // rejected and one of 1073741823 passes.
            return desc.Length < strTableFieldLength;
        }

        protected override bool EqualsCore(Description other)
        {
            return Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value.GetHashCode();
        }
    }
}
