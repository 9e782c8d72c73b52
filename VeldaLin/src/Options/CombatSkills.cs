/*
 * Describes the combat actions page under COMBAT, using the same text for name and title.
 */
namespace VeldaLin.Options
{
    public class CombatSkills : SettingsTemplate
    {
        public override string Category => "COMBAT";
        public override string Name => "Combat Actions";
        public override string Title => "Combat Actions";
        public override string Description => "Skills and items to use against combat targets.";
    }
}
