/*
 * The toolbar bar of the account's character: the weight it carries.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSelfLoad : WatchBar
    {
        public WatchBarSelfLoad()
        {
        }

        public WatchBarSelfLoad(IAccountContext context) : base(context)
        {
        }
    }
}
