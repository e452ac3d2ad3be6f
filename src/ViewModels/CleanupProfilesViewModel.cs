/*
 * Edits cleanup profiles, each holding an OU path and a day threshold, along with a separate
 * run-cleanup-on-startup flag. RefreshProfiles rebuilds the picker list and chooses a selection.
 * ApplySelectedProfile copies that profile into the editable fields, and
 * CaptureCurrentStateAsBaseline records what those fields should look like when nothing is
 * pending. Every field setter calls RecalculateState, which validates and then compares against
 * that baseline to set IsDirty. The save, create, delete and default commands write through the
 * profile and config services, then refresh and re-baseline. ProfileEditorSelectionState carries
 * the editing profile name between refreshes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.ViewModels
{
    /// <summary>
    /// The form stays clean only while the selected name, the field snapshot, the stored default
    /// name and the startup flag all match the captured baseline.
    /// </summary>
    public sealed class CleanupProfilesViewModel : INotifyPropertyChanged
    {
        private string _cleanupOu = string.Empty;
        /// <summary>
        /// Initial text only; Load in the constructor replaces it whenever a profile ends up
        /// selected.
        /// </summary>
        private string _cleanupThresholdDaysText = "30";
        private bool _cleanupOnStartup;
        private string _cleanupOuValidationMessage = string.Empty;
        private string _cleanupThresholdValidationMessage = string.Empty;
        /// <summary>
        /// The profile whose values fill the form and define the baseline; it is set only through
        /// the private setter.
        /// </summary>
        private CleanupProfileListItem? _selectedProfile;
        /// <summary>
        /// What the picker shows. It can differ from SelectedProfile until ActivateProfile commits
        /// it or RevertPendingProfileSelection restores it.
        /// </summary>
        private CleanupProfileListItem? _pendingSelectedProfile;
        private bool _isDirty;
        /// <summary>
        /// Baseline values that IsCurrentStateDirty compares against; only
        /// CaptureCurrentStateAsBaseline and the save paths overwrite them.
        /// </summary>
        private CleanupProfile _lastSavedProfileSnapshot = new();
        private string _lastSavedProfileName = string.Empty;
        private string _lastSavedDefaultProfileName = CleanupProfileService.DefaultBuiltInProfileName;
        private bool _savedCleanupOnStartup;
        /// <summary>
        /// Set only inside RefreshProfiles so the SelectedProfile setter skips
        /// ApplySelectedProfile; the caller then decides whether to re-baseline.
        /// </summary>
        private bool _isApplyingProfileSelection;

        public ObservableCollection<CleanupProfileListItem> ProfileOptions { get; } = new();

        public CleanupProfilesViewModel()
        {
            Load();
        }

        public string CleanupOu
        {
            get => _cleanupOu;
            set
            {
                // The equality check keeps repeated assignments from raising events and
                // recalculating state.
                if (_cleanupOu == value)
                {
                    return;
                }

                _cleanupOu = value;
                OnPropertyChanged(nameof(CleanupOu));
                OnPropertyChanged(nameof(CleanupOuDisplay));
                // Every edit revalidates and recomputes IsDirty against the captured baseline.
                RecalculateState();
            }
        }

        public string CleanupThresholdDaysText
        {
            get => _cleanupThresholdDaysText;
            set
            {
                if (_cleanupThresholdDaysText == value)
                {
                    return;
                }

                _cleanupThresholdDaysText = value;
                OnPropertyChanged(nameof(CleanupThresholdDaysText));
                RecalculateState();
            }
        }

        /// <summary>
        /// CleanupOuDisplay has no backing field, so the CleanupOu setter raises its change notice.
        /// </summary>
        public string CleanupOuDisplay => OrganizationalUnitDisplayService.ToFriendlyPath(CleanupOu);

        public string CleanupOuValidationMessage
        {
            get => _cleanupOuValidationMessage;
            private set
            {
                if (_cleanupOuValidationMessage == value)
                {
                    return;
                }

                _cleanupOuValidationMessage = value;
                OnPropertyChanged(nameof(CleanupOuValidationMessage));
            }
        }

        public string CleanupThresholdValidationMessage
        {
            get => _cleanupThresholdValidationMessage;
            private set
            {
                if (_cleanupThresholdValidationMessage == value)
                {
                    return;
                }

                _cleanupThresholdValidationMessage = value;
                OnPropertyChanged(nameof(CleanupThresholdValidationMessage));
            }
        }

        public bool CleanupOnStartup
        {
            get => _cleanupOnStartup;
            set
            {
                if (_cleanupOnStartup == value)
                {
                    return;
                }

                _cleanupOnStartup = value;
                OnPropertyChanged(nameof(CleanupOnStartup));
                // CanSaveCleanupOnStartup compares this value with _savedCleanupOnStartup, so it
                // must be re-notified here.
                OnPropertyChanged(nameof(CanSaveCleanupOnStartup));
                RecalculateState();
            }
        }

        public CleanupProfileListItem? SelectedProfile
        {
            get => _selectedProfile;
            private set
            {
                // RefreshProfiles builds new list item objects on every call, so reselecting the
                // same profile name after a refresh still counts as a change here.
                if (ReferenceEquals(_selectedProfile, value))
                {
                    return;
                }

                _selectedProfile = value;
                // Writes the name into shared state, which GetPreferredEditingProfileName reads
                // back on later refreshes.
                ProfileEditorSelectionState.SetCleanupEditingProfileName(value?.Profile.ProfileName);
                OnPropertyChanged(nameof(SelectedProfile));
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(CanCreateNewProfile));
                OnPropertyChanged(nameof(CanSaveSelectedProfile));
                OnPropertyChanged(nameof(CanSaveAsProfile));
                OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
                OnPropertyChanged(nameof(CanDeleteSelectedProfile));
                OnPropertyChanged(nameof(SelectedProfileSummary));

                // Outside RefreshProfiles, choosing a profile loads its values and discards any
                // unsaved edits by resetting the baseline.
                if (!_isApplyingProfileSelection && value is not null)
                {
                    ApplySelectedProfile(value.Profile, resetDirtyBaseline: true);
                }
            }
        }

        public CleanupProfileListItem? PendingSelectedProfile
        {
            get => _pendingSelectedProfile;
            set
            {
                if (ReferenceEquals(_pendingSelectedProfile, value))
                {
                    return;
                }

                _pendingSelectedProfile = value;
                OnPropertyChanged(nameof(PendingSelectedProfile));
            }
        }

        public bool HasSelectedProfile => SelectedProfile is not null;

        /// <summary>
        /// Always true; it is still notified alongside the other command flags.
        /// </summary>
        public bool CanCreateNewProfile => true;

        /// <summary>
        /// Saving needs all three conditions: a selected profile, both validation messages empty,
        /// and a difference from the baseline.
        /// </summary>
        public bool CanSaveSelectedProfile => SelectedProfile is not null && IsValid && IsDirty;

        public bool CanSaveAsProfile => IsValid;

        public bool CanSetSelectedProfileAsDefault => SelectedProfile is not null && !SelectedProfile.IsDefault;

        public bool CanDeleteSelectedProfile => SelectedProfile is not null && !SelectedProfile.IsBuiltIn;

        public bool CanSaveCleanupOnStartup => CleanupOnStartup != _savedCleanupOnStartup;

        /// <summary>
        /// Picks one of four texts by the IsDefault and IsBuiltIn flags, or an instruction when
        /// nothing is selected.
        /// </summary>
        public string SelectedProfileSummary =>
            SelectedProfile is null
                ? "Select an editing cleanup profile to open its search scope and deletion timing. The saved default and execution cleanup profile are separate."
                : SelectedProfile.IsDefault && SelectedProfile.IsBuiltIn
                    ? "Editing this built-in cleanup profile does not change the saved default or the execution cleanup profile. This profile is currently the saved default."
                    : SelectedProfile.IsDefault
                        ? "Editing this custom cleanup profile does not change the saved default or the execution cleanup profile. This profile is currently the saved default."
                        : SelectedProfile.IsBuiltIn
                            ? "Editing this built-in cleanup profile does not change the saved default or the execution cleanup profile. Use Set as Default to change the saved default."
                            : "Editing this custom cleanup profile does not change the saved default or the execution cleanup profile. Use Set as Default to change the saved default.";

        /// <summary>
        /// Reads the stored messages, so the result is only current after Validate has run.
        /// </summary>
        public bool IsValid => string.IsNullOrEmpty(CleanupOuValidationMessage) &&
                               string.IsNullOrEmpty(CleanupThresholdValidationMessage);

        public bool IsDirty
        {
            get => _isDirty;
            private set
            {
                if (_isDirty == value)
                {
                    return;
                }

                _isDirty = value;
                OnPropertyChanged(nameof(IsDirty));
                OnPropertyChanged(nameof(FormStateText));
            }
        }

        public string FormStateText => IsDirty ? "Unsaved changes pending." : "All changes saved.";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The list is refreshed first so SelectedProfile exists. Loading the startup flag then
        /// runs RecalculateState against the old baseline, and the final apply or capture resets
        /// it.
        /// </summary>
        public void Load()
        {
            RefreshProfiles(GetPreferredEditingProfileName());
            LoadCleanupOnStartupSetting();

            if (SelectedProfile is not null)
            {
                ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
            }
            else
            {
                CaptureCurrentStateAsBaseline();
            }

            RecalculateState();
        }

        /// <summary>
        /// Reloads the startup flag and the last saved selection, then reapplies the stored values
        /// with a fresh baseline, overwriting whatever is typed.
        /// </summary>
        public void DiscardChanges()
        {
            LoadCleanupOnStartupSetting();
            RefreshProfiles(_lastSavedProfileName);
            if (SelectedProfile is not null)
            {
                ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
            }
            RecalculateState();
        }

        /// <summary>
        /// CreateCurrentProfileSnapshot does not set IsBuiltIn or ProfileId, so they are copied
        /// from the selected item. Returns true when the re-baseline leaves the form clean.
        /// </summary>
        public bool SaveSelectedProfile()
        {
            if (!CanSaveSelectedProfile || SelectedProfile is null)
            {
                return false;
            }

            var snapshot = CreateCurrentProfileSnapshot(SelectedProfile.Profile.ProfileName);
            snapshot.IsBuiltIn = SelectedProfile.IsBuiltIn;
            snapshot.ProfileId = SelectedProfile.Profile.ProfileId;
            CleanupProfileService.SaveProfile(snapshot);
            // The startup flag is written only when it differs from its saved value; that path
            // shows its own overlay before the profile one.
            if (CanSaveCleanupOnStartup)
            {
                SaveCleanupOnStartup();
            }

            RefreshProfiles(snapshot.ProfileName);

            if (SelectedProfile is not null)
            {
                ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
            }
            else
            {
                CaptureCurrentStateAsBaseline();
            }

            RecalculateState();
            ShowSaveOverlay("Cleanup profile saved.");
            return !IsDirty;
        }

        /// <summary>
        /// Trims the name and returns false when it is blank. It does not check for duplicates;
        /// ProfileNameExists does that separately.
        /// </summary>
        public bool CreateNewProfile(string profileName)
        {
            var normalizedName = profileName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            // The new profile carries only its name and IsBuiltIn = false; all other values come
            // from a default CleanupProfile after SanitizeProfile.
            CleanupProfileService.SaveProfile(CleanupProfileMapper.SanitizeProfile(new CleanupProfile
            {
                ProfileName = normalizedName,
                IsBuiltIn = false
            }));
            RefreshProfiles(normalizedName);
            // Selecting and applying the new profile replaces any unsaved field edits.
            if (SelectedProfile is not null)
            {
                ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
            }
            else
            {
                CaptureCurrentStateAsBaseline();
            }
            RecalculateState();
            ShowSaveOverlay("Cleanup profile created.");
            return true;
        }

        /// <summary>
        /// Stores the typed values under a new custom name. Threshold text that is unparsable or
        /// negative goes through the snapshot and is stored as 0.
        /// </summary>
        public bool SaveAsProfile(string profileName)
        {
            var normalizedName = profileName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            var snapshot = CreateCurrentProfileSnapshot(normalizedName);
            snapshot.IsBuiltIn = false;
            CleanupProfileService.SaveProfile(snapshot);
            // RefreshProfiles selects the new name without applying it, so the typed values stay
            // in the fields and become the new baseline.
            RefreshProfiles(normalizedName);
            CaptureCurrentStateAsBaseline();
            RecalculateState();
            ShowSaveOverlay("Cleanup profile saved.");
            return true;
        }

        /// <summary>
        /// Refreshing rebuilds the items so IsDefault moves to the new profile. Updating
        /// _lastSavedDefaultProfileName keeps the default change from counting as dirty.
        /// </summary>
        public void SetSelectedProfileAsDefault()
        {
            if (SelectedProfile is null)
            {
                return;
            }

            CleanupProfileService.SaveDefaultProfileName(SelectedProfile.Profile.ProfileName);
            // The same name is reselected without applying, so unsaved field edits survive and
            // still count as dirty.
            RefreshProfiles(SelectedProfile.Profile.ProfileName);
            _lastSavedDefaultProfileName = CleanupProfileService.LoadDefaultProfileName();
            RecalculateState();
            ShowSaveOverlay("Default cleanup profile saved.");
        }

        /// <summary>
        /// Only custom profiles can be deleted. The custom list is rewritten without every entry
        /// whose name matches, ignoring case.
        /// </summary>
        public void DeleteSelectedProfile()
        {
            if (!CanDeleteSelectedProfile || SelectedProfile is null)
            {
                return;
            }

            var deletedProfileName = SelectedProfile.Profile.ProfileName;
            CleanupProfileService.SaveCustomProfiles(
                CleanupProfileService.LoadCustomProfiles()
                    .Where(profile => !string.Equals(profile.ProfileName, deletedProfileName, StringComparison.OrdinalIgnoreCase))
                    .ToList());
            // Clearing the shared editing name makes RefreshProfiles fall back to the default
            // profile, then the built-in default, then the first item.
            if (string.Equals(ProfileEditorSelectionState.CleanupEditingProfileName, deletedProfileName, StringComparison.OrdinalIgnoreCase))
            {
                ProfileEditorSelectionState.SetCleanupEditingProfileName(string.Empty);
            }
            RefreshProfiles(GetPreferredEditingProfileName());

            if (SelectedProfile is not null)
            {
                ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
            }
            else
            {
                CaptureCurrentStateAsBaseline();
            }
            ShowSaveOverlay("Cleanup profile deleted.");
        }

        /// <summary>
        /// Loads the config, changes only CleanupOnStartup on the clone, saves it and logs an entry
        /// naming the current user.
        /// </summary>
        public void SaveCleanupOnStartup()
        {
            var config = TerminationConfigService.Load().Clone();
            config.CleanupOnStartup = CleanupOnStartup;
            TerminationConfigService.Save(config);
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Startup Cleanup Setting Saved",
                Summary = CleanupOnStartup
                    ? "Enabled cleanup on startup."
                    : "Disabled cleanup on startup.",
                Details = $"Run Cleanup On Startup: {(CleanupOnStartup ? "Enabled" : "Disabled")}",
                PerformedBy = Environment.UserName
            });

            // After recording the saved value, CanSaveCleanupOnStartup turns false and the flag no
            // longer makes the form dirty.
            _savedCleanupOnStartup = CleanupOnStartup;
            OnPropertyChanged(nameof(CanSaveCleanupOnStartup));
            RecalculateState();
            ShowSaveOverlay("Startup cleanup setting saved.");
        }

        /// <summary>
        /// Null is ignored. With resetDirtyBaseline true the setter loads the profile and
        /// re-baselines, but reselecting the same instance does nothing.
        /// </summary>
        public void ActivateProfile(CleanupProfileListItem? profile, bool resetDirtyBaseline = true)
        {
            if (profile is null)
            {
                return;
            }

            PendingSelectedProfile = profile;

            if (resetDirtyBaseline)
            {
                SelectedProfile = profile;
            }
            else
            {
                // SelectedProfile and the baseline stay as they are, so the loaded values count as
                // unsaved edits to the currently selected profile.
                ApplySelectedProfile(profile.Profile, resetDirtyBaseline: false);
            }
        }

        public void RevertPendingProfileSelection()
        {
            PendingSelectedProfile = SelectedProfile;
        }

        /// <summary>
        /// Matches trimmed names against every loaded profile, ignoring case; blank input returns
        /// false.
        /// </summary>
        public bool ProfileNameExists(string profileName)
        {
            var normalizedName = profileName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedName))
            {
                return false;
            }

            return CleanupProfileService.LoadProfiles()
                .Any(profile => string.Equals(profile.ProfileName, normalizedName, StringComparison.OrdinalIgnoreCase));
        }

        public string GetSuggestedNewProfileName() => "New Cleanup Profile";

        /// <summary>
        /// Appends " Copy" to the selected name, so "Quarterly" becomes "Quarterly Copy"; with
        /// nothing selected it returns the same text as GetSuggestedNewProfileName.
        /// </summary>
        public string GetSuggestedSaveAsProfileName()
        {
            if (SelectedProfile is null)
            {
                return "New Cleanup Profile";
            }

            if (SelectedProfile.IsBuiltIn)
            {
                return $"{SelectedProfile.Profile.ProfileName} Copy";
            }

            return $"{SelectedProfile.Profile.ProfileName} Copy";
        }

        /// <summary>
        /// Each field assignment recalculates against the old baseline. The optional capture then
        /// resets it, and the final recalculation clears or sets IsDirty. A threshold of 90 becomes
        /// the text "90".
        /// </summary>
        private void ApplySelectedProfile(CleanupProfile profile, bool resetDirtyBaseline = false)
        {
            CleanupOu = profile.CleanupOu;
            CleanupThresholdDaysText = profile.CleanupThresholdDays.ToString();

            if (resetDirtyBaseline)
            {
                CaptureCurrentStateAsBaseline();
            }

            RecalculateState();
        }

        /// <summary>
        /// Marks an item as default by a case-insensitive name match against the stored default
        /// name.
        /// </summary>
        private void RefreshProfiles(string? preferredProfileName = null)
        {
            var defaultProfileName = CleanupProfileService.LoadDefaultProfileName();
            var options = CleanupProfileService.LoadProfiles()
                .Select(profile => new CleanupProfileListItem(
                    profile,
                    string.Equals(profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            ProfileOptions.Clear();
            foreach (var profile in options)
            {
                ProfileOptions.Add(profile);
            }

            // A blank argument falls back to the shared editing name; any other argument is
            // trimmed.
            var preferredName = string.IsNullOrWhiteSpace(preferredProfileName)
                ? GetPreferredEditingProfileName()
                : preferredProfileName.Trim();

            var selected = !string.IsNullOrWhiteSpace(preferredName)
                ? ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, preferredName, StringComparison.OrdinalIgnoreCase))
                : null;

            // Fallback order after the preferred name: the saved default, then the built-in
            // default name, then the first item, else null. For example, if the preferred "Old" is
            // gone and the default "Quarterly" exists, Quarterly is selected.
            selected ??= ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase));
            selected ??= ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, CleanupProfileService.DefaultBuiltInProfileName, StringComparison.OrdinalIgnoreCase));
            selected ??= ProfileOptions.FirstOrDefault();

            // The finally block resets the flag even if a change handler throws, so later
            // selections still apply their profiles.
            _isApplyingProfileSelection = true;
            try
            {
                SelectedProfile = selected;
                PendingSelectedProfile = selected;
            }
            finally
            {
                _isApplyingProfileSelection = false;
            }

            // When the selection stays null, the setter returns early without notifying; these
            // calls refresh the bindings in that case too.
            OnPropertyChanged(nameof(HasSelectedProfile));
            OnPropertyChanged(nameof(CanCreateNewProfile));
            OnPropertyChanged(nameof(CanSaveSelectedProfile));
            OnPropertyChanged(nameof(CanSaveAsProfile));
            OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
            OnPropertyChanged(nameof(CanDeleteSelectedProfile));
            OnPropertyChanged(nameof(SelectedProfileSummary));
        }

        private static string? GetPreferredEditingProfileName()
        {
            return ProfileEditorSelectionState.CleanupEditingProfileName;
        }

        /// <summary>
        /// Validate runs first because IsValid and the command flags read the messages it sets.
        /// </summary>
        private void RecalculateState()
        {
            Validate();
            IsDirty = IsCurrentStateDirty();
            OnPropertyChanged(nameof(IsValid));
            OnPropertyChanged(nameof(CanCreateNewProfile));
            OnPropertyChanged(nameof(CanSaveSelectedProfile));
            OnPropertyChanged(nameof(CanSaveAsProfile));
            OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
            OnPropertyChanged(nameof(CanDeleteSelectedProfile));
        }

        /// <summary>
        /// With empty text, "Cleanup threshold is required." is set; for "-5" and "abc" the
        /// non-negative message appears; "12" passes. The OU is only checked for blank text.
        /// </summary>
        private bool Validate()
        {
            CleanupOuValidationMessage = string.IsNullOrWhiteSpace(CleanupOu)
                ? "Cleanup OU is required."
                : string.Empty;

            CleanupThresholdValidationMessage = string.IsNullOrWhiteSpace(CleanupThresholdDaysText)
                ? "Cleanup threshold is required."
                : int.TryParse(CleanupThresholdDaysText, out var parsed) && parsed >= 0
                    ? string.Empty
                    : "Cleanup threshold must be a non-negative whole number.";

            OnPropertyChanged(nameof(IsValid));
            return IsValid;
        }

        private CleanupProfile CreateCurrentProfileSnapshot(string profileName)
        {
            // The OU is trimmed and an invalid threshold is stored as 0. Both sides of
            // ProfilesMatch come through here, except the empty baseline used when nothing is
            // selected.
            return CleanupProfileMapper.SanitizeProfile(new CleanupProfile
            {
                ProfileName = profileName,
                CleanupOu = CleanupOu.Trim(),
                CleanupThresholdDays = int.TryParse(CleanupThresholdDaysText, out var parsed) && parsed >= 0
                    ? parsed
                    : 0
            });
        }

        /// <summary>
        /// The startup baseline comes from the stored config rather than from the property, so an
        /// unsaved flag change stays dirty after capture.
        /// </summary>
        private void CaptureCurrentStateAsBaseline()
        {
            _lastSavedProfileSnapshot = SelectedProfile is null
                ? new CleanupProfile()
                : CreateCurrentProfileSnapshot(SelectedProfile.Profile.ProfileName);
            _lastSavedProfileName = SelectedProfile?.Profile.ProfileName?.Trim() ?? string.Empty;
            _lastSavedDefaultProfileName = CleanupProfileService.LoadDefaultProfileName();
            _savedCleanupOnStartup = TerminationConfigService.Load().CleanupOnStartup;
            OnPropertyChanged(nameof(CanSaveCleanupOnStartup));
        }

        /// <summary>
        /// Typing "030" over a baseline of 30 parses to the same number and leaves the form clean.
        /// </summary>
        private bool IsCurrentStateDirty()
        {
            var profileName = SelectedProfile?.Profile.ProfileName?.Trim() ?? string.Empty;
            if (!string.Equals(profileName, _lastSavedProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!ProfilesMatch(CreateCurrentProfileSnapshot(profileName), _lastSavedProfileSnapshot))
            {
                return true;
            }

            // A default name changed elsewhere since the baseline also counts as unsaved.
            if (!string.Equals(CleanupProfileService.LoadDefaultProfileName(), _lastSavedDefaultProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return CleanupOnStartup != _savedCleanupOnStartup;
        }

        /// <summary>
        /// Any exception while reading the config sets the flag to false; either way the setter
        /// recalculates state.
        /// </summary>
        private void LoadCleanupOnStartupSetting()
        {
            try
            {
                CleanupOnStartup = TerminationConfigService.Load().CleanupOnStartup;
            }
            catch
            {
                CleanupOnStartup = false;
            }
        }

        private static void ShowSaveOverlay(string message)
        {
            // A blank message is replaced by "Saved.".
            ShellSaveConfirmationService.Show(string.IsNullOrWhiteSpace(message) ? "Saved." : message);
        }

        private static bool ProfilesMatch(CleanupProfile left, CleanupProfile right)
        {
            // Names are compared ignoring case, but the OU uses ordinal comparison, so "OU=Stale"
            // versus "ou=stale" counts as a change; ProfileId is not compared.
            return string.Equals(left.ProfileName, right.ProfileName, StringComparison.OrdinalIgnoreCase) &&
                   left.IsBuiltIn == right.IsBuiltIn &&
                   string.Equals(left.CleanupOu, right.CleanupOu, StringComparison.Ordinal) &&
                   left.CleanupThresholdDays == right.CleanupThresholdDays;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// IsDefault is fixed when the item is built, so RefreshProfiles must rebuild the items
        /// after the default changes.
        /// </summary>
        public sealed class CleanupProfileListItem
        {
            public CleanupProfileListItem(CleanupProfile profile, bool isDefault)
            {
                // Keeps the result of Clone rather than the instance passed in.
                Profile = profile.Clone();
                IsDefault = isDefault;
            }

            public CleanupProfile Profile { get; }

            public bool IsDefault { get; }

            public bool IsBuiltIn => Profile.IsBuiltIn;

            /// <summary>
            /// Tags are appended in a fixed order, so a built-in default labelled "Standard" shows
            /// as "Standard (Built-in, Default)".
            /// </summary>
            public string DisplayName
            {
                get
                {
                    var tags = new List<string>();
                    if (Profile.IsBuiltIn)
                    {
                        tags.Add("Built-in");
                    }

                    if (IsDefault)
                    {
                        tags.Add("Default");
                    }

                    var displayName = Profile.DisplayLabel;
                    return tags.Count == 0 ? displayName : $"{displayName} ({string.Join(", ", tags)})";
                }
            }
        }
    }
}
