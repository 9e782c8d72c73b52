/*
 * The hex editor's theme: the project's own logic, which the packet debugger and HexEditThemeBridge
 * call; the stand-in's view (HexEditor.cs) draws with it.
 * Holds the hex editor's current colours. The application hands a full theme to Apply whenever its
 * own theme changes; until then Current is the light default.
 */
namespace VeldaLin.HexEdit.Core
{
    public static class HexEditThemeManager
    {
        public static HexEditorTheme Current { get; private set; } = new HexEditorTheme();

        /// <summary>Editors read Current when they draw, so the next refresh shows the new colours.</summary>
        public static void Apply(HexEditorTheme theme)
        {
            if (theme != null) Current = theme;
        }
    }
}
