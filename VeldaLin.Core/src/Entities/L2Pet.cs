/*
 * A pet or summon of the account's character: SummonType is the kind the game gives it (the
 * resurrect page offers those of kind 2 as targets), DisplayName the name shown for it.
 */
namespace VeldaLin.Entities
{
    public class L2Pet : L2Entity
    {
        public int SummonType { get; set; }
        public string DisplayName { get; set; }
    }
}
