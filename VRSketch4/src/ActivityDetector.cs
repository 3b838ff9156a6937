using System.Diagnostics;

namespace VRSketch4
{
    /// <summary>
    /// Measures how long the program is in active use: Ping is called each time the position of
    /// the head and hands is sent. Time between two pings counts as active, unless the gap is
    /// longer than MAX_GAP seconds (the program was idle, e.g. the headset was off). The total,
    /// in whole seconds, is a usage counter ("active seconds"). A plain value kept in a field,
    /// like StatEvent.
    /// </summary>
    public struct ActivityDetector
    {
        const double MAX_GAP = 2.0;

        long last_ping_ticks;   // 0 = no ping yet
        double active_seconds;
        long reported_seconds;

        public void Ping()
        {
            long now = Stopwatch.GetTimestamp();
            if (last_ping_ticks != 0)
            {
                double gap = (double)(now - last_ping_ticks) / Stopwatch.Frequency;
                if (gap <= MAX_GAP)
                    active_seconds += gap;
            }
            last_ping_ticks = now;

            long seconds = (long)active_seconds;
            if (seconds != reported_seconds)
            {
                reported_seconds = seconds;
                StatEvent.PingCounter("active seconds", seconds);
            }
        }
    }
}
