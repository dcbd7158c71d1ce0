/*
 * Wraps a message title as a value object. Create rejects only null or empty text, so " " is
 * accepted, and two titles are equal when their text matches.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Models
{
    public class GeneralMessageTitle : ValueObject<GeneralMessageTitle>
    {
        public string Value { get; private set; }

        private GeneralMessageTitle(string value)
        {
            Value = value;
        }

        public static Result<GeneralMessageTitle> Create(string value)
        {
            if (!string.IsNullOrEmpty(value)) return Result.Success(new GeneralMessageTitle(value)); // wrapping response in Result monad.

            // The failure text is the same one GeneralMessage uses, so the error does not say
            // which of the two failed.
            return Result.Failure<GeneralMessageTitle>("Message to display can not be null or empty");
        }

        protected override bool EqualsCore(GeneralMessageTitle other)
        {
            return
                Value == other.Value;
        }

        protected override int GetHashCodeCore()
        {
            return Value?.GetHashCode() ?? 0;
        }
    }
}
