/*
 * The credentials of one login attempt, kept once the login socket is connected, and the play key
 * the login server hands out with PlayOk, which the client passes on to the game server in
 * AuthLogin.
 */
namespace VeldaLin.Network
{
    public class Session
    {
        public string username;
        public string password;
        public int playKey;
    }
}
