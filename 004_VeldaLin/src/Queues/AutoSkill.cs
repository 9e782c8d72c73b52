/*
 * A skill the bot uses by itself. Skill links the entry to the character's skill of the session,
 * null until the skill list of a session arrives.
 */
using VeldaLin.Entities;

namespace VeldaLin.Queues
{
    public class AutoSkill
    {
        public L2Skill Skill { get; set; }
    }
}
