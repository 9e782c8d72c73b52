/*
 * Published on an account's bus after its config file was loaded: the login name read and whether the load succeeded.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountConfigLoaded : IAppEvent
    {
        public AccountConfigLoaded(string path, string loginName, bool loaded)
        {
            Path = path;
            LoginName = loginName;
            Loaded = loaded;
        }

        public string Path { get; }
        public string LoginName { get; }
        public bool Loaded { get; }
    }
}
