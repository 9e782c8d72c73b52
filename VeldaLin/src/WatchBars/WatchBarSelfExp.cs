/*
 * The toolbar bar of the account's character: its experience.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSelfExp : WatchBar
    {
        public WatchBarSelfExp()
        {
        }

        public WatchBarSelfExp(IAccountContext context) : base(context)
        {
        }
    }
}
