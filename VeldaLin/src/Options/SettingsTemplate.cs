/*
 * Base for settings page descriptions: subclasses give the category and name, the title defaults
 * to the name and the description to empty.
 */
namespace VeldaLin.Options
{
    public abstract class SettingsTemplate
    {
        public abstract string Category { get; }
        public abstract string Name { get; }
        public virtual string Title => Name;
        public virtual string Description => string.Empty;
    }
}
