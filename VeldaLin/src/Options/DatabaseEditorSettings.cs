/*
 * Database page under GENERAL; the title falls back to the name, and the description is empty.
 */
namespace VeldaLin.Options
{
    public class DatabaseEditorSettings : SettingsTemplate
    {
        public override string Category => "GENERAL";
        public override string Name => "Database";
    }
}
