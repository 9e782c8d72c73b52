/*
 * FriendInvite: a character asks to become a friend; the account's FriendService holds the invite
 * until it is answered or expires.
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x49_FriendInvite
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            context.FriendService.SetPendingRequest(new PacketReader(frame, 3).ReadS());
        }
    }
}
