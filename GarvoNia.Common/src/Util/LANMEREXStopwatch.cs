/*
 * Measures elapsed wall-clock time from DateTime.UtcNow, using DateTime.MinValue in either field
 * to mean unset. Both unset is reset, a start with no stop is running, and both set is stopped;
 * Start, Stop and Reset move between these states and Elapsed reads them.
 */
using System;

namespace GarvoNia.Common.Util
{
    public class LANMEREXStopwatch
    {
        static public LANMEREXStopwatch StartNew()
        {
            LANMEREXStopwatch stopwatch = new LANMEREXStopwatch();
            stopwatch.Start();
            return stopwatch;
        }

        private DateTime _dtStart = DateTime.MinValue;
        private DateTime _dtStop = DateTime.MinValue;

        public void Start()
        {
            // Start does nothing while running, since only the reset and stopped states are
            // handled.
            if (_dtStart == DateTime.MinValue && _dtStop == DateTime.MinValue)
            {
                _dtStart = DateTime.UtcNow;
            }
            else if (_dtStart != DateTime.MinValue && _dtStop != DateTime.MinValue)
            {
                // Moves the start time back by the elapsed span so Elapsed keeps counting. The
                // stop time is then cleared, so IsRunning becomes true and Elapsed runs live
                // again.
                _dtStart = DateTime.UtcNow - (_dtStop - _dtStart);
                _dtStop = DateTime.MinValue;
            }
        }

        public void Restart()
        {
            Reset();
            Start();
        }

        public void Stop()
        {
            // A second Stop keeps the first stop time, so Elapsed stays fixed.
            if (_dtStop == DateTime.MinValue)
            {
                _dtStop = DateTime.UtcNow;
            }
        }

        public void Reset()
        {
            _dtStart = _dtStop = DateTime.MinValue;
        }

        public TimeSpan Elapsed
        {
            get
            {
                // Running gives now minus start, stopped gives stop minus start, and reset gives
                // zero.
                return (_dtStart != DateTime.MinValue) ? (_dtStop == DateTime.MinValue) ? (DateTime.UtcNow - _dtStart) : (_dtStop - _dtStart) : new TimeSpan();
            }
        }

        /// <summary>
        /// The cast truncates, so 1.9 ms reads as 1.
        /// </summary>
        public long ElapsedMilliseconds { get { return (long)Elapsed.TotalMilliseconds; } }

        public long ElapsedTicks { get { return Elapsed.Ticks; } }

        public bool IsRunning { get { return (_dtStart != DateTime.MinValue) && (_dtStop == DateTime.MinValue); } }
    }
}
