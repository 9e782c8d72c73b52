/*
 * One game server of the login server's server list: its id, which RequestServerLogin names, and
 * the address the client connects to for the game stage.
 */
namespace VeldaLin.Network
{
    public class GameServerEntry
    {
        public int Id { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
    }
}
