/*
 * Carries the outcome of a command as a success flag and a failure reason, with a generic form
 * that also holds a value readable only after success. Both constructors are non-public, so
 * callers build results through the static Success and Failure factories.
 */
using System;

namespace CalroLia.Features.Requests
{
    public class CommandResult
    {
        /// <summary>
        /// Enforces that a success has a null or empty reason and a failure has a non-empty one, so
        /// Failure("") or Failure(null) throws here instead of producing a result.
        /// </summary>
        protected CommandResult(bool succeeded, string failureReason)
        {
            if (succeeded && !string.IsNullOrEmpty(failureReason))
            {
                throw new InvalidOperationException("Failure reason should be null or empty when succeeded is true");
            }

            if (!succeeded && string.IsNullOrEmpty(failureReason))
            {
                throw new InvalidOperationException("Failure reason can not be null or empty when succeeded is false");
            }

            Succeeded = succeeded;
            FailureReason = failureReason;
        }

        public static CommandResult Success()
        {
            return new CommandResult(true, String.Empty);
        }
        public static CommandResult<T> Success<T>(T value)
        {
            return new CommandResult<T>(value, true, String.Empty);
        }

        public static CommandResult Failure(string reason)
        {
            return new CommandResult(false, reason);
        }

        public static CommandResult<T> Failure<T>(string reason)
        {
            // The stored value is default(T), but the Value getter throws for failed results, so
            // callers never see it.
            return new CommandResult<T>(default(T), false, reason);
        }

        public bool Succeeded { get; private set; }
        public string FailureReason { get; private set; }
    }

    public class CommandResult<T> : CommandResult
    {
        private readonly T _value;

        protected internal CommandResult(T value, bool succeeded, string failureReason) : base(succeeded, failureReason)
        {
            _value = value;
        }

        public T Value
        {
            get
            {
                if (!Succeeded)
                {
                    throw new InvalidOperationException();
                }

                return _value;
            }
        }
    }
}
