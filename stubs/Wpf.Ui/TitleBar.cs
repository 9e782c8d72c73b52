/*
 * Stand-in for the WPF-UI library's TitleBar: shows its Title as text at the top of a window's
 * content. The window keeps its own frame, so this adds no caption buttons or dragging.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class TitleBar : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }
    }
}
