/*
 * Tracks in-game time of day and sky state under one lock. Once SetClientTime supplies a server
 * clock, game minutes advance from that base at clockSpeed game minutes per real minute, measured
 * with a Stopwatch. Before that, time is derived from the local wall clock. EnvType reports red
 * sky while a timed red window is open, and the seal sky state otherwise.
 */
using System;
using System.Diagnostics;

namespace VeldaLin
{
    public sealed class WorldEnvironment
    {
        private readonly object gate = new object();
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private bool hasClock;
        private double baseMinutes;
        private double baseSeconds;
        private double clockSpeed = ClientSpeed;
        private int sealSky;
        /// <summary>
        /// Negative so red sky is off until StartRedSky, since elapsed seconds are never below
        /// zero.
        /// </summary>
        private double redUntilSeconds = -1;
        public const int NormalSky = 0;
        public const int DuskSky = 1;
        public const int DawnSky = 2;
        public const int RedSky = 3;
        private const double DayMinutes = 1440;
        private const double ClientSpeed = 6;

        public bool HasServerClock
        {
            get { lock (gate) return hasClock; }
        }

        public double Speed
        {
            get { lock (gate) return hasClock ? clockSpeed : ClientSpeed; }
        }

        public void SetClientTime(int minutes, int clockSpeed)
        {
            lock (gate)
            {
                // Wraps any value into 0..1439: -30 becomes 1410 and 1500 becomes 60.
                baseMinutes = ((minutes % DayMinutes) + DayMinutes) % DayMinutes;
                baseSeconds = elapsed.Elapsed.TotalSeconds;
                // A zero or negative speed falls back to 6.
                this.clockSpeed = clockSpeed > 0 ? clockSpeed : ClientSpeed;
                hasClock = true;
            }
        }

        public double GameMinutes
        {
            get
            {
                lock (gate)
                {
                    if (hasClock)
                    {
                        double minutes = baseMinutes + (elapsed.Elapsed.TotalSeconds - baseSeconds) / 60 * clockSpeed;
                        // Floored modulo keeps the result in 0..1440; for example, base 1430 after
                        // 120 real seconds at speed 6 gives 1442, which wraps to 2.
                        return minutes - Math.Floor(minutes / DayMinutes) * DayMinutes;
                    }
                }
                // Without a server clock, local seconds since midnight divided by 10 give 6 game
                // minutes per real minute; at 01:00 local time that is 360, which is 06:00.
                TimeSpan day = DateTime.Now - DateTime.Today;
                return (day.TotalSeconds / 10) % DayMinutes;
            }
        }

        public double GameHour
        {
            get { return GameMinutes / 60; }
        }

        public int SealSky
        {
            get { lock (gate) return sealSky; }
        }

        public void SetSealSky(int state)
        {
            // Only dusk or dawn is kept; any other value, RedSky included, becomes NormalSky.
            lock (gate) sealSky = state == DuskSky || state == DawnSky ? state : NormalSky;
        }

        public void StartRedSky(int seconds)
        {
            // Durations below one second become one, and each call replaces the end time, even
            // with an earlier one.
            lock (gate) redUntilSeconds = elapsed.Elapsed.TotalSeconds + Math.Max(1, seconds);
        }

        public int EnvType
        {
            get
            {
                // An open red window overrides the seal sky.
                lock (gate) return elapsed.Elapsed.TotalSeconds < redUntilSeconds ? RedSky : sealSky;
            }
        }
    }
}
