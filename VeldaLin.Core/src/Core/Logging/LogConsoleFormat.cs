/*
 * How Logger writes entries to the console: coloured human-readable lines, or one JSON object per
 * entry for a structured capture.
 */
namespace VeldaLin.Core.Logging
{
    public enum LogConsoleFormat
    {
        Human,
        Json
    }
}
