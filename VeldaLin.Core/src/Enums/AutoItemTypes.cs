/*
 * On whom an auto-use item is used. Party heal items are their own kind (PartyItemHeal).
 */
namespace VeldaLin.Enums
{
    public enum AutoItemTypes
    {
        Self
    }
}
