/*
 * The shots an account can have the game use by itself. The value is the shot's item id, which
 * RequestAutoSoulShot sends.
 */
namespace VeldaLin.Enums
{
    public enum L2ShotsTypes
    {
        Soulshot = 1835,
        Spiritshot = 2509,
        BlessedSpiritshot = 3947
    }
}
