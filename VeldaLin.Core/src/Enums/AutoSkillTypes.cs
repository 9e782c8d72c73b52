/*
 * What an auto-use skill is for; the settings pages list each kind on its own.
 */
namespace VeldaLin.Enums
{
    public enum AutoSkillTypes
    {
        Self,
        SelfBuff,
        PartyMemberHeal,
        PartyBuff,
        PartyMassHeal,
        PetBuff
    }
}
