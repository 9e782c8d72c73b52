/*
 * Published on an account's bus when its socket connects (with the stage, for example "Login
 * Server") or is torn down (not connected, no stage).
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class ConnectionStateChanged : IAppEvent
    {
        public ConnectionStateChanged(bool connected, string stage)
        {
            Connected = connected;
            Stage = stage;
        }

        public bool Connected { get; }
        public string Stage { get; }
    }
}
