/*
 * An item: of the character's or the pet's inventory, a shop or a store. IsEquiped, EnchantLvl and
 * AugmentBonus keep worn, enchanted and augmented gear out of the pickers of usable items.
 * IconName is the texture of its icon, Description the text the game gives it.
 */
namespace VeldaLin.Entities
{
    public class L2Item : L2Entity
    {
        public bool IsEquiped { get; set; }
        public int EnchantLvl { get; set; }
        public int AugmentBonus { get; set; }
        public string IconName { get; set; }
        public string Description { get; set; }
    }
}
