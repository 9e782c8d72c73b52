/*
 * An account's pet: currentSkill is the skill or item that summons it (the account option
 * CbAutoSummonSelectedItem). SummonPet marks that summon as due; the skill and item use that would
 * carry it out is not part of Core.
 */
using VeldaLin.Entities;

namespace VeldaLin
{
    public class PetState
    {
        public L2Entity currentSkill { get; set; }
        public L2Entity PendingSummon { get; set; }

        public void SummonPet()
        {
            if (currentSkill != null)
                PendingSummon = currentSkill;
        }
    }
}
