/*
 * Yes/no dialog for resetting the app. Cancel gives DialogResult false and Confirm gives true, and
 * the title bar takes the saved theme once the window handle exists.
 */
using System.Windows;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ConfirmResetAppWindow : Window
{
    public ConfirmResetAppWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
