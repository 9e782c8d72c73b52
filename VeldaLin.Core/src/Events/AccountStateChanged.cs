/*
 * Published on the program's bus by AccountService for each change of an account's state.
 */
using VeldaLin.Enums;
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class AccountStateChanged : IAppEvent
    {
        public AccountStateChanged(string uniqueId, AccountState from, AccountState to)
        {
            UniqueId = uniqueId;
            From = from;
            To = to;
        }

        public string UniqueId { get; }
        public AccountState From { get; }
        public AccountState To { get; }
    }
}
