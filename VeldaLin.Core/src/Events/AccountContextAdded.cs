/*
 * Published on the program's bus when the host has registered an account.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountContextAdded : IAppEvent
    {
        public AccountContextAdded(string uniqueId, string configPath)
        {
            UniqueId = uniqueId;
            ConfigPath = configPath;
        }

        public string UniqueId { get; }
        public string ConfigPath { get; }
    }
}
