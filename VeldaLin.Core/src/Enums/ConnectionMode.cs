/*
 * How an account is set to log in (an account option): OOG out of game, with the program's own
 * sockets, or IG in game, through the game client hook.
 */
namespace VeldaLin.Enums
{
    public enum ConnectionMode
    {
        OOG,
        IG
    }
}
