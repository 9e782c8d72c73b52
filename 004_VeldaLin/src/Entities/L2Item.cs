/*
 * An item: of the character's or the pet's inventory, a shop or a store.
 */
namespace VeldaLin.Entities
{
    public class L2Item : L2Entity
    {
    }
}
