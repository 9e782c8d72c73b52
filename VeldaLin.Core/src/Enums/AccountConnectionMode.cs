/*
 * Who holds an account's connection: Owned when the program opens its own login and game sockets,
 * Hook when a running game client does and the program only attaches to it.
 */
namespace VeldaLin.Enums
{
    public enum AccountConnectionMode
    {
        Owned,
        Hook
    }
}
