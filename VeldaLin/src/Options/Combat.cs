/*
 * Describes the main combat settings page under COMBAT; its name differs from its shorter title.
 */
namespace VeldaLin.Options
{
    public class Combat : SettingsTemplate
    {
        public override string Category => "COMBAT";
        public override string Name => "Combat Settings";
        public override string Title => "Combat";
        public override string Description => "Configure combat zone, behavior, consumables, and pickup.";
    }
}
