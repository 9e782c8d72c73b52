/*
 * Describes the Inventory page under GENERAL; with no override, its title is the name.
 */
namespace VeldaLin.Options
{
    public class ItemsSettings : SettingsTemplate
    {
        public override string Category => "GENERAL";
        public override string Name => "Inventory";
        public override string Description => "Automatically crystallize or destroy configured inventory items.";
    }
}
