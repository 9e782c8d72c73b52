/*
 * The program's own switches on its command line: /NoUi runs it without a window, and /LogLevel x
 * (or /LogLevel=x) sets the minimum log level for this run. Switch names ignore case. Any other
 * argument is left alone; a bad log level is reported through Error.
 */
using System;

namespace VeldaLin
{
    public sealed class AppArguments
    {
        private const string NoUiSwitch = "/NoUi";

        public bool NoUi { get; private set; }

        /// <summary>Null when the command line names no valid level.</summary>
        public LogLevel? MinimumLevel { get; private set; }

        public string Error { get; private set; }

        public static AppArguments Parse(string[] args)
        {
            var parsed = new AppArguments();
            for (int i = 0; i < args.Length; i++)
            {
                if (String.Equals(args[i], NoUiSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    parsed.NoUi = true;
                }
                else if (LogLevelCommandLine.TryConsume(args, ref i, out LogLevel? level, out string error))
                {
                    parsed.MinimumLevel = level ?? parsed.MinimumLevel;
                    parsed.Error = error ?? parsed.Error;
                }
            }
            return parsed;
        }
    }
}
