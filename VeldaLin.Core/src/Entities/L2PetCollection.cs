/*
 * The account's pets and summons (AccountRuntime.PetList), also searched by the name shown for
 * them, ignoring case as names in the game do.
 */
using System;

namespace VeldaLin.Entities
{
    public class L2PetCollection : L2EntityCollection<L2Pet>
    {
        public bool ContainsDisplayName(string name)
        {
            foreach (L2Pet pet in this)
            {
                if (string.Equals(pet.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
