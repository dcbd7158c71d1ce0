/*
 * Runs a function repeatedly at construction time until it returns something other than a given
 * retry value. Exceptions it throws are logged as warnings, and Value holds the final outcome.
 */
using System;
using System.Threading.Tasks;
using Serilog;

namespace CalroLia.Features.SignalR.HubConnections
{
    public struct RetryHelper<T>
    {
        public T Value { get; private set; }

        public RetryHelper(Func<T> func, T resultThatTriggersRetry, int maxAttempts = 5,
            int baseMillisecondsInterval = 500)
        {
            this = default(RetryHelper<T>);

            var millisecondsInterval = baseMillisecondsInterval;
            for (var retry = 1; retry <= maxAttempts; retry++)
            {
                try
                {
                    Value = func();

                    if (Equals(Value, resultThatTriggersRetry) == false)
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                  Log.Warning(ex, "Failure executing operation (Attempt={Attempt})", retry);
                }

                // The delay also follows the final attempt, so with the defaults a run in which
                // every attempt fails waits 500+1000+2000+4000+8000 ms, about 15.5 seconds in all.
                Task.Delay(millisecondsInterval).Wait();
                millisecondsInterval *= 2;
            }

            // Even if the last attempt threw, Value ends equal to the retry value.
            Value = resultThatTriggersRetry;

            Log.Error("Exhausted retries (Attempts={MaxAttempts})", maxAttempts);
        }
    }
}
