/*
 * Recognizes one log-level option while a program walks its own argument array, in either a
 * separate-value or an equals form, and matches the level name against the LogLevel enum.
 * TryConsume reports whether the token was the option and, separately, either the parsed level or
 * an error text, leaving the caller to apply or report it.
 */
using System;

namespace VeldaLin
{
    /// <summary>Arg-scanner hook for the value-bearing <c>/LogLevel &lt;level&gt;</c> / <c>/LogLevel=&lt;level&gt;</c> option
    /// for programs that scan their own argument arrays. The caller applies the result, e.g. to
    /// <see cref="Logger.MinimumLevelOverride"/>.</summary>
    public static class LogLevelCommandLine
    {
        /// <summary>
        /// Matched without regard to case, so /loglevel and /LOGLEVEL also work.
        /// </summary>
        private const string Name = "/LogLevel";

        /// <summary>
        /// Recognizes <c>/LogLevel X</c> and <c>/LogLevel=X</c>. <paramref name="index"/> is the loop index of the
        /// scanning program: the two-token form advances it past the value so the value token is not re-scanned. Returns <c>false</c>
        /// for any other arg. <paramref name="level"/> is non-null on a valid value; <paramref name="error"/> is non-null on a bad
        /// value (unknown/missing) — the caller reports it.
        /// </summary>
        public static bool TryConsume(string[] args, ref int index, out LogLevel? level, out string error)
        {
            // Outputs start cleared, so a false return leaves both null.
            level = null;
            error = null;
            // index must point inside args; it is not range-checked here.
            string token = args[index];
            bool twoToken = String.Equals(token, Name, StringComparison.OrdinalIgnoreCase);
            // Tokens that merely start with the name, such as /LogLevels, are not taken.
            if (!twoToken && !token.StartsWith(Name + "=", StringComparison.OrdinalIgnoreCase))
                return false;
            // The two-token form takes the next argument, or null when the option is last. The
            // equals form takes everything after the ten characters of /LogLevel=, so
            // /LogLevel=debug gives debug and /LogLevel= gives an empty string.
            string value = twoToken ? (index + 1 < args.Length ? args[index + 1] : null) : token.Substring(Name.Length + 1);
            if (TryParseName(value, out var parsed))
            {
                level = parsed;
                // Only a valid two-token value is skipped. On an error the index stays put, so the
                // caller's loop scans the next token itself. Example: at index 2 in /LogLevel
                // warning, index becomes 3 and level is WARNING.
                if (twoToken)
                    index += 1;
                return true;
            }
            // Returning true with an error means the option was seen but its value was missing or
            // unknown.
            error = "unknown log level for " + Name;
            return true;
        }

        /// <summary>Case-insensitive parser for the level names as returned by <see cref="Enum.ToString()"/>.
        /// Yields <see cref="LogLevel.TRACE"/> and <c>false</c> when no name matches.</summary>
        public static bool TryParseName(string value, out LogLevel level)
        {
            // Compares the value with each enum name, ignoring case; null or empty input matches
            // nothing.
            foreach (LogLevel candidate in Enum.GetValues(typeof(LogLevel)))
            {
                if (String.Equals(value, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    level = candidate;
                    return true;
                }
            }
            // TRACE is only a placeholder; callers must check the return value.
            level = LogLevel.TRACE;
            return false;
        }
    }
}
