/*
 * Modal prompt offering Save, Exit without saving, or Cancel. The constructor fills in a default
 * prompt and Cancel caption, trims any validation text, and binds the window to itself. Each
 * button records Choice before closing; Cancel sets DialogResult to false and the other two set it
 * true. Callers therefore read Choice to tell Save from ExitWithoutSaving.
 */
using System.Windows;

namespace ADTermPro.Views;

public partial class UnsavedChangesWindow : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the window without pressing a button reports Cancel.
    /// </summary>
    public UnsavedChangesChoice Choice { get; private set; } = UnsavedChangesChoice.Cancel;

    public UnsavedChangesWindow(
        string? promptMessage = null,
        string? validationMessage = null,
        bool isSaveAvailable = true,
        string? cancelButtonText = null)
    {
        InitializeComponent();
        // The title bar theme is applied on SourceInitialized because the native window handle
        // exists only from that point.
        SourceInitialized += (_, _) => Services.WindowThemeService.ApplyTitleBarTheme(this, Services.LocalAppSettings.GetTheme());
        PromptMessage = string.IsNullOrWhiteSpace(promptMessage)
            ? "You have unsaved termination configuration changes. Save before continuing?"
            : promptMessage;
        ValidationMessage = validationMessage?.Trim() ?? string.Empty;
        IsSaveAvailable = isSaveAvailable;
        CancelButtonText = string.IsNullOrWhiteSpace(cancelButtonText) ? "Cancel" : cancelButtonText;
        // These properties are get-only with no change notification, so they are set before
        // DataContext and the bindings read them once.
        DataContext = this;
    }

    public string PromptMessage { get; }

    public string ValidationMessage { get; }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

    public bool IsSaveAvailable { get; }

    public string CancelButtonText { get; }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.Save;
        DialogResult = true;
        Close();
    }

    private void ExitWithoutSavingButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.ExitWithoutSaving;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = UnsavedChangesChoice.Cancel;
        DialogResult = false;
        Close();
    }
}
