/*
 * Wraps an email string that has passed validation. Create is the only way to build one, and it
 * returns a failure result for blank or non-matching input. The instance converts implicitly to
 * string and compares by exact, case-sensitive text.
 */
using System.Text.RegularExpressions;
using CalroLia.Features.Requests;

namespace CalroLia.Models.ValueObjects
{
    public class EmailAddress
    {
        private readonly string _value;

        private EmailAddress(string value)
        {
            _value = value;
        }

        public static CommandResult<EmailAddress> Create(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return CommandResult.Failure<EmailAddress>("Email can not be empty");

            if (!Regex.IsMatch(email, @"^([\w\.\-\+]+)@([\w\-]+)((\.(\w){2,})+)$"))
                return CommandResult.Failure<EmailAddress>("Email is invalid");

            return CommandResult.Success(new EmailAddress(email));
        }

        public static implicit operator string(EmailAddress email) => email._value;

        public override string ToString() => _value;

        public override bool Equals(object obj)
        {
            if (!(obj is EmailAddress other))
                return false;

            return _value == other._value;
        }
        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }
}
