/*
 * The game packets an account sends, one method a packet.
 */
namespace VeldaLin.Network
{
    public interface INetworkSend
    {
        /// <summary>Answers a friend invite: 1 accepts, 0 declines. FriendService passes true as the flag.</summary>
        void RequestAnswerFriendInvite(int answer, bool flag);
        /// <summary>Invites a character to the party by name.</summary>
        void RequestJoinParty(string name);
    }
}
