/*
 * The skills that summon a servitor, valued as their skill ids; the auto-summon picker offers only
 * these. The ids come with the game's skill data, which is not in the repository, so none is
 * listed and the picker offers no skill.
 */
namespace VeldaLin.Enums
{
    public enum SummonSkills
    {
    }
}
