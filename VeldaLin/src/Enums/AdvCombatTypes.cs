/*
 * The condition of an advanced combat skill: an aura effect (AdvCombatValue is its skill's id), or
 * any other condition.
 */
namespace VeldaLin.Enums
{
    public enum AdvCombatTypes
    {
        Others,
        AuraEffect
    }
}
