/*
 * The items that summon a servitor, valued as their item ids; the auto-summon picker offers only
 * these. The ids come with the game's item data, which is not in the repository, so none is listed
 * and the picker offers no item.
 */
namespace VeldaLin.Enums
{
    public enum SummonItems
    {
    }
}
