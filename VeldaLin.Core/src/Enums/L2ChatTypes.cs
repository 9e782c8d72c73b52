/*
 * The channel a chat line belongs to: General for what the game and the connection say to the
 * player, SysLog for the program's own system lines.
 */
namespace VeldaLin.Enums
{
    public enum L2ChatTypes
    {
        General,
        SysLog
    }
}
