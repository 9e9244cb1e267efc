// Stand-in for Mirror's NetworkTime (Mirror): on a host, network time is the local game time.
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static double time => Time.time;

        public static double rtt => 0;
    }
}
