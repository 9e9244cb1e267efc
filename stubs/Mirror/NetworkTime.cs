// Stand-in for Mirror's NetworkTime (Mirror): on a host, network time is the local unscaled game time.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static double time => Time.unscaledTimeAsDouble;

        public static double rtt => 0;
    }
}
