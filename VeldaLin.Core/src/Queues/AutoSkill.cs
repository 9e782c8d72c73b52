/*
 * A skill the bot uses by itself, for what SkillType says. Skill links the entry to the character's
 * skill of the session, null until the skill list of a session arrives.
 */
using VeldaLin.Entities;
using VeldaLin.Enums;

namespace VeldaLin.Queues
{
    public class AutoSkill
    {
        public AutoSkillTypes SkillType { get; set; }
        public L2Skill Skill { get; set; }
    }
}
