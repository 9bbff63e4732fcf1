// Stand-in for Mirror's NetworkTime: server and client share this process's clock, the engine's unscaled time.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        /// <summary>This process's own time (Mirror: Time.unscaledTimeAsDouble).</summary>
        public static double localTime => Time.realtimeSinceStartupAsDouble;

        /// <summary>The server's time; the client of this process reads the same clock.</summary>
        public static double time => localTime;
    }
}
