/*
 * Severity of a log entry. The values ascend from TRACE to FATAL, because Logger compares levels
 * as numbers: an entry passes when its value is at least the minimum level's.
 */
namespace VeldaLin
{
    public enum LogLevel
    {
        TRACE,
        DEBUG,
        INFO,
        WARNING,
        ERROR,
        FATAL
    }
}
