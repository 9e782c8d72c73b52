/*
 * The toolbar bar of the account's character: its HP.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSelfHP : WatchBar
    {
        public WatchBarSelfHP()
        {
        }

        public WatchBarSelfHP(IAccountContext context) : base(context)
        {
        }
    }
}
