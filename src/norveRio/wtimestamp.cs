/*
 * Measures elapsed time with a Stopwatch, both since construction and between successive delta
 * calls, as whole microseconds or milliseconds. The delta methods move lastCount forward, so each
 * delta counts from the previous delta call, while getCurrent leaves lastCount alone. Time carries
 * both values with their unit and formats them as clock strings.
 */
using System.Diagnostics;

namespace norveRio
{
    public class wTimestamp
    {
        private Stopwatch stopwatch;
        private ulong frequency;
        private ulong initCount;
        private ulong lastCount;

        public wTimestamp()
        {
            stopwatch = Stopwatch.StartNew();
            frequency = (ulong)Stopwatch.Frequency;
            // Both counters start at construction, so the first delta equals the time since
            // construction.
            initCount = lastCount = (ulong)stopwatch.ElapsedTicks;
        }

        public Time getCurrentAndDeltaMicro()
        {
            return getCurrentAndDelta(1000000);
        }

        public Time getCurrentAndDeltaMilli()
        {
            return getCurrentAndDelta(1000);
        }

        public ulong getCurrentMicro()
        {
            return getCurrent(1000000);
        }

        public ulong getCurrentMilli()
        {
            return getCurrent(1000);
        }

        public ulong getDeltaMicro()
        {
            return getDelta(1000000);
        }

        public ulong getDeltaMilli()
        {
            return getDelta(1000);
        }

        private Time getCurrentAndDelta(uint multiplier)
        {
            // One tick reading serves both values, so the current and delta times come from the
            // same instant.
            var count = (ulong)(stopwatch.ElapsedTicks);

            // Each value is ticks times the unit divided by the frequency: 25,000,000 ticks at
            // 10,000,000 per second with a multiplier of 1,000,000 gives 2,500,000 µs, and the
            // division truncates.
            var time = new Time
            {
                currentTime = (count - initCount) * multiplier / frequency,
                deltaTime = (count - lastCount) * multiplier / frequency,
                multiplier = multiplier,
            };

            lastCount = count;

            return time;
        }

        private ulong getCurrent(uint multiplier)
        {
            return ((ulong)(stopwatch.ElapsedTicks - (long)initCount) * multiplier) / frequency;
        }

        private ulong getDelta(uint multiplier)
        {
            var count = (ulong)(stopwatch.ElapsedTicks);
            var delta = (count - lastCount) * multiplier / frequency;

            lastCount = count;

            return delta;
        }

        public struct Time
        {
            public ulong currentTime;
            public ulong deltaTime;
            public uint multiplier;

            public override string ToString()
            {
                return $"{toStringCurrentTime()} {toStringDeltaTime()}";
            }

            public string toStringCurrentTime()
            {
                ulong time = currentTime;

                if (multiplier == 1000000)
                {
                    // 3,723,004,005 µs prints as 01:02:03.004.005; hours do not wrap at 24.
                    return $"{time / 3600000000:D2}:{time / 60000000 % 60:D2}:{time / 1000000 % 60:D2}.{time / 1000 % 1000:D3}.{time % 1000:D3}";
                }
                else if (multiplier == 1000)
                {
                    return $"{time / 3600000:D2}:{time / 60000 % 60:D2}:{time / 1000 % 60:D2}.{time % 1000:D3}";
                }
                else
                {
                    // Any multiplier other than the two units gives an empty string.
                    return "";
                }
            }

            public string toStringDeltaTime()
            {
                ulong time = deltaTime;

                if (multiplier == 1000000)
                {
                    // Delta layout: 12,345,678 µs prints as 0012.345.678, and 1234 ms prints as
                    // 0001.234.
                    return $"{time / 1000000:D4}.{time / 1000 % 1000:D3}.{time % 1000:D3}";
                }
                else if (multiplier == 1000)
                {
                    return $"{time / 1000:D4}.{time % 1000:D3}";
                }
                else
                {
                    return "";
                }
            }
        }
    }
}
