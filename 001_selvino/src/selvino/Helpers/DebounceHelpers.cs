using System;
using System.Threading.Tasks;

namespace selvino.Helpers
{
    public static class DebounceHelpers
    {
        /// <summary>
        /// Returns an action that runs the given one only for the last of a burst of calls, once
        /// no further call has come for the given milliseconds.
        /// </summary>
        public static Action<T> Debounce<T>(Action<T> action, int milliseconds)
        {
            var lastCall = 0;
            return async argument =>
            {
                var call = ++lastCall;
                await Task.Delay(milliseconds);
                if (call == lastCall)
                {
                    action(argument);
                }
            };
        }
    }
}
