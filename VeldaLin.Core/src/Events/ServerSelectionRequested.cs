/*
 * Published on an account's bus when the login server asks for a game server to be chosen.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class ServerSelectionRequested : IAppEvent
    {
    }
}
