/*
 * Stand-in for the WPF-UI control library: maps its XAML namespace onto the stand-in controls, so
 * XAML that declares xmlns:ui="http://schemas.lepo.co/wpfui/2022/xaml" compiles unchanged.
 */
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]
