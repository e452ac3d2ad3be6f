/*
 * Asks whether to delete a named custom termination profile. Cancel returns false and Delete
 * returns true through DialogResult after ShowDialog, and the title bar follows the saved theme.
 */
using System.Windows;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ConfirmDeleteTerminationProfileWindow : Window
{
    public ConfirmDeleteTerminationProfileWindow(string profileName)
    {
        InitializeComponent();
        // The name is inserted verbatim between quotes, so a null name shows as "". The message is
        // set before DataContext, so the binding reads the final text.
        ConfirmationMessage = $"Delete the custom termination profile \"{profileName}\"? This cannot be undone.";
        DataContext = this;
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
    }

    public string ConfirmationMessage { get; }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
