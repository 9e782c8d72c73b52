/*
 * An account's friend list service (FriendService) by its contract name. No caller uses a member
 * through it yet.
 */
namespace VeldaLin
{
    public interface IFriendService
    {
    }
}
