/*
 * A packet received from a server or from another bot.
 */
namespace VeldaLin.Network
{
    public sealed class IncomingPacket : Packet
    {
    }
}
