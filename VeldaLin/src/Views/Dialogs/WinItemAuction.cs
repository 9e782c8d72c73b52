/*
 * What the item auction's dialogs show of an item: its name with its +N, and its description. The
 * auction's main window is not in this program; WinItemAuctionNext shows the next lot.
 */
using VeldaLin.Entities;

namespace VeldaLin.Views.Dialogs
{
    public static class WinItemAuction
    {
        /// <summary>"+3 Sword" for an item enchanted to 3, else the name; "Item 57" when it has none.</summary>
        public static string DisplayName(L2Item item)
        {
            string name = string.IsNullOrEmpty(item.Name) ? "Item " + item.Id : item.Name;
            return item.EnchantLvl > 0 ? "+" + item.EnchantLvl + " " + name : name;
        }

        public static string Description(L2Item item)
        {
            return item.Description ?? string.Empty;
        }
    }
}
