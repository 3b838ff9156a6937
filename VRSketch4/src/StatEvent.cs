using System.Collections.Generic;
using System.Diagnostics;

namespace VRSketch4
{
    /// <summary>
    /// Usage statistics: how long things take (a tool use, a model load, a wait animation) and
    /// counters. A StatEvent is a plain value kept in a field: Rearm starts timing, Fire records
    /// the time since then under a name (once), TurnOff drops the pending measure.
    /// </summary>
    public struct StatEvent
    {
        /// <summary>Latest recorded values: seconds for events, counts for counters.</summary>
        public static readonly Dictionary<string, double> recorded = new Dictionary<string, double>();

        long start_ticks;   // 0 = not armed

        public void Rearm()
        {
            start_ticks = Stopwatch.GetTimestamp();
        }

        public void TurnOff()
        {
            start_ticks = 0;
        }

        public void Fire(string name)
        {
            if (start_ticks == 0)
                return;
            Record(name, (double)(Stopwatch.GetTimestamp() - start_ticks) / Stopwatch.Frequency);
            start_ticks = 0;
        }

        public static void PingCounter(string name, long value)
        {
            Record(name, value);
        }

        static void Record(string name, double value)
        {
            lock (recorded)
                recorded[name] = value;
        }
    }
}
