/*
 * An account's friend list service (FriendService) by its contract name: the game packets hand it
 * a friend invite, and the interface answers it.
 */
namespace VeldaLin
{
    public interface IFriendService
    {
        void SetPendingRequest(string name);
        bool Answer(string expectedRequester, bool accept);
    }
}
