/*
 * Which shots an account has the game use by itself once it enters the world: every kind of
 * L2ShotsTypes of which the inventory holds the item. Shots are active when there is at least one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VeldaLin.Enums;

namespace VeldaLin.Core.Coordinators
{
    public static class AutoShotSelector
    {
        public static bool IsShotsActive(IAccountContext context)
        {
            return GetEffectiveShots(context).Any();
        }

        public static IEnumerable<L2ShotsTypes> GetEffectiveShots(IAccountContext context)
        {
            return Enum.GetValues<L2ShotsTypes>()
                .Where(shot => context.Inventory.Any(item => item.Id == (int)shot))
                .ToList();
        }
    }
}
