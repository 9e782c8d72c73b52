/*
 * CharCreateFail: the game server refused the new character; the account stays on the character
 * screen, and its chat says why.
 */
using VeldaLin.Enums;
using VeldaLin.Events;

namespace VeldaLin.Network.Packets.Game
{
    public static class x45_CharCreateFail
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            int reason = new PacketReader(frame, 3).ReadD();
            context.EventBus?.Publish(new ChatMessageReceived("Criacao de personagem recusada (" + reason + ").", L2ChatTypes.General, null, "Red"));
        }
    }
}
