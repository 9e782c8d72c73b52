/*
 * Published on the program's bus when the host has released an account.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountContextRemoved : IAppEvent
    {
        public AccountContextRemoved(string uniqueId, string configPath)
        {
            UniqueId = uniqueId;
            ConfigPath = configPath;
        }

        public string UniqueId { get; }
        public string ConfigPath { get; }
    }
}
