/*
 * The toolbar bar of a skill of the character, by its id.
 */
namespace VeldaLin.WatchBars
{
    public class WatchBarSkill : WatchBar
    {
        public WatchBarSkill()
        {
        }

        public WatchBarSkill(IAccountContext context) : base(context)
        {
        }

        public int SkillId { get; set; }
    }
}
