/*
 * Code-behind for the settings page. It creates a settings view model, makes it the data context,
 * and forwards each button click to an awaited view-model method. File and folder pickers or
 * confirmation dialogs come first for the actions that need a path or the user's consent. Browse
 * buttons only set a view-model property, and a separate save button stores the value. Navigation
 * code calls ConfirmNavigateAway, which commits focused edits, checks the view model's dirty flag
 * and asks whether to save, discard or stay.
 */
using ADTermPro.Services;
using ADTermPro.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADTermPro.Views;

public partial class SettingsPage : Page
{
    private readonly SettingsViewModel _viewModel;

    public SettingsPage()
    {
        InitializeComponent();
        // The page owns this view model: it is created here and disposed in the Unloaded handler.
        _viewModel = new SettingsViewModel();
        DataContext = _viewModel;
        Loaded += SettingsPage_Loaded;
        Unloaded += SettingsPage_Unloaded;
    }

    /// <summary>First-run walkthrough anchor: Settings > Domain Settings.</summary>
    public FrameworkElement DomainSettingsWalkthroughAnchor => DomainSettingsAnchor;

    private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        // The handler detaches itself first, so a later Unloaded event does not call Dispose a
        // second time.
        Unloaded -= SettingsPage_Unloaded;
        _viewModel.Dispose();
    }

    private async void SaveDomainButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveDomainAsync();
    }

    private async void RetryDirectoryConnectionButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.RetryDirectoryConnectionAsync();
    }

    private async void SaveExecutionModeButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveExecutionModeAsync();
    }

    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.InstallLicenseAsync();
    }

    private async void SaveSharedLicensePathButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveSharedLicensePathAsync();
    }

    private async void SaveProfileStorageButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.SaveProfileStorageLocationAsync();
    }

    private async void ResetProfileStorageButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.ResetProfileStorageLocationAsync();
    }

    private void BrowseSharedLicensePathButton_Click(object sender, RoutedEventArgs e)
    {
        // FilterIndex is one-based, so the dialog opens on the all-files filter, and
        // CheckFileExists rejects a typed name of a file that does not exist.
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Select Shared License File",
            Filter = "All files (*.*)|*.*|JSON files (*.json)|*.json|ADTermPro shared license (license.json)|license.json",
            FilterIndex = 1,
            DefaultExt = ".json",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns false or null on cancel, and both leave the current path unchanged.
        if (d.ShowDialog() != true)
        {
            return;
        }

        // Only the bound property changes here; the path is persisted by
        // SaveSharedLicensePathButton_Click.
        _viewModel.SharedLicensePath = d.FileName;
    }

    private void BrowseProfileStorageButton_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Profile Storage Folder"
        };

        if (d.ShowDialog() != true)
        {
            return;
        }

        // As with the license path, this only fills the field, and SaveProfileStorageButton_Click
        // stores it.
        _viewModel.ProfileStorageFolder = d.FolderName;
    }

    private async void ExportProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Export Destination Folder"
        };

        if (d.ShowDialog() != true)
        {
            return;
        }

        await _viewModel.ExportProfilesAsync(d.FolderName);
    }

    private async void ImportProfilesButton_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select Folder to Import Profiles From"
        };

        if (d.ShowDialog() != true)
        {
            return;
        }

        // The import needs both a chosen folder and an explicit Yes; choosing No or closing the
        // box stops before the view model is called.
        if (MessageBox.Show(
            "Importing profiles will replace the current active Termination Profiles and Cleanup Profiles in this storage location. Continue?",
            "Import Profiles",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await _viewModel.ImportProfilesAsync(d.FolderName);
    }

    private async void RemoveLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.RemoveInstalledLicenseAsync();
    }

    private async void ResetAppButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // Without a host window there is no owner for the confirmation dialog, so the reset is not
        // offered at all.
        if (owner is null)
        {
            return;
        }

        if (new ConfirmResetAppWindow { Owner = owner }.ShowDialog() != true)
        {
            return;
        }

        await _viewModel.ResetAppAsync();
    }

    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        PageScrollResetHelper.ResetOnNextLayout(this);
    }

    public bool ConfirmNavigateAway()
    {
        // This runs before IsDirty is read, so an edit still sitting in a focused text box is
        // counted.
        CommitPendingEditorChanges();

        if (!_viewModel.IsDirty)
        {
            return true;
        }

        var owner = Window.GetWindow(this);
        if (owner is null)
        {
            // Returning false keeps the user on the page when no window can host the prompt.
            return false;
        }

        var dialog = new UnsavedChangesWindow { Owner = owner };
        dialog.ShowDialog();

        // Save lets the user leave only if ConfirmSavePendingChanges returns true, and any other
        // choice, such as closing the dialog, cancels navigation.
        return dialog.Choice switch
        {
            UnsavedChangesChoice.Save => _viewModel.ConfirmSavePendingChanges(),
            UnsavedChangesChoice.ExitWithoutSaving => true,
            _ => false
        };
    }

    private static void CommitPendingEditorChanges()
    {
        // Taking focus away lets bindings that update on lost focus, the default for TextBox.Text,
        // write their pending text to the view model.
        Keyboard.ClearFocus();
    }
}
