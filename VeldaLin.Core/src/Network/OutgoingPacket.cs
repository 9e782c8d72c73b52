/*
 * A packet sent by this account to a server or to the other bots.
 */
namespace VeldaLin.Network
{
    public sealed class OutgoingPacket : Packet
    {
    }
}
