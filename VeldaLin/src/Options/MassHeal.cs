/*
 * Describes the mass heal page under PARTY, using the same text for name and title.
 */
namespace VeldaLin.Options
{
    public class MassHeal : SettingsTemplate
    {
        public override string Category => "PARTY";
        public override string Name => "Mass Heal";
        public override string Title => "Mass Heal";
        public override string Description => "Area heal skill when multiple party members are low.";
    }
}
