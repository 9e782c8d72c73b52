/*
 * Published on an account's bus just before its config file is loaded.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountConfigLoading : IAppEvent
    {
        public AccountConfigLoading(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
