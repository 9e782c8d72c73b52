/*
 * The toolbar bar of a macro of the character, by its id.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarMacro : WatchBar
    {
        public WatchBarMacro()
        {
        }

        public WatchBarMacro(IAccountContext context) : base(context)
        {
        }

        public int MacroId { get; set; }
    }
}
