/*
 * Stand-in for the WPF-UI library's FluentWindow: a plain WPF window with its standard frame. The
 * callers use only what Window has.
 */
using System.Windows;

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
    }
}
