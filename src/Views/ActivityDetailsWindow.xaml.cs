/*
 * Shows one activity log entry bound as the data context, and hides the formatted text box when
 * the entry carries structured execution data.
 */
using System.Windows;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ActivityDetailsWindow : Window
{
    public ActivityDetailsWindow(ActivityEntry entry)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        FormattedDetailsTextBox.Visibility = entry.HasStructuredExecution ? Visibility.Collapsed : Visibility.Visible;
        DataContext = entry;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
