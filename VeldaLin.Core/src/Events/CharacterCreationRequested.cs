/*
 * Published on an account's bus when the account has no character and one must be created.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class CharacterCreationRequested : IAppEvent
    {
    }
}
