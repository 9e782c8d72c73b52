/*
 * Published on an account's bus when the game server sends the character list to choose from.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class CharacterSelectionReceived : IAppEvent
    {
    }
}
