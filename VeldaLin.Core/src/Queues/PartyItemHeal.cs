/*
 * An item the bot uses by itself to heal party members.
 */
namespace VeldaLin.Queues
{
    public class PartyItemHeal : AutoItem
    {
    }
}
