/*
 * Published on an account's bus when the game server tells the item auction's next lot: its item,
 * starting bid (adena) and start time (Unix seconds, 0 when not scheduled).
 */
using VeldaLin.Entities;
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class ItemAuctionInfo : IAppEvent
    {
        public ItemAuctionInfo(L2Item nextItem, long nextStartingBid, long nextStartSeconds)
        {
            NextItem = nextItem;
            NextStartingBid = nextStartingBid;
            NextStartSeconds = nextStartSeconds;
        }

        public L2Item NextItem { get; }
        public long NextStartingBid { get; }
        public long NextStartSeconds { get; }
    }
}
