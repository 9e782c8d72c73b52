/*
 * Skills the program carries out itself in place of the game's: TryHandleOutgoing takes a
 * game-stage packet before it is queued and returns true when it handled it, so it is not sent.
 */
namespace VeldaLin.Network
{
    public interface ISyntheticSkills
    {
        bool TryHandleOutgoing(Packet packet);
    }
}
