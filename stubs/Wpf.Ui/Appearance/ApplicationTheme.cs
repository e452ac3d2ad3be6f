// Stand-in for WPF-UI's Wpf.Ui.Appearance.ApplicationTheme: only the themes ADTermPro uses.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Dark,
    Light
}
