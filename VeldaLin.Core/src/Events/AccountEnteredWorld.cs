/*
 * Published on an account's bus when its character has entered the game world.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountEnteredWorld : IAppEvent
    {
    }
}
