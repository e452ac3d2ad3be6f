/*
 * Code-behind for the termination profile editor page. It binds a single view model and forwards
 * button clicks, search dropdown picks and organizational unit picks to it. When the user switches
 * profiles, imports, creates a profile or navigates away, it first commits any in-progress edit
 * and then checks whether the profile is dirty. If so, it asks the user to save, discard or cancel
 * before going on. A set of boolean guard fields is shared across handlers, so selection changes
 * made by the code itself, by an import reload, during a save or while the prompt is open are not
 * handled as user switches. It also forwards mouse wheel input to open dropdown lists and pushes
 * text edits to the view model on each keystroke.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ADTermPro.Services;
using ADTermPro.ViewModels;
using Microsoft.Win32;

namespace ADTermPro.Views
{
    /// <summary>
    /// Interaction logic for TerminationConfigPage.xaml
    /// </summary>
    public partial class TerminationConfigPage : Page
    {
        /// <summary>
        /// Matches a string of one or more ASCII digits and nothing else. For example "120"
        /// matches, while "12a", "-5" and the empty string do not. Both typed and pasted input for
        /// the cleanup threshold box is checked against it.
        /// </summary>
        private static readonly Regex DigitsOnlyRegex = new Regex("^[0-9]+$", RegexOptions.Compiled);

        /// <summary>
        /// Created once per page and set as the DataContext, so the XAML bindings and every handler
        /// here work on this same instance.
        /// </summary>
        private readonly TerminationConfigViewModel _viewModel = new TerminationConfigViewModel();
        /// <summary>
        /// True while the code itself writes ProfileSelector.SelectedItem, so the SelectionChanged
        /// event raised by that write is ignored and not treated as a new user switch.
        /// </summary>
        private bool _isHandlingProfileSelection;
        /// <summary>
        /// True for the whole of a user-started profile switch, covering the commit, the prompt,
        /// the save or discard, and the final apply. Nested SelectionChanged events raised by
        /// reverts inside it therefore return early.
        /// </summary>
        private bool _isProcessingProfileSwitchDecision;
        /// <summary>
        /// True while RunExplicitSave runs. It blocks profile selection handling, and
        /// ConfirmNavigateAway allows navigation at once while it is set.
        /// </summary>
        private bool _isPerformingExplicitSave;
        /// <summary>
        /// Set while the unsaved-changes dialog is shown. A second request for the prompt returns
        /// Cancel instead of opening another dialog, and ConfirmNavigateAway refuses navigation.
        /// </summary>
        private bool _isUnsavedChangesPromptOpen;
        /// <summary>
        /// Set only around the view model reload after a successful import, so any combo selection
        /// changes raised by that reload are ignored.
        /// </summary>
        private bool _isImportReloadInProgress;
        /// <summary>
        /// Name of the profile the user asked to switch to, held across the prompt and the save or
        /// discard. It is matched by name against ProfileOptions afterwards, not kept as a list
        /// item, so the lookup uses whatever items the list holds at that point. It is cleared
        /// whenever the switch ends or is abandoned.
        /// </summary>
        private string _pendingProfileSwitchName;

        public TerminationConfigPage()
        {
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += TerminationConfigPage_Loaded;
            Unloaded += TerminationConfigPage_Unloaded;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // Registered with handledEventsToo set to true, so this runs even after a TextBox or
            // other child control has already marked the mouse-down as handled.
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(EditableTextBox_PreviewMouseLeftButtonDown), true);
            // Also registered with handledEventsToo, so it sees text changes from every TextBox on
            // the page, including changes that inner controls mark as handled.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(EditableTextBox_TextChanged), true);
        }

        /// <summary>
        /// Exposes the editing-profile anchor element from the XAML to callers outside the page.
        /// </summary>
        public FrameworkElement ProfileEditorAnchor => EditingProfileAnchor;

        /// <summary>
        /// True while either the group search or the attribute search results dropdown is visible,
        /// according to the view model.
        /// </summary>
        public bool HasOpenAnchoredDropdown()
        {
            return _viewModel.IsGroupSearchDropdownVisible
                || _viewModel.IsAttributeSearchDropdownVisible;
        }

        /// <summary>
        /// Walks up from the clicked element. A click on either search input host or either results
        /// list, or on anything inside them, counts as inside a dropdown.
        /// </summary>
        public bool IsWithinAnchoredDropdown(DependencyObject source)
        {
            return IsDescendantOf(source, GroupSearchInputHost)
                || IsDescendantOf(source, AttributeSearchInputHost)
                || IsDescendantOf(source, GroupSearchResultsScrollViewer)
                || IsDescendantOf(source, AttributeSearchResultsScrollViewer);
        }

        public void DismissAnchoredDropdowns()
        {
            _viewModel.DismissGroupSearchDropdown();
            _viewModel.DismissAttributeSearchDropdown();
        }

        /// <summary>
        /// Page-wide wheel handler. If no search dropdown is open with results, the event is left
        /// unhandled and the page scrolls normally.
        /// </summary>
        private void Page_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollSearchDropdown(e);
        }

        private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through RunExplicitSave rather than SaveCurrentState, so the explicit-save
            // guard is set for the duration of the save.
            RunExplicitSave();
        }

        private void GroupSearchResultsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollSearchDropdown(e);
        }

        private void AttributeSearchResultsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollSearchDropdown(e);
        }

        /// <summary>
        /// Handles a user switch of the active profile. Guarded and unchanged selections return at
        /// once. Otherwise the pending edit is committed and, if the profile is dirty, the combo is
        /// put back to the current profile while the user chooses to save, discard or cancel. Only
        /// a successful save or a discard goes on to look up the target again and activate it.
        /// Every failure or cancel path clears the pending name and reverts the combo.
        /// </summary>
        private void ProfileSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LogProfileSwitch($"SelectionChanged ENTER selected='{(ProfileSelector.SelectedItem as TerminationConfigViewModel.TerminationProfileListItem)?.Profile.ProfileName}' active='{_viewModel.SelectedProfile?.Profile.ProfileName}' pending='{_pendingProfileSwitchName}' dirty={_viewModel.IsDirty} handling={_isHandlingProfileSelection} processing={_isProcessingProfileSwitchDecision}");

            // The import reload guard is checked on its own, before the general guards.
            if (_isImportReloadInProgress)
            {
                LogProfileSwitch("SelectionChanged EXIT due to import reload guard");
                return;
            }

            // These four guards cover selection changes raised by this page's own code. Without
            // them, RevertProfileSelection and ApplyProfileSelection would re-enter this handler
            // and prompt a second time.
            if (_isHandlingProfileSelection || _isProcessingProfileSwitchDecision || _isPerformingExplicitSave || _isUnsavedChangesPromptOpen)
            {
                LogProfileSwitch("SelectionChanged EXIT due to guard");
                return;
            }

            // A null or unexpected item, for example while the list is being cleared, is ignored.
            if (!(ProfileSelector.SelectedItem is TerminationConfigViewModel.TerminationProfileListItem selectedItem))
            {
                return;
            }

            string currentProfileName = _viewModel.SelectedProfile?.Profile.ProfileName;
            // The comparison ignores case, so picking "Sales" while "sales" is active counts as no
            // switch. A null current name never equals a real target name, so the switch goes
            // ahead.
            if (string.Equals(selectedItem.Profile.ProfileName, currentProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string targetProfileName = selectedItem.Profile.ProfileName;
            _pendingProfileSwitchName = targetProfileName;
            _isProcessingProfileSwitchDecision = true;
            // Closes the dropdown before any dialog can appear over it.
            ProfileSelector.IsDropDownOpen = false;
            LogProfileSwitch($"Switch requested current='{_viewModel.SelectedProfile?.Profile.ProfileName}' target='{targetProfileName}' dirty={_viewModel.IsDirty}");

            try
            {
                // Commits the focused editor first, so an edit still in a text box or combo is
                // counted when IsDirty is checked next.
                CommitPendingEditorChanges();
                LogProfileSwitch($"After commit dirty={_viewModel.IsDirty} current='{_viewModel.SelectedProfile?.Profile.ProfileName}' target='{_pendingProfileSwitchName}'");

                if (_viewModel.IsDirty)
                {
                    // Puts the combo back on the active profile while the prompt is open, so the
                    // selector does not show the target profile before the user has agreed.
                    RevertProfileSelection();
                    LogProfileSwitch("Reverted combo selection to current profile before prompt");

                    Window owner = Window.GetWindow(this);
                    // Without an owner window no modal prompt can be shown, so the switch is
                    // abandoned and the unsaved edits are kept.
                    if (owner == null)
                    {
                        _pendingProfileSwitchName = null;
                        RevertProfileSelection();
                        LogProfileSwitch("Aborting switch because owner window was null");
                        return;
                    }

                    TracePromptContext(nameof(ProfileSelector_SelectionChanged), "_viewModel.IsDirty == true before profile switch prompt");
                    UnsavedChangesChoice choice = ShowUnsavedChangesPrompt(owner);
                    LogProfileSwitch($"Prompt choice={choice} dirtyBeforeDecision={_viewModel.IsDirty} current='{_viewModel.SelectedProfile?.Profile.ProfileName}' target='{_pendingProfileSwitchName}'");

                    switch (choice)
                    {
                        case UnsavedChangesChoice.Save:
                            // A failed save, for example one blocked by validation, leaves the
                            // user on the current profile with its edits still in place.
                            if (!SaveCurrentState())
                            {
                                _pendingProfileSwitchName = null;
                                RevertProfileSelection();
                                LogProfileSwitch($"Save failed or left dirty. dirty={_viewModel.IsDirty}. Reverting switch.");
                                return;
                            }
                            LogProfileSwitch($"Save succeeded. dirty={_viewModel.IsDirty} current='{_viewModel.SelectedProfile?.Profile.ProfileName}' target='{_pendingProfileSwitchName}'");
                            break;
                        case UnsavedChangesChoice.ExitWithoutSaving:
                            _viewModel.DiscardChanges();
                            LogProfileSwitch($"Discarded changes. dirty={_viewModel.IsDirty} current='{_viewModel.SelectedProfile?.Profile.ProfileName}' target='{_pendingProfileSwitchName}'");
                            break;
                        // Cancel and any other choice, including the Cancel returned when a prompt
                        // is already open, keep the current profile.
                        default:
                            _pendingProfileSwitchName = null;
                            RevertProfileSelection();
                            LogProfileSwitch("Canceled switch; restored current selection");
                            return;
                    }
                }

                // Reached both after the prompt and directly when the profile was clean. The
                // target is found again by name in ProfileOptions as it stands now.
                TerminationConfigViewModel.TerminationProfileListItem target = ResolvePendingProfileSwitch();
                LogProfileSwitch($"Resolved target from refreshed list -> '{target?.Profile.ProfileName ?? "<null>"}' pending='{_pendingProfileSwitchName}' current='{_viewModel.SelectedProfile?.Profile.ProfileName}' dirty={_viewModel.IsDirty}");
                if (target == null)
                {
                    _pendingProfileSwitchName = null;
                    RevertProfileSelection();
                    LogProfileSwitch("Resolved target was null; reverted selection");
                    return;
                }

                // Cleared only after the apply, because ApplyProfileSelection itself does not read
                // the pending name.
                ApplyProfileSelection(target);
                _pendingProfileSwitchName = null;
                LogProfileSwitch($"Applied target profile once -> current='{_viewModel.SelectedProfile?.Profile.ProfileName}' pending='{_pendingProfileSwitchName}' dirty={_viewModel.IsDirty}");
            }
            finally
            {
                // Always reset, even when a save or dialog throws, so later user selections are
                // not ignored for good.
                _isProcessingProfileSwitchDecision = false;
                LogProfileSwitch($"SelectionChanged EXIT current='{_viewModel.SelectedProfile?.Profile.ProfileName}' pending='{_pendingProfileSwitchName}' dirty={_viewModel.IsDirty} handling={_isHandlingProfileSelection} processing={_isProcessingProfileSwitchDecision}");
            }
        }

        /// <summary>
        /// A click into an editable TextBox that does not yet have focus gives it focus and puts
        /// the caret at the end. For example, with text "abc" the caret goes to 3, and with null
        /// text it goes to 0. Marking the event handled stops the TextBox from moving the caret to
        /// the click point. A box that already has focus keeps normal caret placement.
        /// </summary>
        private void EditableTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (source == null)
            {
                return;
            }

            TextBox textBox = FindAncestor<TextBox>(source);
            if (textBox == null || textBox.IsReadOnly || textBox.IsKeyboardFocusWithin)
            {
                return;
            }

            textBox.Focus();
            textBox.CaretIndex = textBox.Text?.Length ?? 0;
            e.Handled = true;
        }

        /// <summary>
        /// Pushes the Text binding of the changed box to the source on every change, so the view
        /// model's dirty and validation state follow each keystroke rather than waiting for focus
        /// to leave. Read-only boxes and boxes without a Text binding are skipped.
        /// </summary>
        private void EditableTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = e.OriginalSource as TextBox;
            if (textBox == null || textBox.IsReadOnly)
            {
                return;
            }

            BindingExpression expression = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
            expression?.UpdateSource();
        }

        /// <summary>
        /// The order matters here. Clicks inside a search dropdown or its input leave everything as
        /// it is. Any other click first closes open dropdowns. The focused edit is then committed
        /// only when an editable TextBox has focus and the click landed outside that same box.
        /// </summary>
        private void PageRoot_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (source == null)
            {
                return;
            }

            if (IsWithinAnchoredDropdown(source))
            {
                return;
            }

            if (HasOpenAnchoredDropdown())
            {
                DismissAnchoredDropdowns();
            }

            TextBox focusedTextBox = Keyboard.FocusedElement as TextBox;
            if (focusedTextBox == null || focusedTextBox.IsReadOnly)
            {
                return;
            }

            if (IsWithinSameTextBox(source, focusedTextBox))
            {
                return;
            }

            CommitPendingEditorChanges();
        }

        /// <summary>
        /// The new-profile flow runs only when the view model allows it and an owner window exists.
        /// The dirty check may prompt and can stop the flow before the name dialog opens.
        /// </summary>
        private void NewProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanCreateNewProfile)
            {
                return;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            if (!PrepareForFreshProfile(owner))
            {
                return;
            }

            PromptForNewProfile(owner);
        }

        /// <summary>
        /// Save As goes straight to the name dialog, without the commit and unsaved-changes check
        /// that New Profile and Import run first.
        /// </summary>
        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanSaveAsProfile)
            {
                return;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            PromptForSaveAsProfile(owner);
        }

        private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanDeleteSelectedProfile || _viewModel.SelectedProfile == null)
            {
                return;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            // Asks for confirmation with the profile's name. A null dialog result counts as no
            // through GetValueOrDefault.
            ConfirmDeleteTerminationProfileWindow confirmWindow = new ConfirmDeleteTerminationProfileWindow(
                _viewModel.SelectedProfile.Profile.ProfileName)
            {
                Owner = owner
            };

            if (!confirmWindow.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            _viewModel.DeleteSelectedProfile();
        }

        private void SetDefaultProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.CanSetSelectedProfileAsDefault)
            {
                return;
            }

            _viewModel.SetSelectedProfileAsDefault();
        }

        /// <summary>
        /// The steps run in order: the dirty check may prompt, then the file dialog opens, then the
        /// service import runs. The view model is reloaded only after a successful import. A failed
        /// import shows the result's title as both window title and header, and leaves the view
        /// model untouched.
        /// </summary>
        private void ImportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            TraceImportPath($"{nameof(ImportProfilesButton_Click)} ENTER");

            if (!PrepareForImportProfiles(owner))
            {
                TraceImportPath($"{nameof(ImportProfilesButton_Click)} EXIT preflight blocked import");
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                Multiselect = false,
                Title = "Import Termination Profiles"
            };

            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            TerminationConfigService.ProfileImportResult importResult = TerminationConfigService.ImportTerminationProfilesFromFile(dialog.FileName);
            if (!importResult.IsSuccess)
            {
                ShowMessage(owner, importResult.Title, importResult.Title, importResult.Message);
                return;
            }

            // Load may change the combo's items and selection, so the guard keeps SelectionChanged
            // from treating the reload as a user switch. The finally block resets the guard even
            // if Load throws.
            _isImportReloadInProgress = true;
            try
            {
                _viewModel.Load();
            }
            finally
            {
                _isImportReloadInProgress = false;
            }

            ShowMessage(
                owner,
                "Termination Profiles Imported",
                "Termination Profiles Imported",
                $"Imported termination profiles from:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}");
        }

        /// <summary>
        /// Exports without committing editor changes or prompting first. Any exception from the
        /// service is caught and its message is shown instead of escaping the click handler.
        /// </summary>
        private void ExportProfilesButton_Click(object sender, RoutedEventArgs e)
        {
            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                DefaultExt = ".json",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "termination-profiles.json",
                Title = "Export Termination Profiles"
            };

            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            try
            {
                TerminationConfigService.ExportTerminationProfilesToFile(dialog.FileName);
                ShowMessage(
                    owner,
                    "Termination Profiles Exported",
                    "Termination Profiles Exported",
                    $"Exported termination profiles to:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}");
            }
            catch (Exception ex)
            {
                ShowMessage(
                    owner,
                    "Export Failed",
                    "Export Failed",
                    $"Termination profiles could not be exported.{Environment.NewLine}{Environment.NewLine}{ex.Message}");
            }
        }

        private void ResetToDefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ResetToDefaults();
        }

        /// <summary>
        /// The picker starts at the current value. A null or blank result, from cancel or a missing
        /// owner window, leaves DisabledOu unchanged.
        /// </summary>
        private void SelectDisabledOuButton_Click(object sender, RoutedEventArgs e)
        {
            string selectedPath = OpenOuPicker(_viewModel.DisabledOu);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                _viewModel.DisabledOu = selectedPath;
            }
        }

        /// <summary>
        /// Same rule as the disabled OU button: only a non-blank picked path replaces CleanupOu.
        /// </summary>
        private void SelectCleanupOuButton_Click(object sender, RoutedEventArgs e)
        {
            string selectedPath = OpenOuPicker(_viewModel.CleanupOu);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                _viewModel.CleanupOu = selectedPath;
            }
        }

        private void AddManagedGroupEntryButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.AddManagedGroupEntry();
        }

        private void GroupSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        /// <summary>
        /// Each result button carries its search item in Tag. Clicks from buttons with any other
        /// Tag are ignored.
        /// </summary>
        private void GroupSearchResultButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button
                && button.Tag is TerminationConfigViewModel.GroupSearchItem result)
            {
                _viewModel.ApplySelectedGroupSearchResult(result);
            }
        }

        private void RemoveManagedGroupEntryButton_Click(object sender, RoutedEventArgs e)
        {
            // The entry to remove is identified by the string id stored in the button's Tag.
            if (sender is Button button
                && button.Tag is string entryId)
            {
                _viewModel.RemoveManagedGroupEntry(entryId);
            }
        }

        private void AddManagedAttributeEntryButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.AddManagedAttributeEntry();
        }

        /// <summary>
        /// Recomputes the attribute search results on every text change in the attribute search
        /// box.
        /// </summary>
        private void AttributeSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _viewModel.UpdateAttributeSearchResults();
        }

        private void AttributeSearchResultButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button
                && button.Tag is TerminationConfigViewModel.AttributeSearchItem result)
            {
                _viewModel.ApplySelectedAttributeSearchResult(result);
            }
        }

        private void RemoveManagedAttributeEntryButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button
                && button.Tag is string entryId)
            {
                _viewModel.RemoveManagedAttributeEntry(entryId);
            }
        }

        private void CleanupThresholdTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Checks each typed chunk on its own. A digit is let through, while anything else is
            // marked handled so the TextBox never inserts it.
            e.Handled = !DigitsOnlyRegex.IsMatch(e.Text);
        }

        /// <summary>
        /// Pasted content that is not text is refused. Empty text is allowed through, since it
        /// inserts nothing. Text with any non-digit, such as "12a" or " 5", is refused. Only the
        /// pasted text is checked, not the value it would produce.
        /// </summary>
        private void CleanupThresholdTextBox_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string text = e.SourceDataObject.GetData(DataFormats.Text) as string;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            if (!DigitsOnlyRegex.IsMatch(text))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Returns the picked OU path only when the dialog closes with a true result. A missing
        /// owner window or a cancel gives null.
        /// </summary>
        private string OpenOuPicker(string currentPath)
        {
            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return null;
            }

            OrganizationalUnitPickerWindow pickerWindow = new OrganizationalUnitPickerWindow(currentPath)
            {
                Owner = owner
            };

            return pickerWindow.ShowDialog().GetValueOrDefault()
                ? pickerWindow.SelectedOrganizationalUnitPath
                : null;
        }

        /// <summary>
        /// Returns true when the page may be left. The order matters: an open prompt refuses at
        /// once, an explicit save in progress allows at once, then the edit is committed before
        /// IsDirty is read. Only a dirty page with an owner window shows the prompt. Without an
        /// owner it refuses navigation, so the edits are not lost.
        /// </summary>
        public bool ConfirmNavigateAway()
        {
            if (_isUnsavedChangesPromptOpen)
            {
                return false;
            }

            if (_isPerformingExplicitSave)
            {
                return true;
            }

            CommitPendingEditorChanges();
            if (!_viewModel.IsDirty)
            {
                return true;
            }

            Window owner = Window.GetWindow(this);
            if (owner == null)
            {
                return false;
            }

            TracePromptContext(nameof(ConfirmNavigateAway), "_viewModel.IsDirty == true");
            UnsavedChangesChoice choice = ShowUnsavedChangesPrompt(owner);
            switch (choice)
            {
                case UnsavedChangesChoice.Save:
                    return SaveAndAllowNavigation();
                case UnsavedChangesChoice.ExitWithoutSaving:
                    return DiscardAndAllowNavigation();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Publishes the dirty flag after the save. Navigation is allowed only when the save
        /// reported success and the view model is also no longer dirty.
        /// </summary>
        private bool SaveAndAllowNavigation()
        {
            bool saved = SaveCurrentState();
            TerminationConfigEditState.SetHasUnsavedChanges(_viewModel.IsDirty);
            return saved && !_viewModel.IsDirty;
        }

        private bool DiscardAndAllowNavigation()
        {
            _viewModel.DiscardChanges();
            return true;
        }

        /// <summary>
        /// Republishes the dirty flag on each load, because Unloaded clears the shared edit state.
        /// </summary>
        private void TerminationConfigPage_Loaded(object sender, RoutedEventArgs e)
        {
            PageScrollResetHelper.ResetOnNextLayout(this);
            TerminationConfigEditState.SetHasUnsavedChanges(_viewModel.IsDirty);
        }

        /// <summary>
        /// Clears the shared edit state, so nothing outside the page sees unsaved changes once it
        /// is gone.
        /// </summary>
        private void TerminationConfigPage_Unloaded(object sender, RoutedEventArgs e)
        {
            TerminationConfigEditState.Clear();
        }

        /// <summary>
        /// Mirrors only IsDirty changes into the shared edit state. Other property changes are
        /// ignored.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(TerminationConfigViewModel.IsDirty), StringComparison.Ordinal))
            {
                TerminationConfigEditState.SetHasUnsavedChanges(_viewModel.IsDirty);
            }
        }

        /// <summary>
        /// Commits the focused editor first, so the last edit is saved too. When saving is not
        /// allowed, or when the view model returns any result other than Saved, the first
        /// validation problem is scrolled into view and false is returned.
        /// </summary>
        private bool SaveCurrentState()
        {
            CommitPendingEditorChanges();

            LogProfileSwitch($"SaveCurrentState ENTER current='{_viewModel.SelectedProfile?.Profile.ProfileName}' pending='{_pendingProfileSwitchName}' dirty={_viewModel.IsDirty} canSave={_viewModel.CanSaveSelectedProfile}");

            if (!_viewModel.CanSaveSelectedProfile)
            {
                SurfaceValidationFailure();
                LogProfileSwitch("SaveCurrentState EXIT false because CanSaveSelectedProfile is false");
                return false;
            }

            bool saved = _viewModel.SaveSelectedProfile() == TerminationConfigViewModel.ProfileSaveResult.Saved;
            if (!saved)
            {
                SurfaceValidationFailure();
            }
            LogProfileSwitch($"SaveCurrentState EXIT saved={saved} current='{_viewModel.SelectedProfile?.Profile.ProfileName}' pending='{_pendingProfileSwitchName}' dirty={_viewModel.IsDirty}");
            return saved;
        }

        /// <summary>
        /// Returns false without saving if an explicit save is already running. The flag is always
        /// reset in the finally block.
        /// </summary>
        private bool RunExplicitSave()
        {
            if (_isPerformingExplicitSave)
            {
                return false;
            }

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
        /// Suggests a name, then trims the entry, so " Sales " becomes "Sales". A cancel or a blank
        /// name returns false. A name that ProfileNameExists reports as taken shows a message and
        /// returns false without creating anything.
        /// </summary>
        private bool PromptForNewProfile(Window owner)
        {
            ProfileNameWindow nameWindow = new ProfileNameWindow(_viewModel.GetSuggestedNewProfileName())
            {
                Owner = owner
            };

            if (!nameWindow.ShowDialog().GetValueOrDefault())
            {
                return false;
            }

            string profileName = nameWindow.ProfileName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return false;
            }

            if (_viewModel.ProfileNameExists(profileName))
            {
                AppMessageWindow messageWindow = new AppMessageWindow(
                    "Profile Name Already Exists",
                    "Profile Name Already Exists",
                    $"A termination profile named \"{profileName}\" already exists. Choose a different profile name.",
                    "Close")
                {
                    Owner = owner
                };
                messageWindow.ShowDialog();
                return false;
            }

            return _viewModel.CreateNewProfile(profileName);
        }

        /// <summary>
        /// Same name rules as the new-profile prompt, but starts from the Save As suggestion and
        /// calls SaveAsProfile with the accepted name.
        /// </summary>
        private bool PromptForSaveAsProfile(Window owner)
        {
            ProfileNameWindow nameWindow = new ProfileNameWindow(_viewModel.GetSuggestedSaveAsProfileName())
            {
                Owner = owner
            };

            if (!nameWindow.ShowDialog().GetValueOrDefault())
            {
                return false;
            }

            string profileName = nameWindow.ProfileName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return false;
            }

            if (_viewModel.ProfileNameExists(profileName))
            {
                AppMessageWindow messageWindow = new AppMessageWindow(
                    "Profile Name Already Exists",
                    "Profile Name Already Exists",
                    $"A termination profile named \"{profileName}\" already exists. Choose a different profile name.",
                    "Close")
                {
                    Owner = owner
                };
                messageWindow.ShowDialog();
                return false;
            }

            return _viewModel.SaveAsProfile(profileName);
        }

        /// <summary>
        /// Commits the focused edit and lets the view model decide whether a prompt is needed.
        /// Without a prompt the import goes ahead. Save goes ahead only if the save succeeds,
        /// discard always goes ahead, and cancel stops the import.
        /// </summary>
        private bool PrepareForImportProfiles(Window owner)
        {
            TraceImportPath($"{nameof(PrepareForImportProfiles)} ENTER");
            CommitPendingEditorChanges();
            TraceImportPath($"{nameof(PrepareForImportProfiles)} after CommitPendingEditorChanges");

            TerminationConfigViewModel.ImportPromptDecision importDecision = _viewModel.EvaluateImportPromptDecision();
            TraceImportDecision($"{nameof(PrepareForImportProfiles)} decision", importDecision);

            if (!importDecision.ShouldPrompt)
            {
                TraceImportPath($"{nameof(PrepareForImportProfiles)} EXIT without prompt");
                return true;
            }

            TracePromptContext(nameof(PrepareForImportProfiles), "importDecision.ShouldPrompt == true", importDecision);
            UnsavedChangesChoice choice = ShowUnsavedChangesPrompt(owner);
            if (choice == UnsavedChangesChoice.Save)
            {
                return SaveCurrentState();
            }

            if (choice == UnsavedChangesChoice.ExitWithoutSaving)
            {
                _viewModel.DiscardChanges();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same flow as the import preflight, including the same view model decision, but used
        /// before creating a new profile.
        /// </summary>
        private bool PrepareForFreshProfile(Window owner)
        {
            CommitPendingEditorChanges();

            TerminationConfigViewModel.ImportPromptDecision importDecision = _viewModel.EvaluateImportPromptDecision();
            if (!importDecision.ShouldPrompt)
            {
                return true;
            }

            TracePromptContext(nameof(PrepareForFreshProfile), "importDecision.ShouldPrompt == true", importDecision);
            UnsavedChangesChoice choice = ShowUnsavedChangesPrompt(owner);
            if (choice == UnsavedChangesChoice.Save)
            {
                return SaveCurrentState();
            }

            if (choice == UnsavedChangesChoice.ExitWithoutSaving)
            {
                _viewModel.DiscardChanges();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scrolls an open combo dropdown list directly. The offset moves by a third of the wheel
        /// delta, so a 120 delta moves it by 40. A positive delta scrolls up, and the result is
        /// clamped to the range from 0 to ScrollableHeight. For example, offset 10 with delta +120
        /// gives -30, which is clamped to 0.
        /// </summary>
        private void ComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;
            if (source == null)
            {
                return;
            }

            ComboBox comboBox = FindAncestor<ComboBox>(source);
            if (comboBox == null || !comboBox.IsDropDownOpen)
            {
                return;
            }

            ScrollViewer scrollViewer = GetComboBoxDropDownScrollViewer(comboBox);
            // When no scroll viewer is found, the event is still marked handled, so the page
            // behind an open dropdown does not scroll.
            if (scrollViewer == null)
            {
                e.Handled = true;
                return;
            }

            double scrollOffset = scrollViewer.VerticalOffset - (e.Delta / 3d);
            if (scrollOffset < 0)
            {
                scrollOffset = 0;
            }
            else if (scrollOffset > scrollViewer.ScrollableHeight)
            {
                scrollOffset = scrollViewer.ScrollableHeight;
            }

            scrollViewer.ScrollToVerticalOffset(scrollOffset);
            e.Handled = true;
        }

        /// <summary>
        /// The group results list gets the wheel first. The attribute list is tried only when the
        /// group dropdown did not take the event.
        /// </summary>
        private void ScrollSearchDropdown(MouseWheelEventArgs e)
        {
            if (TryScrollPopup(GroupSearchResultsScrollViewer, _viewModel.IsGroupSearchDropdownVisible, _viewModel.GroupSearchResults.Count, e))
            {
                return;
            }

            TryScrollPopup(AttributeSearchResultsScrollViewer, _viewModel.IsAttributeSearchDropdownVisible, _viewModel.AttributeSearchResults.Count, e);
        }

        /// <summary>
        /// Returns false, and leaves the event alone, when the popup is closed or has no items.
        /// When it is open with items, the event is always consumed, even if the scroll viewer is
        /// missing. The scrolling uses the same third-of-delta step and clamping as the combo
        /// handler.
        /// </summary>
        private static bool TryScrollPopup(ScrollViewer scrollViewer, bool isOpen, int itemCount, MouseWheelEventArgs e)
        {
            if (!isOpen || itemCount == 0)
            {
                return false;
            }

            if (scrollViewer == null)
            {
                e.Handled = true;
                return true;
            }

            double scrollOffset = scrollViewer.VerticalOffset - (e.Delta / 3d);
            if (scrollOffset < 0)
            {
                scrollOffset = 0;
            }
            else if (scrollOffset > scrollViewer.ScrollableHeight)
            {
                scrollOffset = scrollViewer.ScrollableHeight;
            }

            scrollViewer.ScrollToVerticalOffset(scrollOffset);
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Pushes the focused element's binding for text, selected value, combo text and checked
        /// state. Properties without a binding are skipped. Focus then moves to the page and
        /// keyboard focus is cleared, so bindings that update only when focus is lost also run.
        /// Callers rely on this before reading IsDirty or saving.
        /// </summary>
        private void CommitPendingEditorChanges()
        {
            TraceImportPath($"{nameof(CommitPendingEditorChanges)} ENTER");
            DependencyObject focusedElement = Keyboard.FocusedElement as DependencyObject;
            if (focusedElement != null)
            {
                UpdateFocusedBinding(focusedElement, TextBox.TextProperty);
                UpdateFocusedBinding(focusedElement, Selector.SelectedValueProperty);
                UpdateFocusedBinding(focusedElement, ComboBox.TextProperty);
                UpdateFocusedBinding(focusedElement, ToggleButton.IsCheckedProperty);
            }

            Focus();
            Keyboard.ClearFocus();
            TraceImportPath($"{nameof(CommitPendingEditorChanges)} EXIT");
        }

        /// <summary>
        /// Activates the target in the view model and then shows the view model's pending selection
        /// in the combo. The guard is held around the combo write so the SelectionChanged it raises
        /// is ignored.
        /// </summary>
        private void ApplyProfileSelection(TerminationConfigViewModel.TerminationProfileListItem profile)
        {
            _isHandlingProfileSelection = true;
            try
            {
                LogProfileSwitch($"ApplyProfileSelection programmatic target='{profile.Profile.ProfileName}' currentBefore='{_viewModel.SelectedProfile?.Profile.ProfileName}'");
                _viewModel.ActivateProfile(profile, true);
                ProfileSelector.SelectedItem = _viewModel.PendingSelectedProfile;
                LogProfileSwitch($"ApplyProfileSelection programmatic currentAfter='{_viewModel.SelectedProfile?.Profile.ProfileName}' combo='{(ProfileSelector.SelectedItem as TerminationConfigViewModel.TerminationProfileListItem)?.Profile.ProfileName}'");
            }
            finally
            {
                _isHandlingProfileSelection = false;
            }
        }

        /// <summary>
        /// Returns the first profile whose name matches the pending name, ignoring case. It returns
        /// null when there is no pending name or no match, for example when the profile is no
        /// longer in the list.
        /// </summary>
        private TerminationConfigViewModel.TerminationProfileListItem ResolvePendingProfileSwitch()
        {
            string profileName = _pendingProfileSwitchName;
            if (string.IsNullOrWhiteSpace(profileName))
            {
                return null;
            }

            return _viewModel.ProfileOptions.FirstOrDefault(profile =>
                string.Equals(profile.Profile.ProfileName, profileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reverts the view model's pending selection and shows it in the combo under the same
        /// guard, so restoring the selection never starts another switch.
        /// </summary>
        private void RevertProfileSelection()
        {
            _isHandlingProfileSelection = true;
            try
            {
                LogProfileSwitch($"RevertProfileSelection programmatic restoring='{_viewModel.SelectedProfile?.Profile.ProfileName}'");
                _viewModel.RevertPendingProfileSelection();
                ProfileSelector.SelectedItem = _viewModel.PendingSelectedProfile;
                LogProfileSwitch($"RevertProfileSelection programmatic combo='{(ProfileSelector.SelectedItem as TerminationConfigViewModel.TerminationProfileListItem)?.Profile.ProfileName}'");
            }
            finally
            {
                _isHandlingProfileSelection = false;
            }
        }

        /// <summary>
        /// Shows the modal save, discard or cancel dialog. Any validation problems are listed in
        /// it, and its cancel button reads "Back" when such problems exist. The boolean argument is
        /// true only when there is no validation message.
        /// </summary>
        private UnsavedChangesChoice ShowUnsavedChangesPrompt(Window owner)
        {
            if (_isUnsavedChangesPromptOpen)
            {
                return UnsavedChangesChoice.Cancel;
            }

            _isUnsavedChangesPromptOpen = true;
            try
            {
                string validationMessage = BuildUnsavedChangesValidationMessage();
                string cancelButtonContent = string.IsNullOrWhiteSpace(validationMessage) ? "Cancel" : "Back";

                UnsavedChangesWindow promptWindow = new UnsavedChangesWindow(
                    null,
                    validationMessage,
                    string.IsNullOrWhiteSpace(validationMessage),
                    cancelButtonContent)
                {
                    Owner = owner
                };
                promptWindow.ShowDialog();
                return promptWindow.Choice;
            }
            finally
            {
                _isUnsavedChangesPromptOpen = false;
            }
        }

        private void TraceImportPath(string message)
        {
        }

        private void TraceImportDecision(string label, TerminationConfigViewModel.ImportPromptDecision decision)
        {
        }

        private void TracePromptContext(
            string callSite,
            string condition,
            TerminationConfigViewModel.ImportPromptDecision importDecision = null)
        {
        }

        private static void LogProfileSwitch(string message)
        {
        }

        /// <summary>
        /// Queued at Background priority, so it runs after the current input and binding work has
        /// finished. Group entry problems take precedence: that anchor is brought into view and the
        /// attribute card is not. When neither message is set, nothing is scrolled.
        /// </summary>
        private void SurfaceValidationFailure()
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(_viewModel.ManagedGroupEntriesValidationMessage))
                    {
                        EditingProfileAnchor.BringIntoView();
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(_viewModel.ManagedAttributeEntriesValidationMessage))
                    {
                        AttributeHandlingCard.BringIntoView();
                        return;
                    }
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds one line per non-blank group or attribute validation message, joined with
        /// newlines. It returns an empty string when both are blank, which the prompt reads as
        /// having no validation problems.
        /// </summary>
        private string BuildUnsavedChangesValidationMessage()
        {
            List<string> messages = new List<string>();

            if (!string.IsNullOrWhiteSpace(_viewModel.ManagedGroupEntriesValidationMessage))
            {
                messages.Add(
                    $"This profile cannot be saved yet. {_viewModel.ManagedGroupEntriesValidationMessage}");
            }

            if (!string.IsNullOrWhiteSpace(_viewModel.ManagedAttributeEntriesValidationMessage))
            {
                messages.Add(
                    $"This profile cannot be saved yet. {_viewModel.ManagedAttributeEntriesValidationMessage}");
            }

            return string.Join(Environment.NewLine, messages);
        }

        /// <summary>
        /// Walks from the source upward, including the source itself. Visual and Visual3D nodes
        /// follow the visual parent, while others follow the content or logical parent, so text
        /// elements inside the box still reach it.
        /// </summary>
        private static bool IsWithinSameTextBox(DependencyObject source, TextBox textBox)
        {
            DependencyObject current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, textBox))
                {
                    return true;
                }

                current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current)
                    : (current as FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Uses the same upward walk as IsWithinSameTextBox and is true when target is the source
        /// itself or any of its ancestors.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject source, DependencyObject target)
        {
            DependencyObject current = source;
            while (current != null)
            {
                if (ReferenceEquals(current, target))
                {
                    return true;
                }

                current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current)
                    : (current as FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// A property without a binding gives a null expression and is silently skipped.
        /// </summary>
        private static void UpdateFocusedBinding(DependencyObject element, DependencyProperty property)
        {
            BindingExpression expression = BindingOperations.GetBindingExpression(element, property);
            expression?.UpdateSource();
        }

        /// <summary>
        /// Returns the nearest T at or above the source, using the same visual and logical parent
        /// walk. It returns null when the root is reached without a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            DependencyObject current = source;
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(current)
                    : (current as FrameworkContentElement)?.Parent ?? LogicalTreeHelper.GetParent(current);
            }

            return null;
        }

        private static ScrollViewer GetComboBoxDropDownScrollViewer(ComboBox comboBox)
        {
            // Applies the template first, so PART_Popup can be found even if the combo has not
            // been laid out yet. A missing popup, or one without a child, gives null.
            comboBox.ApplyTemplate();
            if (comboBox.Template.FindName("PART_Popup", comboBox) is not Popup popup || popup.Child == null)
            {
                return null;
            }

            return FindDescendant<ScrollViewer>(popup.Child);
        }

        /// <summary>
        /// Depth-first search in child order that returns the first T found below the source, not
        /// counting the source itself.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject source) where T : DependencyObject
        {
            if (source == null)
            {
                return null;
            }

            int childCount = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(source, i);
                if (child is T match)
                {
                    return match;
                }

                T result = FindDescendant<T>(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows a modal message with a single Close button, owned by the given window.
        /// </summary>
        private static void ShowMessage(Window owner, string title, string header, string message)
        {
            AppMessageWindow messageWindow = new AppMessageWindow(title, header, message, "Close")
            {
                Owner = owner
            };
            messageWindow.ShowDialog();
        }
    }
}
