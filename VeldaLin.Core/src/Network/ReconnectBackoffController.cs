/*
 * Reconnect timing of one account. Each Schedule counts an attempt and doubles the wait: the
 * base delay for attempt 1, twice it for attempt 2 and so on, capped at maxDelay (but never
 * below the base), plus offset (0..1) times the base delay, the per-account jitter Connect
 * passes. Reset (a manual login, the game-server connect, entering the world) sets the count
 * back to 0. The rate limit is counted apart from that: when rateLimitAttempts attempts were
 * already scheduled within rateLimitWindow, even across Resets (a connection that keeps dropping
 * right after entering the world), the wait is stretched until the oldest of them leaves the
 * window and the schedule is marked RateLimited.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin.Network
{
    public class ReconnectBackoffController
    {
        private static readonly TimeSpan DefaultRateLimitWindow = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan DefaultMaxDelay = TimeSpan.FromMinutes(5);

        private readonly object _sync = new object();
        private readonly int _rateLimitAttempts;
        private readonly TimeSpan _rateLimitWindow;
        private readonly TimeSpan _maxDelay;
        private readonly Queue<DateTimeOffset> _recentAttempts = new Queue<DateTimeOffset>();
        private int _attempts;
        private DateTimeOffset? _nextAttemptAt;

        /// <param name="rateLimitAttempts">Attempts allowed within the window; 0 or less turns the rate limit off.</param>
        /// <param name="rateLimitWindow">null for 10 minutes.</param>
        /// <param name="maxDelay">Cap of the doubled delay; null for 5 minutes.</param>
        public ReconnectBackoffController(int rateLimitAttempts, TimeSpan? rateLimitWindow, TimeSpan? maxDelay)
        {
            _rateLimitAttempts = rateLimitAttempts;
            _rateLimitWindow = rateLimitWindow ?? DefaultRateLimitWindow;
            _maxDelay = maxDelay ?? DefaultMaxDelay;
        }

        public int Attempts
        {
            get { lock (_sync) { return _attempts; } }
        }

        public DateTimeOffset? NextAttemptAt
        {
            get { lock (_sync) { return _nextAttemptAt; } }
        }

        public void Reset()
        {
            lock (_sync)
            {
                _attempts = 0;
                _nextAttemptAt = null;
            }
        }

        public ReconnectBackoffSchedule Schedule(TimeSpan baseDelay, DateTimeOffset now, double offset)
        {
            lock (_sync)
            {
                _attempts++;

                TimeSpan cap = _maxDelay > baseDelay ? _maxDelay : baseDelay;
                double grown = baseDelay.TotalMilliseconds * Math.Pow(2, Math.Min(_attempts - 1, 30));
                double jitter = baseDelay.TotalMilliseconds * Math.Clamp(offset, 0d, 1d);
                TimeSpan delay = TimeSpan.FromMilliseconds(Math.Min(grown, cap.TotalMilliseconds) + jitter);

                while (_recentAttempts.Count > 0 && _recentAttempts.Peek() <= now - _rateLimitWindow)
                {
                    _recentAttempts.Dequeue();
                }

                bool rateLimited = _rateLimitAttempts > 0 && _recentAttempts.Count >= _rateLimitAttempts;
                if (rateLimited)
                {
                    TimeSpan untilFree = _recentAttempts.Peek() + _rateLimitWindow - now;
                    if (untilFree > delay)
                    {
                        delay = untilFree;
                    }
                }

                _nextAttemptAt = now + delay;
                _recentAttempts.Enqueue(_nextAttemptAt.Value);
                return new ReconnectBackoffSchedule(_attempts, delay, rateLimited);
            }
        }
    }
}
