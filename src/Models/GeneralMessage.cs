/*
 * Wraps message text as a value object. Create fails on null or empty text, so every built
 * instance holds non-empty text, and equal text means equal objects.
 */
using CSharpFunctionalExtensions;

namespace CalroLia.Models
{
    public class GeneralMessage : ValueObject<GeneralMessage>
    {
        public string Value { get; private set; }

        private GeneralMessage(string value)
        {
            Value = value;
        }

        public static Result<GeneralMessage> Create(string value)
        {
            // Whitespace-only text still passes, since only null and empty are rejected.
            if (!string.IsNullOrEmpty(value)) return Result.Success(new GeneralMessage(value)); // wrapping response in Result monad.

            return Result.Failure<GeneralMessage>("Message to display can not be null or empty");
        }

        protected override bool EqualsCore(GeneralMessage other)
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
