/*
 * Whom a buff skill can be cast on: anyone, or only the caster.
 */
namespace VeldaLin.Enums
{
    public enum SkillBuffScope
    {
        Any,
        Self
    }
}
