/*
 * The element of a character's attack, None when it has none.
 */
namespace VeldaLin.Enums
{
    public enum L2ElementTypes
    {
        None,
        Fire,
        Water,
        Wind,
        Earth,
        Holy,
        Unholy
    }
}
