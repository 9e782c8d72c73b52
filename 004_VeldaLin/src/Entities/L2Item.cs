/*
 * An item: of the character's or the pet's inventory, a shop or a store. IconName is the texture
 * of its icon, EnchantLvl its +N, Description the text the game gives it.
 */
namespace VeldaLin.Entities
{
    public class L2Item : L2Entity
    {
        public string IconName { get; set; }
        public int EnchantLvl { get; set; }
        public string Description { get; set; }
    }
}
