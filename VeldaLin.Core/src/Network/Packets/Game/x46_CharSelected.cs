/*
 * CharSelected: the character is chosen; the client enters the world.
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x46_CharSelected
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.Send.EnterWorld();
        }
    }
}
