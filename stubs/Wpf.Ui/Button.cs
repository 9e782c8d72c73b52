/*
 * Stand-in for the WPF-UI library's Button: a plain WPF button with its usual look. The callers set
 * only what System.Windows.Controls.Button has (Content, Click, IsEnabled, ToolTip, ...).
 */
namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
    }
}
