/*
 * ItemAuctionInfo: the item auction's next lot, published as ItemAuctionInfo for the account's
 * auction dialog.
 */
using VeldaLin.Entities;
using VeldaLin.Events;

namespace VeldaLin.Network.Packets.Game
{
    public static class x4A_ItemAuctionInfo
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            // Q startingBid, Q startSeconds, D itemId, D enchant, S name, S icon, S description
            PacketReader reader = new PacketReader(frame, 3);
            long bid = ReadQ(reader);
            long start = ReadQ(reader);
            L2Item item = new L2Item { Id = reader.ReadD(), EnchantLvl = reader.ReadD(), Name = reader.ReadS(), IconName = reader.ReadS(), Description = reader.ReadS() };
            context.EventBus?.Publish(new ItemAuctionInfo(item, bid, start));
        }

        /// <summary>Q, an i64 little-endian, as its two D halves, low first.</summary>
        private static long ReadQ(PacketReader reader)
        {
            return (uint)reader.ReadD() | ((long)reader.ReadD() << 32);
        }
    }
}
