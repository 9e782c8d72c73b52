/*
 * BotObject: another bot's character ({"Name", "ObjectId", "ClassId", "Level"}), remembered in
 * BotsList by name. Send answers RequestFullInfo with this account's character.
 */
using Newtonsoft.Json.Linq;
using VeldaLin.Entities;

namespace VeldaLin.Network.Packets.Bot
{
    public static class xA2_BotObject
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            var body = BotPacket.Read(frame, context);
            string name = (string)body?["Name"];
            if (string.IsNullOrEmpty(name) || context.BotsList.ContainsName(name))
                return;
            context.BotsList.AddSafe(new L2Entity { Id = (int?)body["ObjectId"] ?? 0, Name = name });
        }

        public static void Send(IAccountContext context)
        {
            context.Connection.SendBroadcast(BotPacket.Create(0xA2, context, new JObject
            {
                ["Name"] = context.User.Name,
                ["ObjectId"] = context.User.objId,
                ["ClassId"] = context.User.ClassId,
                ["Level"] = context.User.Level
            }));
        }
    }
}
