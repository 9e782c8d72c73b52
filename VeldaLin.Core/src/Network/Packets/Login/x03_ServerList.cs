/*
 * ServerList: the game servers, kept in ServersList. The account goes on with the server its
 * options name (ServerId) or, when they name none, with the only one; otherwise a person must
 * choose (ServerSelectionRequested).
 */
using VeldaLin.Events;

namespace VeldaLin.Network.Packets.Login
{
    public static class x03_ServerList
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            PacketReader reader = new PacketReader(frame, 3);
            int count = reader.ReadC();
            context.ServersList.ClearSafe();
            GameServerEntry chosen = null;
            for (int i = 0; i < count; i++)
            {
                GameServerEntry server = new GameServerEntry { Id = reader.ReadC(), IP = reader.ReadS(), Port = reader.ReadD() };
                context.ServersList.AddSafe(server);
                if (server.Id == context.options.ServerId || (context.options.ServerId == 0 && count == 1))
                    chosen = server;
            }

            if (chosen == null)
            {
                context.EventBus?.Publish(new ServerSelectionRequested());
                return;
            }
            context.options.SelectedServer = chosen;
            context.Send.RequestServerLogin(chosen.Id);
        }
    }
}
