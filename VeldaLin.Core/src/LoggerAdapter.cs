/*
 * Exposes the static Logger through the ILogger interface, so code can take a logger as a
 * dependency. Every call goes straight to the matching Logger method; the only added rule is how
 * an exception is carried below ERROR. The forwarding calls pass no caller information, so the
 * file, line and member recorded for these entries are those of the calls inside this class, not
 * of the adapter's caller.
 */
using System;

namespace VeldaLin
{
    /// <summary>
    /// <see cref="ILogger"/> → existing <see cref="Logger"/> static call (pure delegation/forwarding, zero behavior change).
    /// With an exception below ERROR, the exception message is appended to the message text.
    /// </summary>
    public sealed class LoggerAdapter : ILogger
    {
        /// <summary>Shared instance (stateless).</summary>
        public static readonly LoggerAdapter Instance = new LoggerAdapter();

        /// <summary>
        /// Private, so the shared Instance is the only one.
        /// </summary>
        private LoggerAdapter()
        {
        }

        /// <summary>Returns whether <paramref name="level"/> passes the current minimum filter. Logging code may skip construction of expensive messages.</summary>
        public bool IsEnabled(LogLevel level) => Logger.IsEnabled(level);

        /// <summary>Forwards to the matching level method; ERROR and FATAL use the exception overloads.</summary>
        public void Log(LogLevel level, string message, Exception exception = null)
        {
            // Without an exception, each level maps to its plain method. A level value outside the
            // six named cases matches nothing and logs nothing.
            if (exception == null)
            {
                switch (level)
                {
                    case LogLevel.TRACE: Logger.Trace(message); break;
                    case LogLevel.DEBUG: Logger.Debug(message); break;
                    case LogLevel.INFO: Logger.Info(message); break;
                    case LogLevel.WARNING: Logger.Warning(message); break;
                    case LogLevel.ERROR: Logger.Error(message); break;
                    case LogLevel.FATAL: Logger.Fatal(message); break;
                }
            }
            else
            {
                switch (level)
                {
                    // Below ERROR only the exception message survives, appended after a colon; the
                    // type and stack trace are lost. A null message yields text that starts with
                    // the colon.
                    case LogLevel.TRACE: Logger.Trace(message + ": " + exception.Message); break;
                    case LogLevel.DEBUG: Logger.Debug(message + ": " + exception.Message); break;
                    case LogLevel.INFO: Logger.Info(message + ": " + exception.Message); break;
                    case LogLevel.WARNING: Logger.Warning(message + ": " + exception.Message); break;
                    // ERROR and FATAL keep the exception, so the file line gets its type, stack
                    // trace and inner exception. A null message falls back to the exception's
                    // message.
                    case LogLevel.ERROR: Logger.Error(exception, message); break;
                    case LogLevel.FATAL: Logger.Fatal(exception, message); break;
                }
            }
        }

        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Trace(string message) => Logger.Trace(message);
        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Debug(string message) => Logger.Debug(message);
        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Info(string message) => Logger.Info(message);
        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Warning(string message) => Logger.Warning(message);
        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Error(string message) => Logger.Error(message);
        /// <summary>All levels — call each method overload of the Logger static method.</summary>
        public void Error(Exception exception, string message = null) => Logger.Error(exception, message);
        /// <summary>All levels — forward to the Logger static method.</summary>
        public void Fatal(string message) => Logger.Fatal(message);
        /// <summary>All levels — call each method overload of the Logger static method.</summary>
        public void Fatal(Exception exception, string message = null) => Logger.Fatal(exception, message);
    }
}
