/*
 * The toolbar bar of the account's character: its CP.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSelfCP : WatchBar
    {
        public WatchBarSelfCP()
        {
        }

        public WatchBarSelfCP(IAccountContext context) : base(context)
        {
        }
    }
}
