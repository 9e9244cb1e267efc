/*
 * Times code using one shared static stopwatch. Start clears the lap mark and restarts it. Each
 * Lap returns the whole milliseconds elapsed since the previous mark, then moves the mark.
 */
using System.Diagnostics;

public static class DMUtils
{
    public static class DMDebugTimer
    {
        private static readonly Stopwatch Stopwatch = new Stopwatch();
        private static long _lastLapMilliseconds;

        public static void Start()
        {
            _lastLapMilliseconds = 0;
            Stopwatch.Restart();
        }

        // Milliseconds since Start or the previous Lap.
        public static long Lap()
        {
            long now = Stopwatch.ElapsedMilliseconds;
            long lap = now - _lastLapMilliseconds;
            _lastLapMilliseconds = now;
            return lap;
        }
    }
}
