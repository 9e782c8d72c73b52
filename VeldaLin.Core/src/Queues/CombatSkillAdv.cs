/*
 * A combat skill cast on a condition.
 */
namespace VeldaLin.Queues
{
    public class CombatSkillAdv : CombatSkill
    {
        public CombatSkillAdv()
        {
            isAdvanced = true;
        }
    }
}
