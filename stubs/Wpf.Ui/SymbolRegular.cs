/*
 * Stand-in for the WPF-UI library's SymbolRegular icon names, with only the names the callers use.
 * Each value is the Unicode code point of a standard glyph for the symbol, which SymbolIcon shows.
 */
namespace Wpf.Ui.Controls
{
    public enum SymbolRegular
    {
        Play24 = 0x25B6,
        Pause24 = 0x23F8
    }
}
