/*
 * Where the account fights: nowhere set, or the custom zone drawn for it (OptionModel.CustomCombatZone).
 */
namespace VeldaLin.Enums
{
    public enum CombatZoneTypes
    {
        None,
        Custom
    }
}
