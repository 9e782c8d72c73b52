/*
 * Describes the resurrect targets page under PARTY; with no override, its title is the name.
 */
namespace VeldaLin.Options
{
    public class ResurrectSettings : SettingsTemplate
    {
        public override string Category => "PARTY";
        public override string Name => "Resurrect";
        public override string Description => "Characters and summons to resurrect.";
    }
}
