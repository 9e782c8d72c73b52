/*
 * A combat skill cast in turn with the others.
 */
namespace VeldaLin.Queues
{
    public class CombatSkillSimple : CombatSkill
    {
    }
}
