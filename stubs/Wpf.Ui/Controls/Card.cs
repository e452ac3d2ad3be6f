// Stand-in for WPF-UI's Wpf.Ui.Controls.Card and its XAML namespace: a plain content control.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>
/// Unlike WPF-UI's Card, this stub has no Footer property.
/// </summary>
public class Card : ContentControl
{
}
