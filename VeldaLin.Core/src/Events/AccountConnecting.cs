/*
 * Published on an account's bus when a connection stage starts (for example "Login Server").
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountConnecting : IAppEvent
    {
        public AccountConnecting(string user, string stage)
        {
            User = user;
            Stage = stage;
        }

        public string User { get; }
        public string Stage { get; }
    }
}
