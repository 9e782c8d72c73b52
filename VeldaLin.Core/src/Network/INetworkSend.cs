/*
 * The game packets an account sends, one method a packet, in the order of the login sequence
 * (see Opcodes) and then the in-world requests.
 */
namespace VeldaLin.Network
{
    public interface INetworkSend
    {
        void RequestAuthLogin(string username, string password);
        void RequestServerList();
        void RequestServerLogin(int serverId);
        /// <summary>The first packet on the game socket: the protocol version and guard of the account's ProtocolProfile.</summary>
        void ProtocolVersion();
        void AuthLogin(string username, int playKey);
        void NewCharacter();
        void CharacterCreate(string name, int race, int classId, int sex, int intel, int str, int con, int men, int dex, int wit, int hairStyle, int hairColor, int face);
        /// <summary>Picks the character at this place of the character list.</summary>
        void CharacterSelect(int slot);
        void EnterWorld();
        /// <summary>Answers a friend invite: 1 accepts, 0 declines. FriendService passes true as the flag.</summary>
        void RequestAnswerFriendInvite(int answer, bool flag);
        /// <summary>Turns the automatic use of a shot item on (1) or off (0).</summary>
        void RequestAutoSoulShot(int itemId, int on);
        /// <summary>Invites a character to the party by name.</summary>
        void RequestJoinParty(string name);
    }
}
