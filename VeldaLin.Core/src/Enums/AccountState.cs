/*
 * Where an account is in its lifecycle, as AccountService tracks it: Closed (not tracked), Loaded
 * (idle), Connecting, InGame, Stopping, Reconnecting (a reconnect is scheduled) and Recoverable
 * (dropped with no reconnect scheduled).
 */
namespace VeldaLin.Enums
{
    public enum AccountState
    {
        Closed,
        Loaded,
        Connecting,
        InGame,
        Stopping,
        Reconnecting,
        Recoverable
    }
}
