/*
 * Stand-in for the WPF-UI library's SymbolIcon: a text block that shows the glyph of its Symbol
 * (see SymbolRegular) in a standard symbol font.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
            nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Play24, (d, e) => ((SymbolIcon)d).Text = char.ConvertFromUtf32((int)e.NewValue)));

        public SymbolIcon()
        {
            FontFamily = new FontFamily("Segoe UI Symbol");
            Text = char.ConvertFromUtf32((int)Symbol);
        }

        public SymbolRegular Symbol
        {
            get { return (SymbolRegular)GetValue(SymbolProperty); }
            set { SetValue(SymbolProperty, value); }
        }
    }
}
