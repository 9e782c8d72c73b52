/*
 * A logger taken as a dependency. LoggerAdapter implements it over the static Logger.
 */
using System;

namespace VeldaLin
{
    public interface ILogger
    {
        bool IsEnabled(LogLevel level);
        void Log(LogLevel level, string message, Exception exception = null);
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void Error(Exception exception, string message = null);
        void Fatal(string message);
        void Fatal(Exception exception, string message = null);
    }
}
