/*
 * The friend requests of the session (the requesters' names). ClearAllSafe drops them all when a
 * session starts or ends.
 */
namespace VeldaLin
{
    public class FriendRequestList : SafeList<string>
    {
        public void ClearAllSafe()
        {
            ClearSafe();
        }
    }
}
