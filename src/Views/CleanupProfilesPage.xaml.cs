/*
 * Code-behind for the cleanup profiles page, which forwards button actions to
 * CleanupProfilesViewModel and adds dialogs around them. Any action that would replace the edited
 * profile (switching profiles, New, Import, navigating away) first commits the focused editor and,
 * if the view model is dirty, shows an unsaved-changes prompt whose choice is Save, discard, or
 * cancel. A set of boolean flags keeps the selector's SelectionChanged from reacting to its own
 * programmatic changes, and keeps a second prompt or save from starting while one is running. The
 * page also restricts the threshold box to digits and maps wheel scrolling onto an open combo box
 * dropdown.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ADTermPro.Services;
using ADTermPro.ViewModels;

namespace ADTermPro.Views
{
    public partial class CleanupProfilesPage : Page
    {
        /// <summary>
        /// The + needs at least one digit, so an empty string does not match.
        /// </summary>
        private static readonly Regex DigitsOnlyRegex = new("^[0-9]+$", RegexOptions.Compiled);
        private readonly CleanupProfilesViewModel _viewModel = new();
        /// <summary>
        /// Set while the code itself assigns ProfileSelector.SelectedItem, so the SelectionChanged
        /// that assignment raises is ignored.
        /// </summary>
        private bool _isHandlingProfileSelection;
        /// <summary>
        /// Set while a dirty profile switch is waiting on the prompt and its outcome.
        /// </summary>
        private bool _isProcessingProfileSwitchDecision;
        /// <summary>
        /// Set while UnsavedChangesWindow is showing; a second prompt then returns Cancel, and
        /// ConfirmNavigateAway refuses navigation.
        /// </summary>
        private bool _isUnsavedChangesPromptOpen;
        /// <summary>
        /// Set during RunExplicitSave; ConfirmNavigateAway allows navigation then, and selection
        /// changes are ignored.
        /// </summary>
        private bool _isPerformingExplicitSave;
        /// <summary>
        /// The profile the user picked, kept by name across the prompt and matched
        /// case-insensitively when the switch is resolved.
        /// </summary>
        private string? _pendingProfileSwitchName;

        public CleanupProfilesPage()
        {
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += CleanupProfilesPage_Loaded;
        }

        private void CleanupProfilesPage_Loaded(object sender, RoutedEventArgs e)
        {
            PageScrollResetHelper.ResetOnNextLayout(this);
        }

        private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            RunExplicitSave();
        }

        private void NewProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanCreateNewProfile)
                return;

            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            // Unsaved edits must be saved or discarded before the new profile replaces them;
            // cancelling the prompt or a failed save stops here.
            if (!PrepareForFreshProfile(owner))
                return;

            var prompt = new CleanupProfileNameWindow(_viewModel.GetSuggestedNewProfileName()) { Owner = owner };
            if (prompt.ShowDialog() != true)
                return;

            var profileName = prompt.ProfileName.Trim();
            if (string.IsNullOrWhiteSpace(profileName))
                return;

            // A duplicate name is only reported, and nothing is created.
            if (_viewModel.ProfileNameExists(profileName))
            {
                new AppMessageWindow(
                    "Profile Name Already Exists",
                    "Profile Name Already Exists",
                    $"A cleanup profile named \"{profileName}\" already exists. Choose a different profile name.",
                    "Close")
                {
                    Owner = owner
                }.ShowDialog();
                return;
            }

            _viewModel.CreateNewProfile(profileName);
        }

        /// <summary>
        /// Unlike New and Import, this does not go through PrepareForFreshProfile, so no
        /// unsaved-changes prompt is shown first.
        /// </summary>
        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanSaveAsProfile)
                return;

            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            var prompt = new CleanupProfileNameWindow(_viewModel.GetSuggestedSaveAsProfileName())
            {
                Owner = owner
            };
            if (prompt.ShowDialog() != true)
                return;

            var profileName = prompt.ProfileName.Trim();
            if (string.IsNullOrWhiteSpace(profileName))
                return;

            if (_viewModel.ProfileNameExists(profileName))
            {
                new AppMessageWindow(
                    "Profile Name Already Exists",
                    "Profile Name Already Exists",
                    $"A cleanup profile named \"{profileName}\" already exists. Choose a different profile name.",
                    "Close")
                {
                    Owner = owner
                }.ShowDialog();
                return;
            }

            _viewModel.SaveAsProfile(profileName);
        }

        private void SetDefaultProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanSetSelectedProfileAsDefault)
                return;

            _viewModel.SetSelectedProfileAsDefault();
        }

        private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanDeleteSelectedProfile || _viewModel.SelectedProfile is null)
                return;

            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            // The confirmation names the selected profile; the delete only runs after the user
            // confirms.
            var confirm = new ConfirmDeleteCleanupProfileWindow(_viewModel.SelectedProfile.Profile.ProfileName)
            {
                Owner = owner
            };
            if (confirm.ShowDialog() != true)
                return;

            _viewModel.DeleteSelectedProfile();
        }

        private void ImportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            // Importing reloads the view model, so pending edits are resolved first, just as for
            // New.
            if (!PrepareForFreshProfile(owner))
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                Multiselect = false,
                Title = "Import Cleanup Profiles"
            };

            if (dialog.ShowDialog() != true)
                return;

            var result = TerminationConfigService.ImportCleanupProfilesFromFile(dialog.FileName);
            if (!result.IsSuccess)
            {
                // On failure, the result's Title serves as both window title and header.
                ShowMessage(owner, result.Title, result.Title, result.Message);
                return;
            }

            // Load runs only after a successful import.
            _viewModel.Load();
            ShowMessage(
                owner,
                "Cleanup Profiles Imported",
                "Cleanup Profiles Imported",
                $"Imported cleanup profiles from:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}");
        }

        private void ExportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            var dialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "cleanup-profiles.json",
                Title = "Export Cleanup Profiles"
            };

            if (dialog.ShowDialog() != true)
                return;

            // Any exception from writing the file is caught and its message shown, so a failed
            // export leaves the page running.
            try
            {
                TerminationConfigService.ExportCleanupProfilesToFile(dialog.FileName);
                ShowMessage(
                    owner,
                    "Cleanup Profiles Exported",
                    "Cleanup Profiles Exported",
                    $"Exported cleanup profiles to:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}");
            }
            catch (Exception ex)
            {
                ShowMessage(
                    owner,
                    "Export Failed",
                    "Export Failed",
                    $"Cleanup profiles could not be exported.{Environment.NewLine}{Environment.NewLine}{ex.Message}");
            }
        }

        private void SaveCleanupOnStartupButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveCleanupOnStartup();
        }

        private void SelectCleanupOuButton_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            if (owner is null)
                return;

            var picker = new OrganizationalUnitPickerWindow(_viewModel.CleanupOu)
            {
                Owner = owner
            };
            // A cancelled picker or a blank path leaves CleanupOu unchanged.
            if (picker.ShowDialog() == true &&
                !string.IsNullOrWhiteSpace(picker.SelectedOrganizationalUnitPath))
            {
                _viewModel.CleanupOu = picker.SelectedOrganizationalUnitPath;
            }
        }

        private void CleanupThresholdTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must be all digits; setting Handled to true drops it. Pasted text
            // does not pass through here, which is why OnPaste exists.
            e.Handled = !DigitsOnlyRegex.IsMatch(e.Text);
        }

        private void CleanupThresholdTextBox_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that offer no text format are cancelled outright.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            // A null or empty text payload is let through, since there is nothing to insert.
            if (e.SourceDataObject.GetData(DataFormats.Text) is not string pasteText || string.IsNullOrEmpty(pasteText))
                return;

            if (!DigitsOnlyRegex.IsMatch(pasteText))
                e.CancelCommand();
        }

        private void ProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events raised by the page's own selection changes, and any that arrive while
            // a prompt or save is in progress.
            if (_isHandlingProfileSelection || _isProcessingProfileSwitchDecision || _isPerformingExplicitSave || _isUnsavedChangesPromptOpen)
                return;

            if (ProfileSelector.SelectedItem is not CleanupProfilesViewModel.CleanupProfileListItem selectedProfile)
                return;

            var currentProfileName = _viewModel.SelectedProfile?.Profile.ProfileName;
            // Reselecting the current profile (ignoring case) is a no-op.
            if (string.Equals(selectedProfile.Profile.ProfileName, currentProfileName, StringComparison.OrdinalIgnoreCase))
                return;

            _pendingProfileSwitchName = selectedProfile.Profile.ProfileName;
            // With no unsaved changes, the switch happens at once without a prompt.
            if (!_viewModel.IsDirty)
            {
                ApplyProfileSelection(selectedProfile);
                _pendingProfileSwitchName = null;
                return;
            }

            var owner = Window.GetWindow(this);
            // Without an owner window the prompt cannot be shown, so the selection is reverted
            // instead of dropping edits.
            if (owner is null)
            {
                RevertProfileSelection();
                _pendingProfileSwitchName = null;
                return;
            }

            _isProcessingProfileSwitchDecision = true;
            try
            {
                // The selector is put back on the current profile before the prompt, so it does
                // not show the new profile while the user is still deciding.
                RevertProfileSelection();

                var choice = ShowUnsavedChangesPrompt(owner);
                switch (choice)
                {
                    case UnsavedChangesChoice.Save:
                        // A failed save keeps the user on the current profile with the edits
                        // intact.
                        if (!SaveCurrentState())
                        {
                            _pendingProfileSwitchName = null;
                            RevertProfileSelection();
                            return;
                        }
                        // The target is looked up again by name in ProfileOptions as they stand
                        // after the save or discard.
                        ResolvePendingProfileSwitch();
                        break;
                    case UnsavedChangesChoice.ExitWithoutSaving:
                        _viewModel.DiscardChanges();
                        ResolvePendingProfileSwitch();
                        break;
                    // Cancel, or closing the prompt any other way, keeps the current profile.
                    default:
                        _pendingProfileSwitchName = null;
                        RevertProfileSelection();
                        break;
                }
            }
            finally
            {
                _isProcessingProfileSwitchDecision = false;
            }
        }

        /// <summary>
        /// Returns true when the host may navigate away. It is false while a prompt is already
        /// open, and true during an explicit save without prompting.
        /// </summary>
        public bool ConfirmNavigateAway()
        {
            if (_isUnsavedChangesPromptOpen)
                return false;

            if (_isPerformingExplicitSave)
                return true;

            // Edits still sitting in a focused editor are pushed to the view model before IsDirty
            // is read.
            CommitPendingEditorChanges();

            if (!_viewModel.IsDirty)
                return true;

            var owner = Window.GetWindow(this);
            if (owner is null)
                return false;

            var choice = ShowUnsavedChangesPrompt(owner);

            return choice switch
            {
                UnsavedChangesChoice.Save => SaveAndAllowNavigation(),
                UnsavedChangesChoice.ExitWithoutSaving => DiscardAndAllowNavigation(),
                _ => false
            };
        }

        /// <summary>
        /// Navigation is allowed only if the save succeeded and the view model reports clean
        /// afterwards.
        /// </summary>
        private bool SaveAndAllowNavigation()
        {
            return SaveCurrentState() && !_viewModel.IsDirty;
        }

        private bool DiscardAndAllowNavigation()
        {
            _viewModel.DiscardChanges();
            return !_viewModel.IsDirty;
        }

        private bool SaveCurrentState()
        {
            CommitPendingEditorChanges();
            return _viewModel.SaveSelectedProfile();
        }

        /// <summary>
        /// A nested call while a save is running returns false instead of saving twice.
        /// </summary>
        private bool RunExplicitSave()
        {
            if (_isPerformingExplicitSave)
                return false;

            _isPerformingExplicitSave = true;
            try
            {
                return SaveCurrentState();
            }
            finally
            {
                _isPerformingExplicitSave = false;
            }
        }

        /// <summary>
        /// Returns true when it is fine to proceed: nothing was dirty, the save succeeded, or the
        /// changes were discarded. Cancel or a failed save returns false.
        /// </summary>
        private bool PrepareForFreshProfile(Window owner)
        {
            CommitPendingEditorChanges();

            if (!_viewModel.IsDirty)
                return true;

            var choice = ShowUnsavedChangesPrompt(owner);
            switch (choice)
            {
                case UnsavedChangesChoice.Save:
                    return SaveCurrentState();
                case UnsavedChangesChoice.ExitWithoutSaving:
                    _viewModel.DiscardChanges();
                    return true;
                default:
                    return false;
            }
        }

        private void ResolvePendingProfileSwitch()
        {
            if (string.IsNullOrWhiteSpace(_pendingProfileSwitchName))
                return;

            var pendingProfile = _viewModel.ProfileOptions.FirstOrDefault(profile =>
                string.Equals(profile.Profile.ProfileName, _pendingProfileSwitchName, StringComparison.OrdinalIgnoreCase));

            // The pending name is cleared before applying, so a later resolve cannot reuse it.
            _pendingProfileSwitchName = null;

            // If the profile is no longer in the list, the selector returns to the current
            // profile.
            if (pendingProfile is null)
            {
                RevertProfileSelection();
                return;
            }

            ApplyProfileSelection(pendingProfile);
        }

        /// <summary>
        /// The dirty baseline is reset so the new profile starts clean. The flag keeps the
        /// SelectedItem assignment from re-entering SelectionChanged.
        /// </summary>
        private void ApplyProfileSelection(CleanupProfilesViewModel.CleanupProfileListItem profile)
        {
            _isHandlingProfileSelection = true;
            try
            {
                _viewModel.ActivateProfile(profile, resetDirtyBaseline: true);
                ProfileSelector.SelectedItem = profile;
            }
            finally
            {
                _isHandlingProfileSelection = false;
            }
        }

        /// <summary>
        /// The view model restores its pending selection, and the selector is synced to
        /// PendingSelectedProfile under the same re-entrancy guard.
        /// </summary>
        private void RevertProfileSelection()
        {
            _isHandlingProfileSelection = true;
            try
            {
                _viewModel.RevertPendingProfileSelection();
                ProfileSelector.SelectedItem = _viewModel.PendingSelectedProfile;
            }
            finally
            {
                _isHandlingProfileSelection = false;
            }
        }

        /// <summary>
        /// Only one prompt can be open at a time; a nested request returns Cancel. Choice is read
        /// after the dialog closes, however it was closed.
        /// </summary>
        private UnsavedChangesChoice ShowUnsavedChangesPrompt(Window owner)
        {
            if (_isUnsavedChangesPromptOpen)
                return UnsavedChangesChoice.Cancel;

            _isUnsavedChangesPromptOpen = true;
            try
            {
                var promptWindow = new UnsavedChangesWindow { Owner = owner };
                promptWindow.ShowDialog();
                return promptWindow.Choice;
            }
            finally
            {
                _isUnsavedChangesPromptOpen = false;
            }
        }

        /// <summary>
        /// Clearing keyboard focus makes the focused editor lose focus, which pushes TextBox
        /// bindings that use WPF's default LostFocus update trigger into the view model.
        /// </summary>
        private static void CommitPendingEditorChanges()
        {
            Keyboard.ClearFocus();
        }

        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // While the dropdown is closed the event is left alone, so normal wheel handling
            // applies.
            if (e.OriginalSource is not DependencyObject source)
                return;

            var comboBox = FindAncestor<ComboBox>(source);
            if (comboBox is null || !comboBox.IsDropDownOpen)
                return;
            var scrollViewer = GetComboBoxDropDownScrollViewer(comboBox);
            if (scrollViewer == null)
            {
                // The event is still marked handled, so the wheel does not scroll outer content
                // while the dropdown is open.
                e.Handled = true;
                return;
            }

            // A positive Delta (wheel rolled up) lowers the offset, and each 120-unit notch moves
            // 40 units. For example, offset 10 with Delta 120 gives -30, which is clamped to 0;
            // the clamp also caps the offset at ScrollableHeight.
            var targetOffset = scrollViewer.VerticalOffset - (e.Delta / 3.0);

            targetOffset = Math.Max(0, Math.Min(targetOffset, scrollViewer.ScrollableHeight));
            scrollViewer.ScrollToVerticalOffset(targetOffset);
            e.Handled = true;
        }

        private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
        {
            var current = source;
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                // Visual elements use the visual parent, content elements their Parent, and
                // anything else the logical parent, so the walk also works when OriginalSource is
                // not a Visual.
                current = current switch
                {
                    Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(current),
                    FrameworkContentElement fce => fce.Parent,
                    _ => LogicalTreeHelper.GetParent(current)
                };
            }

            return null;
        }

        private static ScrollViewer? GetComboBoxDropDownScrollViewer(ComboBox comboBox)
        {
            // ApplyTemplate makes sure the template parts exist before PART_Popup is looked up; a
            // missing popup or empty popup child yields null.
            comboBox.ApplyTemplate();
            var popup = comboBox.Template.FindName("PART_Popup", comboBox) as Popup;
            if (popup?.Child is null)
                return null;

            return FindDescendant<ScrollViewer>(popup.Child);
        }

        /// <summary>
        /// Depth-first search that goes down each child before moving to the next sibling,
        /// returning the first match found.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject source) where T : DependencyObject
        {
            if (source is null)
                return null;

            var childCount = VisualTreeHelper.GetChildrenCount(source);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(source, i);
                if (child is T match)
                    return match;

                var result = FindDescendant<T>(child);
                if (result is not null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Shows a modal message with a single Close button, owned by the given window.
        /// </summary>
        private static void ShowMessage(Window owner, string title, string header, string message)
        {
            new AppMessageWindow(title, header, message, "Close")
            {
                Owner = owner
            }.ShowDialog();
        }
    }
}
