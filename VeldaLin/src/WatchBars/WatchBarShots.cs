/*
 * The toolbar bar of the account's character: its shots (L2ShotsTypes).
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarShots : WatchBar
    {
        public WatchBarShots()
        {
        }

        public WatchBarShots(IAccountContext context) : base(context)
        {
        }
    }
}
