/*
 * Modal confirmation shown before a bulk live termination. It exposes the two counts it receives
 * as read-only properties and binds them by setting DataContext to itself. Confirm closes with
 * DialogResult true and Cancel with false, and the title bar takes the saved theme once the window
 * handle exists.
 */
using System.Windows;
using ADTermPro.Services;

namespace ADTermPro.Views
{
    public partial class ConfirmBulkLiveTerminationWindow : Window
    {
        public ConfirmBulkLiveTerminationWindow(int executableRowCount, int profileGroupCount)
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());

            ExecutableRowCount = executableRowCount;
            ProfileGroupCount = profileGroupCount;
            DataContext = this;
        }

        public int ExecutableRowCount { get; }

        public int ProfileGroupCount { get; }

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
}
