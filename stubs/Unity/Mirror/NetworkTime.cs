// Stand-in for Mirror's NetworkTime: each process's own clock, the engine's unscaled time (not synchronised with the server's).
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        /// <summary>This process's own time (Mirror: Time.unscaledTimeAsDouble).</summary>
        public static double localTime => Time.realtimeSinceStartupAsDouble;

        /// <summary>The server's time; a client reads its own clock.</summary>
        public static double time => localTime;
    }
}
