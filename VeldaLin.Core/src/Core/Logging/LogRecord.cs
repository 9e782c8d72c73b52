/*
 * One written log entry as Logger hands it to its structured subscribers: when, at what level,
 * for which account scope (null outside any scope), and the redacted message line.
 */
using System;

namespace VeldaLin.Core.Logging
{
    public sealed class LogRecord
    {
        public LogRecord(DateTimeOffset time, LogLevel level, string account, string message)
        {
            Time = time;
            Level = level;
            Account = account;
            Message = message;
        }

        public DateTimeOffset Time { get; }
        public LogLevel Level { get; }
        public string Account { get; }
        public string Message { get; }
    }
}
