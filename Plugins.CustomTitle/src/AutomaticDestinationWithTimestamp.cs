/*
 * Pairs a jump-list automatic destination with a timestamp, both read-only after construction.
 */
using System;

using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        /// <summary>
        /// Stores both arguments as given, with no checks, so a null destination is kept as null.
        /// </summary>
        public AutomaticDestinationWithTimestamp(
            AutomaticDestination automaticDestination,
            DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }

        public AutomaticDestination AutomaticDestination { get; }
        public DateTime Timestamp { get; }
    }
}
