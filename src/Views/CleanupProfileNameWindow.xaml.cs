/*
 * Modal dialog that asks for a cleanup profile name. It starts with the trimmed suggestion and
 * selects all of it on load, so typing replaces it. Save refuses a blank or whitespace-only name
 * with an inline message and keeps the dialog open; otherwise it closes with DialogResult true,
 * while Cancel closes with false.
 */
using System.Windows;
using ADTermPro.Services;

namespace ADTermPro.Views
{
    public partial class CleanupProfileNameWindow : Window
    {
        public CleanupProfileNameWindow(string? initialName = null)
        {
            InitializeComponent();
            // The title-bar theme is applied on SourceInitialized because the native window handle
            // exists from that point.
            SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
            ProfileNameTextBox.Text = initialName?.Trim() ?? string.Empty;
            Loaded += (_, _) =>
            {
                ProfileNameTextBox.Focus();
                ProfileNameTextBox.SelectAll();
            };
        }

        /// <summary>
        /// The text is trimmed on every read, so callers never see leading or trailing spaces.
        /// </summary>
        public string ProfileName => ProfileNameTextBox.Text.Trim();

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                ValidationMessageText.Text = "Profile name is required.";
                ValidationMessageText.Visibility = Visibility.Visible;
                ProfileNameTextBox.Focus();
                return;
            }

            ValidationMessageText.Visibility = Visibility.Collapsed;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
