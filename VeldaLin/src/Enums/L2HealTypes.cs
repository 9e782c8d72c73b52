/*
 * What a heal restores: HP or MP.
 */
namespace VeldaLin.Enums
{
    public enum L2HealTypes
    {
        HP,
        MP
    }
}
