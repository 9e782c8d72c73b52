/*
 * The toolbar bar of an item of the inventory (its count), by its id.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarInventoryItem : WatchBar
    {
        public WatchBarInventoryItem()
        {
        }

        public WatchBarInventoryItem(IAccountContext context) : base(context)
        {
        }

        public int ItemId { get; set; }
    }
}
