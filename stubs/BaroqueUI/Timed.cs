// Stand-in for the BaroqueUI library (Timed): the engine's clock as a double-precision time value.
namespace BaroqueUI
{
    public static class Timed
    {
        /* A point in time, in seconds; the difference of two is a float number of seconds. */
        public struct Time
        {
            public double seconds;

            public Time(double seconds)
            {
                this.seconds = seconds;
            }

            public static readonly Time Zero = new Time(0);
            public static readonly Time PositiveInfinity = new Time(double.PositiveInfinity);
            public static readonly Time NegativeInfinity = new Time(double.NegativeInfinity);

            public static Time Max(Time a, Time b) => a.seconds >= b.seconds ? a : b;

            /* (seconds * factor) wrapped into [0, modulo), e.g. an angle for a constant rotation speed. */
            public float MultiplyModulo(double factor, double modulo)
            {
                double r = (seconds * factor) % modulo;
                return (float)(r < 0 ? r + modulo : r);
            }

            public static explicit operator Time(double seconds) => new Time(seconds);
            public static Time operator +(Time t, double delta) => new Time(t.seconds + delta);
            public static Time operator -(Time t, double delta) => new Time(t.seconds - delta);
            public static float operator -(Time a, Time b) => (float)(a.seconds - b.seconds);
            public static bool operator <(Time a, Time b) => a.seconds < b.seconds;
            public static bool operator >(Time a, Time b) => a.seconds > b.seconds;
            public static bool operator <=(Time a, Time b) => a.seconds <= b.seconds;
            public static bool operator >=(Time a, Time b) => a.seconds >= b.seconds;
            public static bool operator ==(Time a, Time b) => a.seconds == b.seconds;
            public static bool operator !=(Time a, Time b) => a.seconds != b.seconds;
            public override bool Equals(object obj) => obj is Time t && t.seconds == seconds;
            public override int GetHashCode() => seconds.GetHashCode();
            public override string ToString() => seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Time time => new Time(UnityEngine.Time.time);
        public static Time unscaledTime => new Time(UnityEngine.Time.unscaledTime);
    }
}
