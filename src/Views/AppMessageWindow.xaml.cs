/*
 * A modal message window. The constructor fills in the title, header, body and button text, using
 * defaults for blank values. Once the native window exists, its title bar follows the app theme,
 * and on load its maximum size is limited to the screen work area.
 */
using System;
using System.Windows;
using ADTermPro.Services;

namespace ADTermPro.Views
{
    public partial class AppMessageWindow : Window
    {
        public AppMessageWindow(string title, string header, string message, string buttonText = "Close")
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
            Loaded += (_, _) => ConstrainToWorkArea();
            Title = string.IsNullOrWhiteSpace(title) ? "Message" : title;
            HeaderText.Text = string.IsNullOrWhiteSpace(header) ? "Message" : header;
            MessageText.Text = string.IsNullOrWhiteSpace(message) ? string.Empty : message;
            OkButton.Content = string.IsNullOrWhiteSpace(buttonText) ? "Close" : buttonText;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void ConstrainToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            // Leaves an 80-unit margin but never goes below the minimum size; for example, a
            // 1920-wide work area gives a MaxWidth of 1840.
            MaxWidth = Math.Max(MinWidth, workArea.Width - 80);
            MaxHeight = Math.Max(MinHeight, workArea.Height - 80);
        }
    }
}
