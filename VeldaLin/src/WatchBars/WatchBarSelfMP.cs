/*
 * The toolbar bar of the account's character: its MP.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSelfMP : WatchBar
    {
        public WatchBarSelfMP()
        {
        }

        public WatchBarSelfMP(IAccountContext context) : base(context)
        {
        }
    }
}
