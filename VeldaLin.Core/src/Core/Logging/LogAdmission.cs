/*
 * Decides from an entry's level and the depth of Logger's queue (8192 entries) whether the entry
 * is queued at all. As the queue fills, detail goes first: TRACE and DEBUG are refused from half
 * its capacity, INFO from three quarters, while WARNING and above are always admitted, so the
 * queue bound alone limits them. Refused entries are counted in Logger's overflow notice.
 */
namespace VeldaLin.Core.Logging
{
    public static class LogAdmission
    {
        private const int DetailLimit = 4096;
        private const int InfoLimit = 6144;

        public static bool Accepts(LogLevel level, int queueDepth)
        {
            if (level >= LogLevel.WARNING)
                return true;
            return queueDepth < (level == LogLevel.INFO ? InfoLimit : DetailLimit);
        }
    }
}
