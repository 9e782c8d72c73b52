/*
 * Published on an account's bus when its session has ended, by a manual logout or a drop.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountLoggedOut : IAppEvent
    {
    }
}
