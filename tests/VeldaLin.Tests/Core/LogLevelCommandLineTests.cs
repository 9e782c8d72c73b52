/*
 * Runs a mixed argument list through LogLevelCommandLine.TryConsume, which accepts /LogLevel with
 * its value either in the next argument or after '=', matching the name without case.
 */
using System.Collections.Generic;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class LogLevelCommandLineTests
    {
        [Fact]
        public void BothFormsSetTheLevelAndAnUnknownOrMissingNameGivesAnError()
        {
            var args = new[] { "/NoUi", "/LogLevel", "debug", "/loglevel=Warning", "/LogLevels", "/LogLevel=loud", "/LogLevel" };
            var seen = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // i is passed by ref so a two-argument form can step past its value; non-matching
                // arguments such as /NoUi and /LogLevels return false.
                if (LogLevelCommandLine.TryConsume(args, ref i, out var level, out var error))
                    seen.Add(level?.ToString() ?? error);
            }
            Assert.Equal(new[] { "DEBUG", "WARNING", "unknown log level for /LogLevel", "unknown log level for /LogLevel" }, seen);
        }
    }
}
