/*
 * The bodies of bot-to-bot packets: the opcode, then UTF-8 JSON (the packet viewer shows them as
 * JSON). Every body names the sending account in "Bot" (its UniqueId), so an account can tell its
 * own frames, which BroadcastHub hands back to it too, from the others'.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace VeldaLin.Network.Packets.Bot
{
    public static class BotPacket
    {
        public static Packet Create(byte opcode, IAccountContext sender, JObject body)
        {
            body["Bot"] = sender.UniqueId;
            byte[] json = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            byte[] data = new byte[json.Length + 1];
            data[0] = opcode;
            json.CopyTo(data, 1);
            return Packet.Create(data, false);
        }

        /// <summary>The JSON body of a frame; null for the account's own frames.</summary>
        public static JObject Read(byte[] frame, IAccountContext context)
        {
            JObject body = JObject.Parse(Encoding.UTF8.GetString(frame, 3, frame.Length - 3));
            return (string)body["Bot"] == context.UniqueId ? null : body;
        }
    }
}
