/*
 * The combat state of one account that the session code reads and resets: the current target and
 * the next one, and the character's skills linked to the combat skill list. There is no combat
 * engine behind it here.
 */
using VeldaLin.Entities;

namespace VeldaLin
{
    public class CombatState
    {
        public L2Entity Target { get; set; }
        public L2Entity NextTarget { get; set; }
        public SafeList<L2Skill> Skills { get; } = new SafeList<L2Skill>();

        public void ResetBothTargets()
        {
            Target = null;
            NextTarget = null;
        }

        public void UnlinkCombatSkills()
        {
            Skills.ClearSafe();
        }
    }
}
