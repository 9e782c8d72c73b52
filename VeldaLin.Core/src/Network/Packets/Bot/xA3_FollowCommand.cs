/*
 * FollowCommand: another bot's character ({"Leader"}) tells the bots to follow it ("Follow":
 * true) or to stop following ("Follow": false). The leader's own account ignores it.
 */
using System;
using VeldaLin.Core.Coordinators;

namespace VeldaLin.Network.Packets.Bot
{
    public static class xA3_FollowCommand
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            var body = BotPacket.Read(frame, context);
            string leader = (string)body?["Leader"];
            if (string.IsNullOrEmpty(leader) || string.Equals(leader, context.User.Name, StringComparison.OrdinalIgnoreCase))
                return;
            if ((bool?)body["Follow"] ?? false)
                FollowModeService.Start(context, leader, true);
            else
                FollowModeService.Stop(context, true);
        }
    }
}
