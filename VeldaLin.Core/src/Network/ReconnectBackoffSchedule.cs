/*
 * One reconnect decision of ReconnectBackoffController: the attempt number it counted, the wait
 * before that attempt and whether the wait was stretched by the rate limit.
 */
using System;

namespace VeldaLin.Network
{
    public readonly struct ReconnectBackoffSchedule
    {
        public ReconnectBackoffSchedule(int attempts, TimeSpan delay, bool rateLimited)
        {
            Attempts = attempts;
            Delay = delay;
            RateLimited = rateLimited;
        }

        public int Attempts { get; }
        public TimeSpan Delay { get; }
        public bool RateLimited { get; }
    }
}
