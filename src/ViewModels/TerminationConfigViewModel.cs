/*
 * Backs an editor for termination settings and named termination profiles, exposing each setting
 * as a bindable property. Every editable setter stores its value, raises change notifications and
 * calls RecalculateState. RecalculateState rebuilds a TerminationConfig from the fields, validates
 * it and recomputes IsDirty against a baseline taken by CaptureCurrentStateAsBaseline. That
 * baseline has three parts: a snapshot of the selected profile, that profile's name, and a config
 * whose execution, cleanup OU, threshold and cleanup-on-startup values exist only in the global
 * config. Selecting a profile overlays the stored TerminationProfile onto the last persisted base
 * config through TerminationProfileMapper. The save paths write the profile store, the config
 * store or both. Group and attribute searches run asynchronously against directory lookup
 * services; each cancels its superseded query through its own CancellationTokenSource and hides
 * entries already in the managed lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.ViewModels;

public sealed class TerminationConfigViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Custom attribute names typed into the attribute search must start with an ASCII letter,
    /// followed only by letters, digits or hyphens. For example, "employeeID" and "x-custom1"
    /// match, while "2fa", "my_attr" and "a b" do not.
    /// </summary>
    private static readonly Regex AttributeNamePattern = new("^[A-Za-z][A-Za-z0-9-]*$", RegexOptions.Compiled);
    private ExecutionMode _executionMode;
    private TerminationMode _defaultTerminationMode;
    private bool _cleanupOnStartup;
    private bool _enableJobTitleUpdate;
    private GroupHandlingMode _groupHandlingMode;
    private bool _isGroupSearchDropdownVisible;
    /// <summary>
    /// Set while a chosen search result writes its text into GroupSearchText or while the search is
    /// being cleared. The text setter then keeps the selection, and UpdateGroupSearchResultsAsync
    /// returns at once instead of starting a new directory query.
    /// </summary>
    private bool _isApplyingSelectedGroupResult;
    private GroupSearchItem? _selectedGroupResult;
    /// <summary>
    /// Token source for the group search in flight. Each new query cancels and disposes the
    /// previous source, so a slow earlier response is discarded rather than overwriting newer
    /// results.
    /// </summary>
    private CancellationTokenSource? _groupSearchCts;
    private bool _isGroupSearchFeedbackError;
    private AttributeHandlingMode _attributeHandlingMode;
    private bool _isAttributeSearchDropdownVisible;
    private bool _isApplyingSelectedAttributeResult;
    private AttributeSearchItem? _selectedAttributeResult;
    private CancellationTokenSource? _attributeSearchCts;
    private bool _isAttributeSearchFeedbackError;
    private string _disabledOu = string.Empty;
    private string _cleanupOu = string.Empty;
    private string _cleanupThresholdDaysText = "30";
    private bool _enableDescriptionUpdate = true;
    private string _descriptionTemplate = "Delete {deleteDate}";
    private string _replacementJobTitle = string.Empty;
    private bool _makeAccountEligibleForCleanup = true;
    private string _groupSearchText = string.Empty;
    private string _groupSearchFeedbackMessage = string.Empty;
    private string _attributeSearchText = string.Empty;
    private string _attributeSearchFeedbackMessage = string.Empty;
    private string _disabledOuValidationMessage = string.Empty;
    private string _cleanupOuValidationMessage = string.Empty;
    private string _cleanupThresholdValidationMessage = string.Empty;
    private string _descriptionTemplateValidationMessage = string.Empty;
    private string _replacementJobTitleValidationMessage = string.Empty;
    private string _managedGroupEntriesValidationMessage = string.Empty;
    private string _managedAttributeEntriesValidationMessage = string.Empty;
    /// <summary>
    /// Case-insensitive map from a group's canonical identifier to the friendlier label captured
    /// when the group was added from a search result. ApplyConfig clears it, so entries loaded from
    /// storage show their raw identifiers until they are re-added.
    /// </summary>
    private readonly Dictionary<string, string> _managedGroupEntryLabels = new(StringComparer.OrdinalIgnoreCase);
    private bool _isDirty;
    private bool _isSaveOverlayVisible;
    private string _saveOverlayMessage = "Termination settings saved.";
    private System.Windows.Threading.DispatcherTimer? _saveOverlayTimer;
    /// <summary>
    /// The config as last read back from TerminationConfigService. When a profile is applied with a
    /// baseline reset, the profile is overlaid onto a clone of this config, so execution-only
    /// settings come from persisted state and not from unsaved form values.
    /// </summary>
    private TerminationConfig _lastSavedBaseConfig = TerminationConfig.CreateDefault();
    /// <summary>
    /// Baseline config for dirty tracking. HasUnsavedExecutionSettings compares the four
    /// execution-only fields against it, and DiscardChanges restores the form from it.
    /// </summary>
    private TerminationConfig _lastSavedConfig = TerminationConfig.CreateDefault();
    /// <summary>
    /// Snapshot of the selected profile's editable content taken at the last baseline.
    /// IsCurrentStateDirty builds a fresh snapshot and compares it with this one field by field
    /// through ProfilesMatch.
    /// </summary>
    private TerminationProfile _lastSavedSelectedProfileSnapshot = new();
    private string _lastSavedProfileName = string.Empty;
    /// <summary>
    /// True only while RefreshProfiles assigns SelectedProfile. It stops the setter from applying
    /// the profile, because each caller decides afterwards whether and how to apply it.
    /// </summary>
    private bool _isApplyingProfileSelection;
    private TerminationProfileListItem? _selectedProfile;
    /// <summary>
    /// The profile shown as chosen in the picker. It can run ahead of SelectedProfile until
    /// ActivateProfile commits it or RevertPendingProfileSelection restores the committed one.
    /// </summary>
    private TerminationProfileListItem? _pendingSelectedProfile;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Outcome of SaveSelectedProfile. ValidationFailed also covers the case where no profile is
    /// selected or nothing is dirty, because those are gated by the same check.
    /// </summary>
    public enum ProfileSaveResult
    {
        Saved,
        ValidationFailed
    }

    /// <summary>
    /// Fills the option lists before hooking the collection handlers, then calls Load. Because the
    /// handlers exist before Load runs, the entries ApplyConfig adds already refresh the derived
    /// properties and rerun validation.
    /// </summary>
    public TerminationConfigViewModel()
    {
        DefaultTerminationModeOptions = new ObservableCollection<TerminationModeOption>
        {
            new(TerminationMode.DisableAndMove),
            new(TerminationMode.DeleteImmediately)
        };
        ExecutionModeOptions = new ObservableCollection<ExecutionModeOption>
        {
            new(ExecutionMode.DryRun),
            new(ExecutionMode.Live)
        };
        GroupHandlingModeOptions = new ObservableCollection<GroupHandlingModeOption>
        {
            new(GroupHandlingMode.ClearNone),
            new(GroupHandlingMode.ClearAll),
            new(GroupHandlingMode.ClearAllExcept),
            new(GroupHandlingMode.ClearOnly)
        };
        AttributeHandlingModeOptions = new ObservableCollection<AttributeHandlingModeOption>
        {
            new(AttributeHandlingMode.ClearNone),
            new(AttributeHandlingMode.ClearAll),
            new(AttributeHandlingMode.ClearAllExcept),
            new(AttributeHandlingMode.ClearOnly)
        };
        // Every add, remove or clear on the group list refreshes the list-derived properties,
        // reruns the search so newly added groups drop out of the results, and recomputes validity
        // and dirtiness. A Clear followed by three Adds therefore runs this handler four times.
        ManagedGroupEntries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasManagedGroupEntries));
            OnPropertyChanged(nameof(ManagedGroupDisplayEntries));
            // The search task is discarded on purpose. UpdateGroupSearchResultsAsync handles
            // cancellation and errors itself and reports failures through the feedback properties.
            _ = UpdateGroupSearchResultsAsync();
            RecalculateState();
        };
        // Mirrors the group handler for attributes. The rerun search removes the entry just added
        // from the visible results, and RecalculateState rechecks the Clear All Except and Clear
        // Only rule that at least one entry is present.
        ManagedAttributeEntries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasManagedAttributeEntries));
            OnPropertyChanged(nameof(ManagedAttributeDisplayEntries));
            _ = UpdateAttributeSearchResultsAsync();
            RecalculateState();
        };
        Load();
    }

    public ObservableCollection<TerminationModeOption> DefaultTerminationModeOptions { get; }

    public ObservableCollection<ExecutionModeOption> ExecutionModeOptions { get; }

    public ObservableCollection<GroupHandlingModeOption> GroupHandlingModeOptions { get; }

    public ObservableCollection<AttributeHandlingModeOption> AttributeHandlingModeOptions { get; }

    public ObservableCollection<string> ManagedGroupEntries { get; } = new();

    public ObservableCollection<GroupSearchItem> GroupSearchResults { get; } = new();

    public ObservableCollection<string> ManagedAttributeEntries { get; } = new();

    public ObservableCollection<AttributeSearchItem> AttributeSearchResults { get; } = new();

    public string DisabledOu
    {
        get => _disabledOu;
        set
        {
            // Each editable setter follows the same pattern: an equal value returns early so no
            // notifications or recalculation fire, and otherwise the field is stored, dependents
            // are notified and RecalculateState revalidates and recomputes IsDirty.
            if (_disabledOu == value)
            {
                return;
            }

            _disabledOu = value;
            OnPropertyChanged();
            // DisabledOuDisplay is derived from DisabledOu through
            // OrganizationalUnitDisplayService, so bindings to it need their own notification.
            OnPropertyChanged(nameof(DisabledOuDisplay));
            RecalculateState();
        }
    }

    public string CleanupOu
    {
        get => _cleanupOu;
        set
        {
            if (_cleanupOu == value)
            {
                return;
            }

            _cleanupOu = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CleanupOuDisplay));
            RecalculateState();
        }
    }

    /// <summary>
    /// The threshold is kept as raw text so invalid input such as "abc" or "-5" can stay visible
    /// and be flagged by Validate. CreateCurrentConfigOrDefault turns such text into 0.
    /// </summary>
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
            OnPropertyChanged();
            RecalculateState();
        }
    }

    public TerminationMode DefaultTerminationMode
    {
        get => _defaultTerminationMode;
        set
        {
            if (_defaultTerminationMode == value)
            {
                return;
            }

            _defaultTerminationMode = value;
            OnPropertyChanged();
            RecalculateState();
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
            OnPropertyChanged();
            RecalculateState();
        }
    }

    public bool EnableDescriptionUpdate
    {
        get => _enableDescriptionUpdate;
        set
        {
            if (_enableDescriptionUpdate == value)
            {
                return;
            }

            _enableDescriptionUpdate = value;
            OnPropertyChanged();
            // The template field's enabled state follows this flag, and Validate requires a
            // non-blank template only while the flag is true.
            OnPropertyChanged(nameof(IsDescriptionTemplateEnabled));
            RecalculateState();
        }
    }

    public string DescriptionTemplate
    {
        get => _descriptionTemplate;
        set
        {
            if (_descriptionTemplate == value)
            {
                return;
            }

            _descriptionTemplate = value;
            OnPropertyChanged();
            RecalculateState();
        }
    }

    public bool EnableJobTitleUpdate
    {
        get => _enableJobTitleUpdate;
        set
        {
            if (_enableJobTitleUpdate == value)
            {
                return;
            }

            _enableJobTitleUpdate = value;
            OnPropertyChanged();
            // The replacement title field's enabled state follows this flag, and Validate requires
            // a non-blank title only while the flag is true.
            OnPropertyChanged(nameof(IsReplacementJobTitleEnabled));
            RecalculateState();
        }
    }

    public string ReplacementJobTitle
    {
        get => _replacementJobTitle;
        set
        {
            if (_replacementJobTitle == value)
            {
                return;
            }

            _replacementJobTitle = value;
            OnPropertyChanged();
            RecalculateState();
        }
    }

    public GroupHandlingMode GroupHandlingMode
    {
        get => _groupHandlingMode;
        set
        {
            if (_groupHandlingMode == value)
            {
                return;
            }

            _groupHandlingMode = value;
            OnPropertyChanged();
            // Label, help text, list enablement and the Add button all depend on the mode, so each
            // is notified before the entries are renormalized.
            OnPropertyChanged(nameof(IsManagedGroupListEnabled));
            OnPropertyChanged(nameof(ManagedGroupEntriesLabel));
            OnPropertyChanged(nameof(ManagedGroupEntriesHelpText));
            OnPropertyChanged(nameof(CanAddManagedGroupEntry));
            // NormalizeManagedGroups may return a different list for the new mode. The collection
            // is rewritten only when the normalized sequence differs, and that rewrite fires the
            // CollectionChanged handler.
            NormalizeManagedGroupEntries();
            // In Clear None and Clear All the list is unused, so any pending search text, results
            // and selection are discarded. In the other two modes the current text is searched
            // again under the new mode's filtering.
            if (!IsManagedGroupListEnabled)
            {
                ClearGroupSearchState();
            }
            else
            {
                _ = UpdateGroupSearchResultsAsync();
            }

            RecalculateState();
        }
    }

    public string GroupSearchText
    {
        get => _groupSearchText;
        set
        {
            if (_groupSearchText == value)
            {
                return;
            }

            // Any text other than the picked result's display name drops the selection, so Add
            // stays enabled only while the box still shows the picked result. The guard flag skips
            // this while ApplySelectedGroupSearchResult or ClearGroupSearchState writes the text.
            if (!_isApplyingSelectedGroupResult
                && _selectedGroupResult is not null
                && !string.Equals(value, _selectedGroupResult.DisplayName, StringComparison.Ordinal))
            {
                _selectedGroupResult = null;
                OnPropertyChanged(nameof(HasSelectedGroupResult));
            }

            _groupSearchText = value;
            OnPropertyChanged();
            // Each keystroke starts a new search. The previous one is cancelled inside
            // UpdateGroupSearchResultsAsync, which keeps only the latest result set.
            _ = UpdateGroupSearchResultsAsync();
        }
    }

    public ExecutionMode ExecutionMode
    {
        get => _executionMode;
        set
        {
            if (_executionMode == value)
            {
                return;
            }

            _executionMode = value;
            OnPropertyChanged();
            RecalculateState();
        }
    }

    public bool MakeAccountEligibleForCleanup
    {
        get => _makeAccountEligibleForCleanup;
        set
        {
            if (_makeAccountEligibleForCleanup == value)
            {
                return;
            }

            _makeAccountEligibleForCleanup = value;
            OnPropertyChanged();
            // The help text wording switches with this flag, so it is notified alongside the flag
            // itself.
            OnPropertyChanged(nameof(CleanupEligibilityHelpText));
            RecalculateState();
        }
    }

    public AttributeHandlingMode AttributeHandlingMode
    {
        get => _attributeHandlingMode;
        set
        {
            if (_attributeHandlingMode == value)
            {
                return;
            }

            _attributeHandlingMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsManagedAttributeListEnabled));
            OnPropertyChanged(nameof(ManagedAttributeEntriesLabel));
            OnPropertyChanged(nameof(ManagedAttributeEntriesHelpText));
            OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
            // Same renormalization and search reset as the group mode setter, applied to the
            // attribute list.
            NormalizeManagedAttributeEntries();
            if (!IsManagedAttributeListEnabled)
            {
                ClearAttributeSearchState();
            }
            else
            {
                _ = UpdateAttributeSearchResultsAsync();
            }

            RecalculateState();
        }
    }

    public string AttributeSearchText
    {
        get => _attributeSearchText;
        set
        {
            if (_attributeSearchText == value)
            {
                return;
            }

            // Same selection-drop rule as groups. CanAddManagedAttributeEntry is also raised here
            // because it changes with the selection.
            if (!_isApplyingSelectedAttributeResult
                && _selectedAttributeResult is not null
                && !string.Equals(value, _selectedAttributeResult.DisplayName, StringComparison.Ordinal))
            {
                _selectedAttributeResult = null;
                OnPropertyChanged(nameof(HasSelectedAttributeResult));
                OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
            }

            _attributeSearchText = value;
            OnPropertyChanged();
            // CanAddManagedAttributeEntry also depends on the typed text through
            // CanAddCustomAttributeEntry, so it is raised on every text change, not only when a
            // selection is dropped.
            OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
            _ = UpdateAttributeSearchResultsAsync();
        }
    }

    /// <summary>
    /// The seven validation message setters are private. Only Validate writes them, and an empty
    /// string means the field passed.
    /// </summary>
    public string DisabledOuValidationMessage
    {
        get => _disabledOuValidationMessage;
        private set
        {
            if (_disabledOuValidationMessage == value)
            {
                return;
            }

            _disabledOuValidationMessage = value;
            OnPropertyChanged();
        }
    }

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
            OnPropertyChanged();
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
            OnPropertyChanged();
        }
    }

    public string DescriptionTemplateValidationMessage
    {
        get => _descriptionTemplateValidationMessage;
        private set
        {
            if (_descriptionTemplateValidationMessage == value)
            {
                return;
            }

            _descriptionTemplateValidationMessage = value;
            OnPropertyChanged();
        }
    }

    public string ReplacementJobTitleValidationMessage
    {
        get => _replacementJobTitleValidationMessage;
        private set
        {
            if (_replacementJobTitleValidationMessage == value)
            {
                return;
            }

            _replacementJobTitleValidationMessage = value;
            OnPropertyChanged();
        }
    }

    public string ManagedGroupEntriesValidationMessage
    {
        get => _managedGroupEntriesValidationMessage;
        private set
        {
            if (_managedGroupEntriesValidationMessage == value)
            {
                return;
            }

            _managedGroupEntriesValidationMessage = value;
            OnPropertyChanged();
        }
    }

    public string ManagedAttributeEntriesValidationMessage
    {
        get => _managedAttributeEntriesValidationMessage;
        private set
        {
            if (_managedAttributeEntriesValidationMessage == value)
            {
                return;
            }

            _managedAttributeEntriesValidationMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Recomputed on every read from the seven messages, so it reflects only the last Validate run.
    /// RecalculateState runs Validate on each edit, which keeps it current.
    /// </summary>
    public bool IsValid =>
        string.IsNullOrEmpty(DisabledOuValidationMessage)
        && string.IsNullOrEmpty(CleanupOuValidationMessage)
        && string.IsNullOrEmpty(CleanupThresholdValidationMessage)
        && string.IsNullOrEmpty(DescriptionTemplateValidationMessage)
        && string.IsNullOrEmpty(ReplacementJobTitleValidationMessage)
        && string.IsNullOrEmpty(ManagedGroupEntriesValidationMessage)
        && string.IsNullOrEmpty(ManagedAttributeEntriesValidationMessage);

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
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSave));
        }
    }

    /// <summary>
    /// Saving needs both a passing validation and a difference from the baseline.
    /// </summary>
    public bool CanSave => IsValid && IsDirty;

    /// <summary>
    /// Builds the current config on every read and compares all fields with a fresh default config
    /// through ConfigsMatch. It is true as soon as any single field differs from its default.
    /// </summary>
    public bool CanResetToDefaults => !ConfigsMatch(CreateCurrentConfigOrDefault(), TerminationConfig.CreateDefault());

    public string DisabledOuDisplay => OrganizationalUnitDisplayService.ToFriendlyPath(DisabledOu);

    public string CleanupOuDisplay => OrganizationalUnitDisplayService.ToFriendlyPath(CleanupOu);

    public string FormStateText => IsDirty
        ? "Unsaved changes pending."
        : "All changes saved.";

    public bool IsDescriptionTemplateEnabled => EnableDescriptionUpdate;

    public bool IsReplacementJobTitleEnabled => EnableJobTitleUpdate;

    public string CleanupEligibilityHelpText => MakeAccountEligibleForCleanup
        ? "When enabled, ADTermPro marks the account for the deferred cleanup pipeline using the current expiration-based mechanism."
        : "When disabled, the account is terminated but not queued for deferred cleanup.";

    /// <summary>
    /// The cleanup OU and threshold are validated only while CleanupOnStartup is on. Otherwise
    /// their contents are ignored by Validate.
    /// </summary>
    public bool RequiresCleanupConfiguration => CleanupOnStartup;

    /// <summary>
    /// Only Clear All Except and Clear Only read the group list. In Clear None and Clear All the
    /// list is disabled and its search is cleared.
    /// </summary>
    public bool IsManagedGroupListEnabled =>
        GroupHandlingMode is GroupHandlingMode.ClearAllExcept or GroupHandlingMode.ClearOnly;

    public string ManagedGroupEntriesLabel => GroupHandlingMode == GroupHandlingMode.ClearOnly
        ? "Groups to Remove"
        : "Groups to Preserve";

    public string ManagedGroupEntriesHelpText => GroupHandlingMode == GroupHandlingMode.ClearOnly
        ? "Only the groups listed below are removed during termination. Domain Users is always preserved."
        : "The groups listed below are preserved while other managed groups are cleared. Domain Users is always preserved.";

    /// <summary>
    /// Group entries can only be added from a picked search result. Unlike attributes, free text is
    /// never accepted as a group.
    /// </summary>
    public bool CanAddManagedGroupEntry => IsManagedGroupListEnabled && HasSelectedGroupResult;

    public bool HasManagedGroupEntries => ManagedGroupEntries.Count > 0;
    /// <summary>
    /// Rebuilt as a new list on every read. Each label comes from the remembered search label or
    /// falls back to the raw entry.
    /// </summary>
    public IReadOnlyList<ConfiguredEntryItem> ManagedGroupDisplayEntries => ManagedGroupEntries.Select(CreateManagedGroupDisplayEntry).ToList();
    public bool HasSelectedGroupResult => _selectedGroupResult is not null;
    public string GroupSearchFeedbackMessage
    {
        get => _groupSearchFeedbackMessage;
        private set
        {
            if (_groupSearchFeedbackMessage == value)
            {
                return;
            }

            _groupSearchFeedbackMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasGroupSearchFeedback));
        }
    }

    public bool HasGroupSearchFeedback => !string.IsNullOrWhiteSpace(GroupSearchFeedbackMessage);
    public bool IsGroupSearchFeedbackError
    {
        get => _isGroupSearchFeedbackError;
        private set
        {
            if (_isGroupSearchFeedbackError == value)
            {
                return;
            }

            _isGroupSearchFeedbackError = value;
            OnPropertyChanged();
        }
    }

    public bool IsManagedAttributeListEnabled =>
        AttributeHandlingMode is AttributeHandlingMode.ClearAllExcept or AttributeHandlingMode.ClearOnly;

    public string ManagedAttributeEntriesLabel => AttributeHandlingMode == AttributeHandlingMode.ClearOnly
        ? "Attributes to Clear"
        : "Attributes to Preserve";

    public string ManagedAttributeEntriesHelpText => AttributeHandlingMode == AttributeHandlingMode.ClearOnly
        ? "Only the attributes listed below are cleared during termination."
        : "The attributes listed below are preserved while other managed attributes are cleared.";

    /// <summary>
    /// An attribute can be added either from a picked search result or as a typed custom name that
    /// passes CanAddCustomAttributeEntry.
    /// </summary>
    public bool CanAddManagedAttributeEntry => IsManagedAttributeListEnabled
        && (HasSelectedAttributeResult || CanAddCustomAttributeEntry);

    public bool HasManagedAttributeEntries => ManagedAttributeEntries.Count > 0;
    public IReadOnlyList<ConfiguredEntryItem> ManagedAttributeDisplayEntries =>
        ManagedAttributeEntries.Select(CreateManagedAttributeDisplayEntry).ToList();
    public bool HasSelectedAttributeResult => _selectedAttributeResult is not null;
    public string AttributeSearchFeedbackMessage
    {
        get => _attributeSearchFeedbackMessage;
        private set
        {
            if (_attributeSearchFeedbackMessage == value)
            {
                return;
            }

            _attributeSearchFeedbackMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasAttributeSearchFeedback));
        }
    }

    public bool HasAttributeSearchFeedback => !string.IsNullOrWhiteSpace(AttributeSearchFeedbackMessage);
    public bool IsAttributeSearchFeedbackError
    {
        get => _isAttributeSearchFeedbackError;
        private set
        {
            if (_isAttributeSearchFeedbackError == value)
            {
                return;
            }

            _isAttributeSearchFeedbackError = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A typed name qualifies only if it matches AttributeNamePattern, the catalog allows it, it is
    /// not already listed and it is not the currently picked result. For example, with "Mail"
    /// listed, typing " mail " trims to "mail" and is rejected as a case-insensitive duplicate.
    /// </summary>
    public bool CanAddCustomAttributeEntry => IsManagedAttributeListEnabled
        && IsValidCustomAttributeQuery(AttributeSearchText)
        && TerminationManagedAttributeCatalog.IsSelectableManagedAttribute(AttributeSearchText)
        && !ManagedAttributeEntries.Any(entry => string.Equals(entry, AttributeSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
        && (_selectedAttributeResult is null
            || !string.Equals(_selectedAttributeResult.AttributeName, AttributeSearchText.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool IsSaveOverlayVisible
    {
        get => _isSaveOverlayVisible;
        private set
        {
            if (_isSaveOverlayVisible == value)
            {
                return;
            }

            _isSaveOverlayVisible = value;
            OnPropertyChanged();
        }
    }

    public string SaveOverlayMessage
    {
        get => _saveOverlayMessage;
        private set
        {
            if (_saveOverlayMessage == value)
            {
                return;
            }

            _saveOverlayMessage = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<TerminationProfileListItem> ProfileOptions { get; } = new();

    /// <summary>
    /// The setter is private; selection changes arrive through ActivateProfile and RefreshProfiles.
    /// Outside RefreshProfiles, a non-null value is applied at once onto the persisted base config,
    /// which replaces every profile-owned field in the form.
    /// </summary>
    public TerminationProfileListItem? SelectedProfile
    {
        get => _selectedProfile;
        private set
        {
            if (ReferenceEquals(_selectedProfile, value))
            {
                return;
            }

            _selectedProfile = value;
            // Publishes the editing profile name to shared state, which
            // GetPreferredEditingProfileName reads back on later loads. It passes null when no
            // profile is selected.
            ProfileEditorSelectionState.SetTerminationEditingProfileName(value?.Profile.ProfileName);
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSelectedProfile));
            OnPropertyChanged(nameof(IsBuiltInProfileSelected));
            OnPropertyChanged(nameof(CanCreateNewProfile));
            OnPropertyChanged(nameof(CanSaveAsProfile));
            OnPropertyChanged(nameof(CanSaveSelectedProfile));
            OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
            OnPropertyChanged(nameof(CanDeleteSelectedProfile));
            OnPropertyChanged(nameof(SelectedProfileSummary));

            // A null selection leaves the form as it is. Only a real profile is applied here, and
            // only when RefreshProfiles is not in control.
            if (!_isApplyingProfileSelection && value is not null)
            {
                ApplySelectedProfile(value.Profile, resetDirtyBaseline: true);
            }
        }
    }

    public TerminationProfileListItem? PendingSelectedProfile
    {
        get => _pendingSelectedProfile;
        set
        {
            if (ReferenceEquals(_pendingSelectedProfile, value))
            {
                return;
            }

            _pendingSelectedProfile = value;
            OnPropertyChanged();
        }
    }

    public bool HasSelectedProfile => SelectedProfile is not null;

    public bool IsBuiltInProfileSelected => SelectedProfile?.IsBuiltIn == true;

    public bool CanCreateNewProfile => true;

    /// <summary>
    /// Save As only needs valid input. A clean, unchanged state can still be saved under a new
    /// name.
    /// </summary>
    public bool CanSaveAsProfile => IsValid;

    /// <summary>
    /// Same rule as CanSave, kept separate so the profile save button has its own binding.
    /// </summary>
    public bool CanSaveSelectedProfile => IsValid && IsDirty;

    /// <summary>
    /// Setting a profile as default is offered only when it is not already the default.
    /// </summary>
    public bool CanSetSelectedProfileAsDefault => SelectedProfile is not null && !SelectedProfile.IsDefault;

    /// <summary>
    /// Built-in profiles cannot be deleted; only custom ones can.
    /// </summary>
    public bool CanDeleteSelectedProfile => SelectedProfile is not null && !SelectedProfile.IsBuiltIn;

    /// <summary>
    /// Picks one of five texts. No selection is checked first, then default-and-built-in, then
    /// default, then built-in, and finally the custom, non-default case.
    /// </summary>
    public string SelectedProfileSummary
    {
        get
        {
            if (SelectedProfile is null)
            {
                return "Select an editing profile to open its termination behavior. The saved default profile and the execution profile are separate.";
            }

            if (SelectedProfile.IsDefault && SelectedProfile.IsBuiltIn)
            {
                return "Editing this built-in profile does not change the saved default or the execution profile. This profile is currently the saved default.";
            }

            if (SelectedProfile.IsDefault)
            {
                return "Editing this custom profile does not change the saved default or the execution profile. This profile is currently the saved default.";
            }

            if (SelectedProfile.IsBuiltIn)
            {
                return "Editing this built-in profile does not change the saved default or the execution profile. Use Set as Default to change the saved default.";
            }

            return "Editing this custom profile does not change the saved default or the execution profile. Use Set as Default to change the saved default.";
        }
    }

    public bool IsGroupSearchDropdownVisible
    {
        get => _isGroupSearchDropdownVisible;
        private set
        {
            if (_isGroupSearchDropdownVisible == value)
            {
                return;
            }

            _isGroupSearchDropdownVisible = value;
            OnPropertyChanged();
        }
    }

    public bool IsAttributeSearchDropdownVisible
    {
        get => _isAttributeSearchDropdownVisible;
        private set
        {
            if (_isAttributeSearchDropdownVisible == value)
            {
                return;
            }

            _isAttributeSearchDropdownVisible = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Applies the persisted config and records it as both the base and the dirty baseline. It then
    /// rebuilds the profile list, preferring the shared editing name. If a profile is selected,
    /// that profile is overlaid onto the base config and becomes the baseline; otherwise the plain
    /// config is the baseline.
    /// </summary>
    public void Load()
    {
        var config = TerminationConfigService.Load();
        ApplyConfig(config);
        _lastSavedBaseConfig = config.Clone();
        _lastSavedConfig = config.Clone();
        RefreshProfiles(GetPreferredEditingProfileName());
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
    /// Puts the default config into the form without saving it. The base config is reread so later
    /// profile application still uses persisted execution settings. RefreshProfiles does not
    /// reapply the profile here, so the defaults stay on screen and the form reads as dirty
    /// wherever they differ from the baseline.
    /// </summary>
    public void ResetToDefaults()
    {
        var config = TerminationConfig.CreateDefault();
        ApplyConfig(config);
        _lastSavedBaseConfig = TerminationConfigService.Load().Clone();
        RefreshProfiles(GetPreferredEditingProfileName());
        RecalculateState();
    }

    /// <summary>
    /// Writes only the global config and leaves the profile store untouched, then takes the current
    /// form as the new baseline.
    /// </summary>
    public bool Save()
    {
        var config = CreateCurrentConfigOrDefault();

        if (!Validate(config))
        {
            return false;
        }

        PersistCurrentConfig(config);
        CaptureCurrentStateAsBaseline();
        RecalculateState();
        ShowSaveOverlay("Termination settings saved.");
        // After the baseline was just captured from this same state, IsDirty is normally false, so
        // the method normally returns true.
        return !IsDirty;
    }

    /// <summary>
    /// Restores the form from the baseline config and reselects the profile named at baseline time.
    /// That profile is then reapplied onto the persisted base config, so profile-owned fields come
    /// from the stored profile and execution fields from persisted state.
    /// </summary>
    public void DiscardChanges()
    {
        ApplyConfig(_lastSavedConfig.Clone());
        RefreshProfiles(_lastSavedProfileName);
        if (SelectedProfile is not null)
        {
            ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
        }

        RecalculateState();
    }

    /// <summary>
    /// Overwrites the selected profile with the form's profile-owned fields and saves the global
    /// config. It then reloads the list and reapplies the stored profile so the form and baseline
    /// reflect exactly what was written.
    /// </summary>
    public ProfileSaveResult SaveSelectedProfile()
    {
        if (!CanSaveSelectedProfile || SelectedProfile is null)
        {
            return ProfileSaveResult.ValidationFailed;
        }

        var config = CreateCurrentConfigOrDefault();
        if (!Validate(config))
        {
            return ProfileSaveResult.ValidationFailed;
        }

        // The snapshot is built with isBuiltIn false, so the built-in flag and ProfileId are
        // copied from the current selection to keep the written profile tied to the existing one.
        var profile = CreateCurrentProfileSnapshot(SelectedProfile.Profile.ProfileName);
        profile.IsBuiltIn = SelectedProfile.IsBuiltIn;
        profile.ProfileId = SelectedProfile.Profile.ProfileId;

        TerminationProfileService.SaveProfile(profile);
        PersistCurrentConfig(config);
        RefreshProfiles(profile.ProfileName);
        if (SelectedProfile is not null)
        {
            ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
        }
        else
        {
            CaptureCurrentStateAsBaseline();
        }
        RecalculateState();
        ShowSaveOverlay("Termination profile saved.");
        return ProfileSaveResult.Saved;
    }

    /// <summary>
    /// Creates a custom profile from default values, not from the form. A custom profile with the
    /// same name, compared case-insensitively, is replaced in place. The new profile is then
    /// selected and applied, which replaces any unsaved edits in the form.
    /// </summary>
    public bool CreateNewProfile(string profileName)
    {
        // A null name becomes empty and surrounding spaces are trimmed, so "  Ops  " is stored as
        // "Ops" and a blank name returns false.
        var normalizedName = profileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        var customProfiles = TerminationProfileService.LoadCustomProfiles().ToList();
        var existingIndex = customProfiles.FindIndex(profile => string.Equals(profile.ProfileName, normalizedName, StringComparison.OrdinalIgnoreCase));
        // Built with defaults and isBuiltIn false, so every created profile starts as a custom
        // profile with default termination behaviour.
        var profile = TerminationProfileMapper.CreateFromConfig(normalizedName, TerminationConfig.CreateDefault(), isBuiltIn: false);
        if (existingIndex >= 0)
        {
            customProfiles[existingIndex] = profile;
        }
        else
        {
            customProfiles.Add(profile);
        }

        TerminationProfileService.SaveCustomProfiles(customProfiles);
        RefreshProfiles(normalizedName);
        if (SelectedProfile is not null)
        {
            ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
        }
        else
        {
            CaptureCurrentStateAsBaseline();
        }
        RecalculateState();
        ShowSaveOverlay("Termination profile created.");
        return true;
    }

    /// <summary>
    /// Stores the form's profile-owned fields as a custom profile under the given name, replacing
    /// any custom profile with that name. It also saves the global config. The list is rebuilt with
    /// that name selected, but RefreshProfiles does not reapply it, so the form stays as it is and
    /// becomes the baseline.
    /// </summary>
    public bool SaveAsProfile(string profileName)
    {
        var normalizedName = profileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        var config = CreateCurrentConfigOrDefault();
        if (!Validate(config))
        {
            return false;
        }

        var customProfiles = TerminationProfileService.LoadCustomProfiles().ToList();
        var existingIndex = customProfiles.FindIndex(profile => string.Equals(profile.ProfileName, normalizedName, StringComparison.OrdinalIgnoreCase));
        // The snapshot is built from the form before the store is written, so it captures exactly
        // what was validated above.
        var profileSnapshot = CreateCurrentProfileSnapshot(normalizedName);

        if (existingIndex >= 0)
        {
            customProfiles[existingIndex] = profileSnapshot;
        }
        else
        {
            customProfiles.Add(profileSnapshot);
        }

        TerminationProfileService.SaveCustomProfiles(customProfiles);
        PersistCurrentConfig(config);
        RefreshProfiles(normalizedName);
        CaptureCurrentStateAsBaseline();
        RecalculateState();
        ShowSaveOverlay("Termination profile saved.");
        return true;
    }

    /// <summary>
    /// Stores only the default profile name and leaves the form untouched. RefreshProfiles rebuilds
    /// the list items so their IsDefault flags and display names reflect the new default.
    /// </summary>
    public void SetSelectedProfileAsDefault()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        TerminationProfileService.SaveDefaultProfileName(SelectedProfile.Profile.ProfileName);
        RefreshProfiles(SelectedProfile.Profile.ProfileName);
        RecalculateState();
        ShowSaveOverlay("Default termination profile saved.");
    }

    /// <summary>
    /// Removes every custom profile whose name matches the selection, compared case-insensitively.
    /// The gate rules out built-in profiles.
    /// </summary>
    public void DeleteSelectedProfile()
    {
        if (!CanDeleteSelectedProfile || SelectedProfile is null)
        {
            return;
        }

        var deletedProfileName = SelectedProfile.Profile.ProfileName;
        var remainingCustomProfiles = TerminationProfileService.LoadCustomProfiles()
            .Where(profile => !string.Equals(profile.ProfileName, deletedProfileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        TerminationProfileService.SaveCustomProfiles(remainingCustomProfiles);
        // Clears the shared editing name if it still points at the deleted profile. Otherwise the
        // fallback chain in RefreshProfiles would keep looking for it.
        if (string.Equals(ProfileEditorSelectionState.TerminationEditingProfileName, deletedProfileName, StringComparison.OrdinalIgnoreCase))
        {
            ProfileEditorSelectionState.SetTerminationEditingProfileName(string.Empty);
        }

        // The replacement selection follows the fallback chain in RefreshProfiles and is applied
        // with a baseline reset, so any unsaved edits are replaced.
        RefreshProfiles(GetPreferredEditingProfileName());
        if (SelectedProfile is not null)
        {
            ApplySelectedProfile(SelectedProfile.Profile, resetDirtyBaseline: true);
        }
        else
        {
            CaptureCurrentStateAsBaseline();
        }

        ShowSaveOverlay("Termination profile deleted.");
    }

    /// <summary>
    /// With resetDirtyBaseline true, the choice is committed through the SelectedProfile setter,
    /// which applies the profile onto the persisted base config. With false, SelectedProfile and
    /// the baseline stay as they are; only the profile's values are overlaid onto the current form,
    /// which can make the form dirty.
    /// </summary>
    public void ActivateProfile(TerminationProfileListItem? profile, bool resetDirtyBaseline = true)
    {
        if (profile is null)
        {
            return;
        }

        PendingSelectedProfile = profile;

        if (resetDirtyBaseline)
        {
            SelectedProfile = profile;
            return;
        }

        ApplySelectedProfile(profile.Profile, resetDirtyBaseline: false);
    }

    /// <summary>
    /// Puts the picker back on the committed profile after an abandoned switch.
    /// </summary>
    public void RevertPendingProfileSelection()
    {
        PendingSelectedProfile = SelectedProfile;
    }

    /// <summary>
    /// If the form's profile-owned fields equal the selected profile's stored values, the whole
    /// current state becomes the baseline. That includes execution-only settings, so differences in
    /// those are absorbed rather than reported.
    /// </summary>
    public void ReevaluateDirtyState()
    {
        var currentConfig = CreateCurrentConfigOrDefault();
        if (SelectedProfile is not null && ProfileMatchesCurrentSettings(currentConfig, SelectedProfile.Profile))
        {
            CaptureCurrentStateAsBaseline(currentConfig);
        }

        RecalculateState();
    }

    /// <summary>
    /// Runs the prompt evaluation only for its side effect of resetting the baseline when nothing
    /// differs; the decision itself is discarded.
    /// </summary>
    public void RefreshDirtyStateAgainstPersistedState()
    {
        EvaluateImportPromptDecision();
    }

    /// <summary>
    /// A prompt is needed when no profile is selected, when the form differs from the profile's
    /// stored values, or when execution-only settings differ from the baseline. When none of these
    /// hold, the base config is reread and the current state becomes the baseline.
    /// </summary>
    public ImportPromptDecision EvaluateImportPromptDecision()
    {
        // Captured before any baseline reset below, so the returned decision reports the dirtiness
        // that existed when the check began.
        var currentIsDirty = IsDirty;
        var currentConfig = CreateCurrentConfigOrDefault();
        var selectedProfile = SelectedProfile?.Profile;
        // FindProfileMismatch returns a description of the first differing field, or an empty
        // string when all profile-owned fields match.
        var firstMismatch = selectedProfile is null
            ? "No selected profile."
            : FindProfileMismatch(currentConfig, selectedProfile);
        var matchesSelectedProfileEditableContent = selectedProfile is not null && string.IsNullOrEmpty(firstMismatch);
        var shouldPrompt = !matchesSelectedProfileEditableContent || HasUnsavedExecutionSettings(currentConfig);

        if (!shouldPrompt)
        {
            _lastSavedBaseConfig = TerminationConfigService.Load().Clone();
            CaptureCurrentStateAsBaseline(currentConfig);
            RecalculateState();
        }

        return new ImportPromptDecision(
            selectedProfile?.ProfileId ?? string.Empty,
            selectedProfile?.ProfileName ?? string.Empty,
            currentIsDirty,
            matchesSelectedProfileEditableContent,
            shouldPrompt,
            string.IsNullOrEmpty(firstMismatch) ? string.Empty : firstMismatch);
    }

    /// <summary>
    /// Result of EvaluateImportPromptDecision. FirstMismatch is empty when nothing differs, and it
    /// reads "No selected profile." when there was nothing to compare.
    /// </summary>
    public sealed record ImportPromptDecision(
        string SelectedProfileId,
        string SelectedProfileName,
        bool CurrentIsDirty,
        bool MatchesSelectedProfileEditableContent,
        bool ShouldPrompt,
        string FirstMismatch);

    /// <summary>
    /// Adds the picked result's canonical identifier to the list and then resets the search box.
    /// </summary>
    public void AddManagedGroupEntry()
    {
        if (!CanAddManagedGroupEntry)
        {
            return;
        }

        if (_selectedGroupResult is null)
        {
            return;
        }

        var entry = _selectedGroupResult.CanonicalIdentifier;
        // In Clear Only mode the DomainUsersGroupName entry is refused and the search is simply
        // cleared, matching the help text that this group is always preserved. The search results
        // also hide it in this mode.
        if (string.Equals(entry, TerminationConfigService.DomainUsersGroupName, StringComparison.OrdinalIgnoreCase)
            && GroupHandlingMode == GroupHandlingMode.ClearOnly)
        {
            ClearGroupSearchState();
            return;
        }

        // A duplicate, compared case-insensitively, is skipped. Its display label is remembered
        // only when the entry is actually added.
        if (ManagedGroupEntries.All(existing => !string.Equals(existing, entry, StringComparison.OrdinalIgnoreCase)))
        {
            RememberManagedGroupDisplayLabel(_selectedGroupResult);
            ManagedGroupEntries.Add(entry);
        }

        NormalizeManagedGroupEntries();
        ClearGroupSearchState();
    }

    /// <summary>
    /// Removes the first case-insensitive match. An entry equal to DomainUsersGroupName is never
    /// removed here, and an unknown entry changes nothing.
    /// </summary>
    public void RemoveManagedGroupEntry(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        var match = ManagedGroupEntries.FirstOrDefault(item => string.Equals(item, entry, StringComparison.OrdinalIgnoreCase));
        if (match is not null && !string.Equals(match, TerminationConfigService.DomainUsersGroupName, StringComparison.OrdinalIgnoreCase))
        {
            ManagedGroupEntries.Remove(match);
        }

        // Renormalizing afterwards keeps the list in the form NormalizeManagedGroups expects for
        // the current mode.
        NormalizeManagedGroupEntries();
    }

    /// <summary>
    /// Uses the picked result's attribute name when there is one. Otherwise it uses the trimmed
    /// typed text, provided it qualifies as a custom entry.
    /// </summary>
    public void AddManagedAttributeEntry()
    {
        if (!CanAddManagedAttributeEntry)
        {
            return;
        }

        var entry = _selectedAttributeResult?.AttributeName?.Trim();
        if (string.IsNullOrWhiteSpace(entry) && CanAddCustomAttributeEntry)
        {
            entry = AttributeSearchText.Trim();
        }

        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        // A duplicate, compared case-insensitively, is skipped. The search state is cleared either
        // way so the box is ready for the next entry.
        if (ManagedAttributeEntries.All(existing => !string.Equals(existing, entry, StringComparison.OrdinalIgnoreCase)))
        {
            ManagedAttributeEntries.Add(entry);
        }

        ClearAttributeSearchState();
    }

    /// <summary>
    /// Removes the first case-insensitive match. The CollectionChanged handler then revalidates and
    /// refreshes the search.
    /// </summary>
    public void RemoveManagedAttributeEntry(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return;
        }

        var match = ManagedAttributeEntries.FirstOrDefault(item => string.Equals(item, entry, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            ManagedAttributeEntries.Remove(match);
        }
    }

    /// <summary>
    /// Writes backing fields directly so the setters' RecalculateState and search calls do not run
    /// once per field, then raises all notifications together at the end. Clearing and refilling
    /// the two lists still fires their CollectionChanged handlers, which revalidate against scalar
    /// fields that are already updated.
    /// </summary>
    private void ApplyConfig(TerminationConfig config)
    {
        _managedGroupEntryLabels.Clear();
        _executionMode = config.ExecutionMode;
        _disabledOu = config.DisabledOu;
        _cleanupOu = config.CleanupOu;
        // The integer threshold is shown as text so the form can later hold unparsable input.
        _cleanupThresholdDaysText = config.CleanupThresholdDays.ToString();
        _defaultTerminationMode = config.DefaultTerminationMode;
        _cleanupOnStartup = config.CleanupOnStartup;
        _enableDescriptionUpdate = config.EnableDescriptionUpdate;
        _descriptionTemplate = config.DescriptionTemplate;
        _enableJobTitleUpdate = config.EnableJobTitleUpdate;
        _replacementJobTitle = config.ReplacementJobTitle;
        _makeAccountEligibleForCleanup = config.MakeAccountEligibleForCleanup;
        _groupHandlingMode = config.GroupHandlingMode;
        _groupSearchText = string.Empty;
        _selectedGroupResult = null;
        _isApplyingSelectedGroupResult = false;
        GroupSearchResults.Clear();
        IsGroupSearchDropdownVisible = false;
        ClearGroupSearchFeedback();
        _attributeHandlingMode = config.AttributeHandlingMode;
        _attributeSearchText = string.Empty;
        _selectedAttributeResult = null;
        _isApplyingSelectedAttributeResult = false;
        AttributeSearchResults.Clear();
        IsAttributeSearchDropdownVisible = false;
        ManagedGroupEntries.Clear();
        // Entries are normalized for the loaded mode before they reach the list, so the handlers
        // never see an unnormalized state from storage.
        foreach (var entry in TerminationConfigService.NormalizeManagedGroups(config.GroupHandlingMode, config.ManagedGroupEntries))
        {
            ManagedGroupEntries.Add(entry);
        }
        ManagedAttributeEntries.Clear();
        foreach (var entry in TerminationConfigService.NormalizeManagedAttributes(config.AttributeHandlingMode, config.ManagedAttributeEntries))
        {
            ManagedAttributeEntries.Add(entry);
        }

        OnPropertyChanged(nameof(DisabledOu));
        OnPropertyChanged(nameof(DisabledOuDisplay));
        OnPropertyChanged(nameof(ExecutionMode));
        OnPropertyChanged(nameof(CleanupOu));
        OnPropertyChanged(nameof(CleanupOuDisplay));
        OnPropertyChanged(nameof(CleanupThresholdDaysText));
        OnPropertyChanged(nameof(DefaultTerminationMode));
        OnPropertyChanged(nameof(CleanupOnStartup));
        OnPropertyChanged(nameof(EnableDescriptionUpdate));
        OnPropertyChanged(nameof(DescriptionTemplate));
        OnPropertyChanged(nameof(EnableJobTitleUpdate));
        OnPropertyChanged(nameof(ReplacementJobTitle));
        OnPropertyChanged(nameof(MakeAccountEligibleForCleanup));
        OnPropertyChanged(nameof(CleanupEligibilityHelpText));
        OnPropertyChanged(nameof(GroupHandlingMode));
        OnPropertyChanged(nameof(GroupSearchText));
        OnPropertyChanged(nameof(IsDescriptionTemplateEnabled));
        OnPropertyChanged(nameof(IsReplacementJobTitleEnabled));
        OnPropertyChanged(nameof(IsManagedGroupListEnabled));
        OnPropertyChanged(nameof(ManagedGroupEntriesLabel));
        OnPropertyChanged(nameof(ManagedGroupEntriesHelpText));
        OnPropertyChanged(nameof(ManagedGroupDisplayEntries));
        OnPropertyChanged(nameof(CanAddManagedGroupEntry));
        OnPropertyChanged(nameof(HasManagedGroupEntries));
        OnPropertyChanged(nameof(HasSelectedGroupResult));
        OnPropertyChanged(nameof(AttributeHandlingMode));
        OnPropertyChanged(nameof(AttributeSearchText));
        OnPropertyChanged(nameof(IsManagedAttributeListEnabled));
        OnPropertyChanged(nameof(ManagedAttributeEntriesLabel));
        OnPropertyChanged(nameof(ManagedAttributeEntriesHelpText));
        OnPropertyChanged(nameof(ManagedAttributeDisplayEntries));
        OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
        OnPropertyChanged(nameof(HasAttributeSearchFeedback));
        OnPropertyChanged(nameof(IsAttributeSearchFeedbackError));
        OnPropertyChanged(nameof(HasManagedAttributeEntries));
        OnPropertyChanged(nameof(HasSelectedAttributeResult));
    }

    /// <summary>
    /// The overlay base is a clone of the persisted base config when resetting, or the form's
    /// current config otherwise. TerminationProfileMapper.ApplyToConfig merges the profile onto
    /// that base, and only a reset takes the merged result as the new baseline.
    /// </summary>
    private void ApplySelectedProfile(TerminationProfile profile, bool resetDirtyBaseline = false)
    {
        var currentConfig = resetDirtyBaseline
            ? _lastSavedBaseConfig.Clone()
            : CreateCurrentConfigOrDefault();
        var mergedConfig = TerminationProfileMapper.ApplyToConfig(currentConfig, profile);
        ApplyConfig(mergedConfig);
        if (resetDirtyBaseline)
        {
            CaptureCurrentStateAsBaseline(mergedConfig);
        }
        RecalculateState();
    }

    /// <summary>
    /// Rebuilds the list from the profile store and flags the saved default by case-insensitive
    /// name. The selection falls back in order: the preferred name, the saved default, the built-in
    /// default name, the first item, and finally null when the list is empty.
    /// </summary>
    private void RefreshProfiles(string? preferredProfileName = null)
    {
        var defaultProfileName = TerminationProfileService.LoadDefaultProfileName();
        var loadedProfiles = TerminationProfileService.LoadProfiles()
            .Select(profile => new TerminationProfileListItem(
                profile,
                string.Equals(profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        ProfileOptions.Clear();
        foreach (var profile in loadedProfiles)
        {
            ProfileOptions.Add(profile);
        }

        // A blank argument falls back to the shared editing name. For example, if "A" was deleted
        // and the default is "B", then "B" is selected.
        var preferredName = string.IsNullOrWhiteSpace(preferredProfileName)
            ? GetPreferredEditingProfileName()
            : preferredProfileName.Trim();
        var selected = !string.IsNullOrWhiteSpace(preferredName)
            ? ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, preferredName, StringComparison.OrdinalIgnoreCase))
            : null;
        selected ??= ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase));
        selected ??= ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, TerminationProfileService.DefaultBuiltInProfileName, StringComparison.OrdinalIgnoreCase));
        selected ??= ProfileOptions.FirstOrDefault();
        // The guard stops the SelectedProfile setter from applying the profile, leaving that
        // decision to the caller.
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
        // Raised again because the setter returns early when the selection stays null. The default
        // flag on the selected item may also have changed.
        OnPropertyChanged(nameof(HasSelectedProfile));
        OnPropertyChanged(nameof(IsBuiltInProfileSelected));
        OnPropertyChanged(nameof(CanCreateNewProfile));
        OnPropertyChanged(nameof(CanSaveAsProfile));
        OnPropertyChanged(nameof(CanSaveSelectedProfile));
        OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
        OnPropertyChanged(nameof(CanDeleteSelectedProfile));
        OnPropertyChanged(nameof(SelectedProfileSummary));
    }

    private static string? GetPreferredEditingProfileName()
    {
        return ProfileEditorSelectionState.TerminationEditingProfileName;
    }

    /// <summary>
    /// Single recompute point after any edit. It builds the config once, refreshes all validation
    /// messages, recomputes IsDirty and notifies every command-state property.
    /// </summary>
    private void RecalculateState()
    {
        var currentConfig = CreateCurrentConfigOrDefault();
        Validate(currentConfig);

        IsDirty = IsCurrentStateDirty(currentConfig);
        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanResetToDefaults));
        OnPropertyChanged(nameof(FormStateText));
        OnPropertyChanged(nameof(CanCreateNewProfile));
        OnPropertyChanged(nameof(CanSaveAsProfile));
        OnPropertyChanged(nameof(CanSaveSelectedProfile));
        OnPropertyChanged(nameof(CanSetSelectedProfileAsDefault));
        OnPropertyChanged(nameof(CanDeleteSelectedProfile));
    }

    /// <summary>
    /// Checks every profile returned by LoadProfiles, comparing names case-insensitively after
    /// trimming. A null or blank name returns false.
    /// </summary>
    public bool ProfileNameExists(string? profileName)
    {
        var normalizedName = profileName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return false;
        }

        return TerminationProfileService.LoadProfiles()
            .Any(profile => string.Equals(profile.ProfileName, normalizedName, StringComparison.OrdinalIgnoreCase));
    }

    public string GetSuggestedNewProfileName()
    {
        return "New Profile";
    }

    /// <summary>
    /// A built-in profile suggests its own name; a custom profile gets a " Copy" suffix, so "Ops"
    /// suggests "Ops Copy". With no selection it suggests "New Profile".
    /// </summary>
    public string GetSuggestedSaveAsProfileName()
    {
        if (SelectedProfile is null)
        {
            return "New Profile";
        }

        return SelectedProfile.IsBuiltIn
            ? SelectedProfile.Profile.ProfileName
            : $"{SelectedProfile.Profile.ProfileName} Copy";
    }

    /// <summary>
    /// Sets all seven validation messages from the config and returns whether all are empty. The
    /// disabled OU is required unless the termination mode is DeleteImmediately.
    /// </summary>
    private bool Validate(TerminationConfig config)
    {
        // Read from the form rather than the config argument. Every caller builds the config from
        // the form, so the two values agree.
        var cleanupRequired = RequiresCleanupConfiguration;
        var disabledOuRequired = config.DefaultTerminationMode != TerminationMode.DeleteImmediately;
        DisabledOuValidationMessage = disabledOuRequired && string.IsNullOrWhiteSpace(config.DisabledOu)
            ? "Disabled OU is required."
            : string.Empty;

        CleanupOuValidationMessage = cleanupRequired && string.IsNullOrWhiteSpace(config.CleanupOu)
            ? "Cleanup OU is required."
            : string.Empty;

        // The raw text is checked instead of config.CleanupThresholdDays, because the config has
        // already turned invalid text into 0. For example, "-3" would become 0 and pass, but the
        // text check flags it.
        CleanupThresholdValidationMessage = !cleanupRequired
            ? string.Empty
            : string.IsNullOrWhiteSpace(CleanupThresholdDaysText)
                ? "Cleanup threshold is required."
                : !int.TryParse(CleanupThresholdDaysText, out var parsedThreshold) || parsedThreshold < 0
                    ? "Cleanup threshold must be a non-negative whole number."
                    : string.Empty;

        DescriptionTemplateValidationMessage = config.EnableDescriptionUpdate
                                               && string.IsNullOrWhiteSpace(config.DescriptionTemplate)
            ? "Description template is required when description updates are enabled."
            : string.Empty;

        ReplacementJobTitleValidationMessage = config.EnableJobTitleUpdate
                                               && string.IsNullOrWhiteSpace(config.ReplacementJobTitle)
            ? "Replacement job title is required when job title updates are enabled."
            : string.Empty;

        // Counts are taken from the normalized lists in the config, so the rule applies to what
        // would actually be stored.
        ManagedGroupEntriesValidationMessage = config.GroupHandlingMode switch
        {
            GroupHandlingMode.ClearAllExcept when config.ManagedGroupEntries.Count == 0
                => "At least one group is required for Clear All Except.",
            GroupHandlingMode.ClearOnly when config.ManagedGroupEntries.Count == 0
                => "At least one group is required for Clear Only.",
            _ => string.Empty
        };
        ManagedAttributeEntriesValidationMessage = config.AttributeHandlingMode switch
        {
            AttributeHandlingMode.ClearAllExcept when config.ManagedAttributeEntries.Count == 0
                => "At least one attribute is required for Clear All Except.",
            AttributeHandlingMode.ClearOnly when config.ManagedAttributeEntries.Count == 0
                => "At least one attribute is required for Clear Only.",
            _ => string.Empty
        };

        OnPropertyChanged(nameof(IsValid));
        OnPropertyChanged(nameof(CanSave));
        return IsValid;
    }

    /// <summary>
    /// Builds a config from the form with trimmed text fields and normalized lists. An unparsable
    /// or negative threshold becomes 0, so "abc" and "-5" give 0 while "45" gives 45.
    /// </summary>
    private TerminationConfig CreateCurrentConfigOrDefault()
    {
        var parsedThreshold = int.TryParse(CleanupThresholdDaysText, out var threshold) && threshold >= 0
            ? threshold
            : 0;

        return new TerminationConfig
        {
            ExecutionMode = ExecutionMode,
            DisabledOu = DisabledOu.Trim(),
            CleanupOu = CleanupOu.Trim(),
            CleanupThresholdDays = parsedThreshold,
            DefaultTerminationMode = DefaultTerminationMode,
            CleanupOnStartup = CleanupOnStartup,
            EnableDescriptionUpdate = EnableDescriptionUpdate,
            DescriptionTemplate = DescriptionTemplate.Trim(),
            EnableJobTitleUpdate = EnableJobTitleUpdate,
            ReplacementJobTitle = ReplacementJobTitle.Trim(),
            MakeAccountEligibleForCleanup = MakeAccountEligibleForCleanup,
            GroupHandlingMode = GroupHandlingMode,
            ManagedGroupEntries = TerminationConfigService.NormalizeManagedGroups(GroupHandlingMode, ManagedGroupEntries),
            AttributeHandlingMode = AttributeHandlingMode,
            ManagedAttributeEntries = TerminationConfigService.NormalizeManagedAttributes(
                AttributeHandlingMode,
                ManagedAttributeEntries)
        };
    }

    /// <summary>
    /// Every snapshot is marked as custom. Callers that work with an existing profile copy its
    /// built-in flag and id afterwards.
    /// </summary>
    private TerminationProfile CreateCurrentProfileSnapshot(string profileName)
    {
        return TerminationProfileMapper.CreateFromConfig(profileName, CreateCurrentConfigOrDefault(), isBuiltIn: false);
    }

    /// <summary>
    /// Reloads right after saving so the base config matches what the store actually holds,
    /// including any adjustment Load makes.
    /// </summary>
    private void PersistCurrentConfig(TerminationConfig config)
    {
        TerminationConfigService.Save(config);
        _lastSavedBaseConfig = TerminationConfigService.Load().Clone();
    }

    /// <summary>
    /// Records the three baseline parts: the config, the selected profile's snapshot (empty when
    /// none is selected) and the trimmed profile name.
    /// </summary>
    private void CaptureCurrentStateAsBaseline(TerminationConfig? config = null)
    {
        _lastSavedConfig = (config ?? CreateCurrentConfigOrDefault()).Clone();
        _lastSavedSelectedProfileSnapshot = SelectedProfile is null
            ? new TerminationProfile()
            : CreateSelectedProfileSnapshot();
        _lastSavedProfileName = SelectedProfile?.Profile.ProfileName?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Sets the selection before writing the text. With the guard flag raised, the text setter
    /// keeps the selection and the search routine returns at once.
    /// </summary>
    public void ApplySelectedGroupSearchResult(GroupSearchItem item)
    {
        _isApplyingSelectedGroupResult = true;
        try
        {
            _selectedGroupResult = item;
            GroupSearchText = item.DisplayName;
            GroupSearchResults.Clear();
            IsGroupSearchDropdownVisible = false;
            OnPropertyChanged(nameof(HasSelectedGroupResult));
            OnPropertyChanged(nameof(CanAddManagedGroupEntry));
        }
        finally
        {
            _isApplyingSelectedGroupResult = false;
        }
    }

    public void UpdateGroupSearchResults()
    {
        _ = UpdateGroupSearchResultsAsync();
    }

    /// <summary>
    /// Searches the directory for groups matching the trimmed text. Nothing happens while a result
    /// is being applied or while the group list is disabled, and old results are hidden before any
    /// new query.
    /// </summary>
    public async Task UpdateGroupSearchResultsAsync()
    {
        if (_isApplyingSelectedGroupResult || !IsManagedGroupListEnabled)
        {
            return;
        }

        var query = GroupSearchText.Trim();
        GroupSearchResults.Clear();
        IsGroupSearchDropdownVisible = false;

        // If the text still equals the picked result's display name, the box shows a selection
        // rather than a query, so no search runs.
        if (_selectedGroupResult is not null
            && string.Equals(query, _selectedGroupResult.DisplayName, StringComparison.Ordinal))
        {
            ClearGroupSearchFeedback();
            return;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            ClearGroupSearchFeedback();
            return;
        }

        // When the directory is offline, an error message is shown and no query is sent.
        if (!AppServiceFactory.IsDirectoryOnline)
        {
            SetGroupSearchFeedback(
                BuildDirectoryUnavailableMessage("Group search is unavailable"),
                isError: true);
            return;
        }

        // Cancels any older query so its response is dropped, then creates a fresh token for this
        // one.
        _groupSearchCts?.Cancel();
        _groupSearchCts?.Dispose();
        _groupSearchCts = new CancellationTokenSource();
        var ct = _groupSearchCts.Token;

        IReadOnlyList<DirectoryGroupSearchResult> results;
        try
        {
            results = await AppServiceFactory.DirectoryGroupLookupService.SearchGroupsAsync(query, ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled search was superseded by a newer one and leaves the state to it.
            return;
        }
        catch (Exception ex)
        {
            SetGroupSearchFeedback(
                $"Directory group search failed. {GetConciseErrorDetail(ex)}",
                isError: true);
            return;
        }

        // Checked again after the await, because a newer query may have cancelled this one just as
        // its results arrived.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Results are mapped to items. In Clear Only mode the DomainUsersGroupName group is
        // removed, and groups already in the list, compared by canonical identifier, are excluded.
        var matches = results
            .Select(MapGroupSearchResult)
            .Where(group => GroupHandlingMode != GroupHandlingMode.ClearOnly
                            || !string.Equals(group.CanonicalIdentifier, TerminationConfigService.DomainUsersGroupName, StringComparison.OrdinalIgnoreCase))
            .Where(group => ManagedGroupEntries.All(entry =>
                !string.Equals(entry, group.CanonicalIdentifier, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        GroupSearchResults.Clear();
        foreach (var match in matches)
        {
            GroupSearchResults.Add(match);
        }

        // Drops the selection when the picked group is no longer among the results, which also
        // disables Add.
        if (_selectedGroupResult is not null && !matches.Any(match =>
                string.Equals(match.CanonicalIdentifier, _selectedGroupResult.CanonicalIdentifier, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedGroupResult = null;
            OnPropertyChanged(nameof(HasSelectedGroupResult));
            OnPropertyChanged(nameof(CanAddManagedGroupEntry));
        }

        if (matches.Count == 0)
        {
            SetGroupSearchFeedback($"No matching groups were found for \"{query}\".", isError: false);
        }
        else
        {
            ClearGroupSearchFeedback();
        }

        // The dropdown opens only when there is at least one match. An empty result shows the "no
        // matching groups" message instead.
        IsGroupSearchDropdownVisible = matches.Count > 0;
    }

    /// <summary>
    /// The selection is cleared before the text so the setter has nothing to drop, and the guard
    /// flag keeps the empty text from starting a search. The in-flight query is cancelled; the next
    /// search disposes its token source.
    /// </summary>
    public void ClearGroupSearchState()
    {
        _selectedGroupResult = null;
        _isApplyingSelectedGroupResult = true;
        try
        {
            GroupSearchText = string.Empty;
        }
        finally
        {
            _isApplyingSelectedGroupResult = false;
        }

        GroupSearchResults.Clear();
        IsGroupSearchDropdownVisible = false;
        _groupSearchCts?.Cancel();
        ClearGroupSearchFeedback();
        OnPropertyChanged(nameof(HasSelectedGroupResult));
        OnPropertyChanged(nameof(CanAddManagedGroupEntry));
    }

    public void DismissGroupSearchDropdown()
    {
        IsGroupSearchDropdownVisible = false;
    }

    /// <summary>
    /// The text becomes the attribute's technical name, not its display name. The search routine
    /// compares against that name, case-insensitively, to recognise a selection.
    /// </summary>
    public void ApplySelectedAttributeSearchResult(AttributeSearchItem item)
    {
        _isApplyingSelectedAttributeResult = true;
        try
        {
            _selectedAttributeResult = item;
            AttributeSearchText = item.AttributeName;
            AttributeSearchResults.Clear();
            IsAttributeSearchDropdownVisible = false;
            ClearAttributeSearchFeedback();
            OnPropertyChanged(nameof(HasSelectedAttributeResult));
            OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
        }
        finally
        {
            _isApplyingSelectedAttributeResult = false;
        }
    }

    public void UpdateAttributeSearchResults()
    {
        _ = UpdateAttributeSearchResultsAsync();
    }

    /// <summary>
    /// Unlike the group search, there is no online check before the query. If the directory call
    /// throws, an error is shown and the catalog fallback is skipped; when it succeeds, catalog
    /// entries that match the query are added to the directory matches.
    /// </summary>
    public async Task UpdateAttributeSearchResultsAsync()
    {
        if (_isApplyingSelectedAttributeResult || !IsManagedAttributeListEnabled)
        {
            return;
        }

        var query = AttributeSearchText.Trim();
        // The text still names the picked attribute, so the results are hidden and no query runs.
        if (_selectedAttributeResult is not null
            && string.Equals(query, _selectedAttributeResult.AttributeName, StringComparison.OrdinalIgnoreCase))
        {
            AttributeSearchResults.Clear();
            IsAttributeSearchDropdownVisible = false;
            ClearAttributeSearchFeedback();
            return;
        }

        AttributeSearchResults.Clear();
        IsAttributeSearchDropdownVisible = false;
        // Empty text clears results and feedback. CanAddManagedAttributeEntry is raised because
        // custom entry eligibility depends on the text.
        if (string.IsNullOrWhiteSpace(query))
        {
            ClearAttributeSearchFeedback();
            OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
            return;
        }

        _attributeSearchCts?.Cancel();
        _attributeSearchCts?.Dispose();
        _attributeSearchCts = new CancellationTokenSource();
        var ct = _attributeSearchCts.Token;

        IReadOnlyList<DirectoryAttributeDefinition> results;
        try
        {
            results = await AppServiceFactory.DirectoryAttributeLookupService.SearchAttributesAsync(query, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            SetAttributeSearchFeedback(
                $"Directory attribute search failed. {GetConciseErrorDetail(ex)}",
                isError: true);
            OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
            return;
        }

        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Directory results are kept only when the catalog allows them and they are not already
        // listed. They are then de-duplicated by attribute name, case-insensitively.
        var matches = results
            .Where(attribute => TerminationManagedAttributeCatalog.IsSelectableManagedAttribute(attribute.AttributeName))
            .Where(attribute => ManagedAttributeEntries.All(entry => !string.Equals(entry, attribute.AttributeName, StringComparison.OrdinalIgnoreCase)))
            .Select(attribute => new AttributeSearchItem(attribute.DisplayName, attribute.AttributeName))
            .DistinctBy(attribute => attribute.AttributeName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(attribute => attribute.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(attribute => attribute.AttributeName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Adds catalog definitions whose display name or attribute name contains the query,
        // case-insensitively, when they are selectable and not already present. This lets known
        // attributes appear even when the directory returns none.
        foreach (var attribute in TerminationManagedAttributeCatalog.Definitions
                     .Where(attribute => attribute.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                                         || attribute.AttributeName.Contains(query, StringComparison.OrdinalIgnoreCase))
                     .Where(attribute => TerminationManagedAttributeCatalog.IsSelectableManagedAttribute(attribute.AttributeName))
                     .Where(attribute => matches.All(existing => !string.Equals(existing.AttributeName, attribute.AttributeName, StringComparison.OrdinalIgnoreCase)))
                     .Where(attribute => ManagedAttributeEntries.All(entry => !string.Equals(entry, attribute.AttributeName, StringComparison.OrdinalIgnoreCase))))
        {
            matches.Add(new AttributeSearchItem(attribute.DisplayName, attribute.AttributeName));
        }

        AttributeSearchResults.Clear();
        // Sorted by display name and then attribute name so the combined directory and catalog
        // items appear in one order.
        foreach (var match in matches
                     .OrderBy(attribute => attribute.DisplayName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(attribute => attribute.AttributeName, StringComparer.OrdinalIgnoreCase))
        {
            AttributeSearchResults.Add(match);
        }

        if (_selectedAttributeResult is not null && !matches.Any(match =>
                string.Equals(match.AttributeName, _selectedAttributeResult.AttributeName, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedAttributeResult = null;
            OnPropertyChanged(nameof(HasSelectedAttributeResult));
        }

        // Feedback priority when nothing matched: a custom entry hint if the text qualifies, then
        // a plain no-match message if online, and otherwise an offline error.
        if (matches.Count > 0)
        {
            ClearAttributeSearchFeedback();
        }
        else if (CanAddCustomAttributeEntry)
        {
            SetAttributeSearchFeedback(
                $"No matching directory attributes were found for \"{query}\". Use Add to save it as a custom attribute name.",
                isError: false);
        }
        else if (AppServiceFactory.IsDirectoryOnline)
        {
            SetAttributeSearchFeedback(
                $"No matching directory attributes were found for \"{query}\".",
                isError: false);
        }
        else
        {
            SetAttributeSearchFeedback(
                BuildDirectoryUnavailableMessage("Attribute search is unavailable"),
                isError: true);
        }

        IsAttributeSearchDropdownVisible = matches.Count > 0;
        OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
    }

    /// <summary>
    /// Clears the selection and cancels the in-flight query first. The text is then emptied under
    /// the guard flag so the setter triggers no new search.
    /// </summary>
    public void ClearAttributeSearchState()
    {
        _selectedAttributeResult = null;
        _attributeSearchCts?.Cancel();

        _isApplyingSelectedAttributeResult = true;
        try
        {
            AttributeSearchText = string.Empty;
        }
        finally
        {
            _isApplyingSelectedAttributeResult = false;
        }

        AttributeSearchResults.Clear();
        IsAttributeSearchDropdownVisible = false;
        ClearAttributeSearchFeedback();
        OnPropertyChanged(nameof(HasSelectedAttributeResult));
        OnPropertyChanged(nameof(CanAddManagedAttributeEntry));
    }

    public void DismissAttributeSearchDropdown()
    {
        IsAttributeSearchDropdownVisible = false;
    }

    /// <summary>
    /// Rewrites the list only when the normalized sequence differs, compared case-insensitively,
    /// because every Clear and Add fires the CollectionChanged handler. Differences in letter case
    /// alone are left in place.
    /// </summary>
    private void NormalizeManagedGroupEntries()
    {
        var normalized = TerminationConfigService.NormalizeManagedGroups(GroupHandlingMode, ManagedGroupEntries);
        if (ManagedGroupEntries.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        ManagedGroupEntries.Clear();
        foreach (var entry in normalized)
        {
            ManagedGroupEntries.Add(entry);
        }
    }

    /// <summary>
    /// Same rewrite-on-difference rule as NormalizeManagedGroupEntries, applied to the attribute
    /// list.
    /// </summary>
    private void NormalizeManagedAttributeEntries()
    {
        var normalized = TerminationConfigService.NormalizeManagedAttributes(AttributeHandlingMode, ManagedAttributeEntries);
        if (ManagedAttributeEntries.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        ManagedAttributeEntries.Clear();
        foreach (var entry in normalized)
        {
            ManagedAttributeEntries.Add(entry);
        }
    }

    /// <summary>
    /// The canonical identifier is the sAM account name, else Name, else DisplayName. For Name
    /// "Sales", sAM "sales-grp", DisplayName "Sales Team" and DN "CN=Sales,...", the item shows
    /// "Sales" with secondary text "Display: Sales Team | sAM: sales-grp | CN=Sales,..." and is
    /// stored as "sales-grp".
    /// </summary>
    private static GroupSearchItem MapGroupSearchResult(DirectoryGroupSearchResult result)
    {
        var primary = !string.IsNullOrWhiteSpace(result.SamAccountName)
            ? result.SamAccountName
            : !string.IsNullOrWhiteSpace(result.Name)
                ? result.Name
                : result.DisplayName;
        var secondarySegments = new List<string>();
        if (!string.IsNullOrWhiteSpace(result.DisplayName) &&
            !string.Equals(result.DisplayName, result.Name, StringComparison.OrdinalIgnoreCase))
        {
            secondarySegments.Add($"Display: {result.DisplayName}");
        }

        if (!string.IsNullOrWhiteSpace(result.SamAccountName))
        {
            secondarySegments.Add($"sAM: {result.SamAccountName}");
        }

        if (!string.IsNullOrWhiteSpace(result.DistinguishedName))
        {
            secondarySegments.Add(result.DistinguishedName);
        }

        return new GroupSearchItem(
            string.IsNullOrWhiteSpace(result.Name) ? primary : result.Name,
            string.Join(" | ", secondarySegments),
            primary,
            result.DistinguishedName,
            result.DisplayName,
            result.SamAccountName);
    }

    /// <summary>
    /// Immutable search result. CanonicalIdentifier is the value stored in the managed group list,
    /// and DisplayName is the text written into the search box when the result is picked.
    /// </summary>
    public sealed class GroupSearchItem
    {
        public GroupSearchItem(string displayName, string secondaryLabel, string canonicalIdentifier, string distinguishedName, string directoryDisplayName, string samAccountName)
        {
            DisplayName = displayName;
            SecondaryLabel = secondaryLabel;
            CanonicalIdentifier = canonicalIdentifier;
            DistinguishedName = distinguishedName;
            DirectoryDisplayName = directoryDisplayName;
            SamAccountName = samAccountName;
        }

        public string DisplayName { get; }

        public string SecondaryLabel { get; }

        public string CanonicalIdentifier { get; }

        public string DistinguishedName { get; }

        public string DirectoryDisplayName { get; }

        public string SamAccountName { get; }
    }

    /// <summary>
    /// SecondaryLabel repeats AttributeName so the dropdown can show the technical name under the
    /// friendly one.
    /// </summary>
    public sealed class AttributeSearchItem
    {
        public AttributeSearchItem(string displayName, string attributeName)
        {
            DisplayName = displayName;
            AttributeName = attributeName;
            SecondaryLabel = attributeName;
        }

        public string DisplayName { get; }

        public string AttributeName { get; }

        public string SecondaryLabel { get; }
    }

    /// <summary>
    /// Pairs the label shown for a list entry with the stored entry value it stands for.
    /// </summary>
    public sealed class ConfiguredEntryItem
    {
        public ConfiguredEntryItem(string displayLabel, string rawValue)
        {
            DisplayLabel = displayLabel;
            RawValue = rawValue;
        }

        public string DisplayLabel { get; }

        public string RawValue { get; }
    }

    /// <summary>
    /// Holds profile.Clone() and whether the profile is the saved default. These items are rebuilt
    /// on every RefreshProfiles, so IsDefault reflects the store at that moment.
    /// </summary>
    public sealed class TerminationProfileListItem
    {
        public TerminationProfileListItem(TerminationProfile profile, bool isDefault)
        {
            Profile = profile.Clone();
            IsDefault = isDefault;
        }

        public TerminationProfile Profile { get; }

        public bool IsDefault { get; }

        /// <summary>
        /// Appends the qualifiers in parentheses, so a built-in default shows as "Name (Built-in,
        /// Default)" and a plain custom profile shows its label alone.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var qualifiers = new List<string>();
                if (Profile.IsBuiltIn)
                {
                    qualifiers.Add("Built-in");
                }

                if (IsDefault)
                {
                    qualifiers.Add("Default");
                }

                var label = Profile.DisplayLabel;
                return qualifiers.Count == 0
                    ? label
                    : $"{label} ({string.Join(", ", qualifiers)})";
            }
        }

        public bool IsBuiltIn => Profile.IsBuiltIn;
    }

    /// <summary>
    /// Pairs an enum value with its ToDisplayName text for a selection list. The three option
    /// classes below follow the same shape.
    /// </summary>
    public sealed class TerminationModeOption
    {
        public TerminationModeOption(TerminationMode value)
        {
            Value = value;
            Label = value.ToDisplayName();
        }

        public TerminationMode Value { get; }

        public string Label { get; }
    }

    public sealed class ExecutionModeOption
    {
        public ExecutionModeOption(ExecutionMode value)
        {
            Value = value;
            Label = value.ToDisplayName();
        }

        public ExecutionMode Value { get; }

        public string Label { get; }
    }

    public sealed class GroupHandlingModeOption
    {
        public GroupHandlingModeOption(GroupHandlingMode value)
        {
            Value = value;
            Label = value.ToDisplayName();
        }

        public GroupHandlingMode Value { get; }

        public string Label { get; }
    }

    public sealed class AttributeHandlingModeOption
    {
        public AttributeHandlingModeOption(AttributeHandlingMode value)
        {
            Value = value;
            Label = value.ToDisplayName();
        }

        public AttributeHandlingMode Value { get; }

        public string Label { get; }
    }

    /// <summary>
    /// Dirty when the selected profile's name differs from the baseline name (trimmed,
    /// case-insensitive), when its content snapshot differs, or when an execution-only setting
    /// differs. Switching from "Ops" to another profile is dirty even before any field changes.
    /// </summary>
    private bool IsCurrentStateDirty(TerminationConfig currentConfig)
    {
        var currentProfileName = SelectedProfile?.Profile.ProfileName?.Trim() ?? string.Empty;
        if (!string.Equals(
                currentProfileName,
                _lastSavedProfileName,
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !ProfilesMatch(CreateSelectedProfileSnapshot(), _lastSavedSelectedProfileSnapshot)
               || HasUnsavedExecutionSettings(currentConfig);
    }

    /// <summary>
    /// These four fields are not part of a profile, so they are compared directly with the baseline
    /// config instead of through the profile snapshot.
    /// </summary>
    private bool HasUnsavedExecutionSettings(TerminationConfig currentConfig)
    {
        return currentConfig.ExecutionMode != _lastSavedConfig.ExecutionMode
               || !string.Equals(currentConfig.CleanupOu, _lastSavedConfig.CleanupOu, StringComparison.Ordinal)
               || currentConfig.CleanupThresholdDays != _lastSavedConfig.CleanupThresholdDays
               || currentConfig.CleanupOnStartup != _lastSavedConfig.CleanupOnStartup;
    }

    /// <summary>
    /// Returns an empty profile when nothing is selected, matching the empty snapshot that
    /// CaptureCurrentStateAsBaseline stores in that case.
    /// </summary>
    private TerminationProfile CreateSelectedProfileSnapshot()
    {
        if (SelectedProfile is null)
        {
            return new TerminationProfile();
        }

        var snapshot = CreateCurrentProfileSnapshot(SelectedProfile.Profile.ProfileName);
        snapshot.IsBuiltIn = SelectedProfile.IsBuiltIn;
        return snapshot;
    }

    /// <summary>
    /// Text fields are compared ordinally. List entries are compared case-insensitively but in
    /// order, so [A, B] and [B, A] do not match.
    /// </summary>
    private static bool ProfilesMatch(TerminationProfile left, TerminationProfile right)
    {
        return string.Equals(left.ProfileName, right.ProfileName, StringComparison.OrdinalIgnoreCase)
               && left.IsBuiltIn == right.IsBuiltIn
               && left.TerminationMode == right.TerminationMode
               && string.Equals(left.DisabledUsersOu, right.DisabledUsersOu, StringComparison.Ordinal)
               && left.EnableDescriptionUpdate == right.EnableDescriptionUpdate
               && string.Equals(left.DescriptionTemplate, right.DescriptionTemplate, StringComparison.Ordinal)
               && left.EnableJobTitleUpdate == right.EnableJobTitleUpdate
               && string.Equals(left.ReplacementJobTitle, right.ReplacementJobTitle, StringComparison.Ordinal)
               && left.MakeAccountEligibleForCleanup == right.MakeAccountEligibleForCleanup
               && left.GroupHandlingMode == right.GroupHandlingMode
               && left.ManagedGroups.SequenceEqual(right.ManagedGroups, StringComparer.OrdinalIgnoreCase)
               && left.AttributeHandlingMode == right.AttributeHandlingMode
               && left.ManagedAttributes.SequenceEqual(right.ManagedAttributes, StringComparer.OrdinalIgnoreCase);
    }

    private bool ProfileMatchesCurrentSettings(TerminationProfile profile)
    {
        return ProfileMatchesCurrentSettings(CreateCurrentConfigOrDefault(), profile);
    }

    /// <summary>
    /// The expected values come from overlaying the profile onto default config. Only profile-owned
    /// fields are compared, so execution mode, cleanup OU, threshold and cleanup-on-startup never
    /// affect the result.
    /// </summary>
    private static bool ProfileMatchesCurrentSettings(TerminationConfig currentConfig, TerminationProfile profile)
    {
        var expectedConfig = TerminationProfileMapper.ApplyToConfig(TerminationConfig.CreateDefault(), profile);

        return currentConfig.DefaultTerminationMode == expectedConfig.DefaultTerminationMode
               && string.Equals(currentConfig.DisabledOu, expectedConfig.DisabledOu, StringComparison.Ordinal)
               && currentConfig.EnableDescriptionUpdate == expectedConfig.EnableDescriptionUpdate
               && string.Equals(currentConfig.DescriptionTemplate, expectedConfig.DescriptionTemplate, StringComparison.Ordinal)
               && currentConfig.EnableJobTitleUpdate == expectedConfig.EnableJobTitleUpdate
               && string.Equals(currentConfig.ReplacementJobTitle, expectedConfig.ReplacementJobTitle, StringComparison.Ordinal)
               && currentConfig.MakeAccountEligibleForCleanup == expectedConfig.MakeAccountEligibleForCleanup
               && currentConfig.GroupHandlingMode == expectedConfig.GroupHandlingMode
               && currentConfig.ManagedGroupEntries.SequenceEqual(expectedConfig.ManagedGroupEntries, StringComparer.OrdinalIgnoreCase)
               && currentConfig.AttributeHandlingMode == expectedConfig.AttributeHandlingMode
               && currentConfig.ManagedAttributeEntries.SequenceEqual(expectedConfig.ManagedAttributeEntries, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the same fields in the same order as ProfileMatchesCurrentSettings and describes the
    /// first difference found. An empty result means the two agree.
    /// </summary>
    private static string FindProfileMismatch(TerminationConfig currentConfig, TerminationProfile profile)
    {
        var expectedConfig = TerminationProfileMapper.ApplyToConfig(TerminationConfig.CreateDefault(), profile);

        if (currentConfig.DefaultTerminationMode != expectedConfig.DefaultTerminationMode)
        {
            return $"DefaultTerminationMode mismatch: current={currentConfig.DefaultTerminationMode}, selectedProfile={expectedConfig.DefaultTerminationMode}";
        }

        if (!string.Equals(currentConfig.DisabledOu, expectedConfig.DisabledOu, StringComparison.Ordinal))
        {
            return $"DisabledOu mismatch: current='{currentConfig.DisabledOu}', selectedProfile='{expectedConfig.DisabledOu}'";
        }

        if (currentConfig.EnableDescriptionUpdate != expectedConfig.EnableDescriptionUpdate)
        {
            return $"EnableDescriptionUpdate mismatch: current={currentConfig.EnableDescriptionUpdate}, selectedProfile={expectedConfig.EnableDescriptionUpdate}";
        }

        if (!string.Equals(currentConfig.DescriptionTemplate, expectedConfig.DescriptionTemplate, StringComparison.Ordinal))
        {
            return $"DescriptionTemplate mismatch: current='{currentConfig.DescriptionTemplate}', selectedProfile='{expectedConfig.DescriptionTemplate}'";
        }

        if (currentConfig.EnableJobTitleUpdate != expectedConfig.EnableJobTitleUpdate)
        {
            return $"EnableJobTitleUpdate mismatch: current={currentConfig.EnableJobTitleUpdate}, selectedProfile={expectedConfig.EnableJobTitleUpdate}";
        }

        if (!string.Equals(currentConfig.ReplacementJobTitle, expectedConfig.ReplacementJobTitle, StringComparison.Ordinal))
        {
            return $"ReplacementJobTitle mismatch: current='{currentConfig.ReplacementJobTitle}', selectedProfile='{expectedConfig.ReplacementJobTitle}'";
        }

        if (currentConfig.MakeAccountEligibleForCleanup != expectedConfig.MakeAccountEligibleForCleanup)
        {
            return $"MakeAccountEligibleForCleanup mismatch: current={currentConfig.MakeAccountEligibleForCleanup}, selectedProfile={expectedConfig.MakeAccountEligibleForCleanup}";
        }

        if (currentConfig.GroupHandlingMode != expectedConfig.GroupHandlingMode)
        {
            return $"GroupHandlingMode mismatch: current={currentConfig.GroupHandlingMode}, selectedProfile={expectedConfig.GroupHandlingMode}";
        }

        if (!currentConfig.ManagedGroupEntries.SequenceEqual(expectedConfig.ManagedGroupEntries, StringComparer.OrdinalIgnoreCase))
        {
            return "ManagedGroupEntries mismatch between current UI state and selected profile.";
        }

        if (currentConfig.AttributeHandlingMode != expectedConfig.AttributeHandlingMode)
        {
            return $"AttributeHandlingMode mismatch: current={currentConfig.AttributeHandlingMode}, selectedProfile={expectedConfig.AttributeHandlingMode}";
        }

        if (!currentConfig.ManagedAttributeEntries.SequenceEqual(expectedConfig.ManagedAttributeEntries, StringComparer.OrdinalIgnoreCase))
        {
            return "ManagedAttributeEntries mismatch between current UI state and selected profile.";
        }

        return string.Empty;
    }

    private ConfiguredEntryItem CreateManagedGroupDisplayEntry(string entry)
    {
        return new ConfiguredEntryItem(ResolveManagedGroupDisplayLabel(entry), entry);
    }

    private static ConfiguredEntryItem CreateManagedAttributeDisplayEntry(string entry)
    {
        return new ConfiguredEntryItem(ResolveManagedAttributeDisplayLabel(entry), entry);
    }

    /// <summary>
    /// Returns the label remembered from search for the trimmed entry when there is one, otherwise
    /// the trimmed entry itself. A blank entry gives an empty string.
    /// </summary>
    private string ResolveManagedGroupDisplayLabel(string entry)
    {
        var normalized = entry?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (_managedGroupEntryLabels.TryGetValue(normalized, out var label)
            && !string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        return normalized;
    }

    /// <summary>
    /// Uses the catalog's display name for a known attribute and falls back to the trimmed entry
    /// for custom names.
    /// </summary>
    private static string ResolveManagedAttributeDisplayLabel(string entry)
    {
        var normalized = entry?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        var attribute = TerminationManagedAttributeCatalog.Definitions
            .FirstOrDefault(candidate => string.Equals(candidate.AttributeName, normalized, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(attribute?.DisplayName))
        {
            return attribute.DisplayName;
        }

        return normalized;
    }

    /// <summary>
    /// Prefers the directory display name, then the item's display name, then the sAM name, and
    /// finally the canonical identifier, storing the result under the canonical identifier.
    /// </summary>
    private void RememberManagedGroupDisplayLabel(GroupSearchItem? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.CanonicalIdentifier))
        {
            return;
        }

        var label = !string.IsNullOrWhiteSpace(item.DirectoryDisplayName)
            ? item.DirectoryDisplayName
            : !string.IsNullOrWhiteSpace(item.DisplayName)
                ? item.DisplayName
                : !string.IsNullOrWhiteSpace(item.SamAccountName)
                    ? item.SamAccountName
                    : item.CanonicalIdentifier;

        _managedGroupEntryLabels[item.CanonicalIdentifier] = label;
    }

    /// <summary>
    /// The error flag is set before the message, so a binding that reacts to the message already
    /// sees the matching flag.
    /// </summary>
    private void SetGroupSearchFeedback(string message, bool isError)
    {
        IsGroupSearchFeedbackError = isError;
        GroupSearchFeedbackMessage = message;
    }

    private void ClearGroupSearchFeedback()
    {
        IsGroupSearchFeedbackError = false;
        GroupSearchFeedbackMessage = string.Empty;
    }

    private void SetAttributeSearchFeedback(string message, bool isError)
    {
        IsAttributeSearchFeedbackError = isError;
        AttributeSearchFeedbackMessage = message;
    }

    private void ClearAttributeSearchFeedback()
    {
        IsAttributeSearchFeedbackError = false;
        AttributeSearchFeedbackMessage = string.Empty;
    }

    /// <summary>
    /// A null query counts as empty and fails. Otherwise the trimmed text must match
    /// AttributeNamePattern.
    /// </summary>
    private static bool IsValidCustomAttributeQuery(string query)
    {
        var normalized = query?.Trim() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(normalized) && AttributeNamePattern.IsMatch(normalized);
    }

    /// <summary>
    /// Includes the connection manager's last error when one is recorded, and otherwise tells the
    /// user to check settings and retry.
    /// </summary>
    private static string BuildDirectoryUnavailableMessage(string prefix)
    {
        var directoryState = AppServiceFactory.DirectoryConnectionManager.Current;
        return string.IsNullOrWhiteSpace(directoryState.LastError)
            ? $"{prefix} because the directory connection is offline. Check Settings and retry the connection."
            : $"{prefix} because the directory connection is offline. {directoryState.LastError}";
    }

    /// <summary>
    /// Falls back to a generic hint when the exception message is blank, so the feedback never ends
    /// with an empty detail.
    /// </summary>
    private static string GetConciseErrorDetail(Exception ex)
    {
        return string.IsNullOrWhiteSpace(ex.Message)
            ? "Check directory connectivity and try again."
            : ex.Message;
    }

    /// <summary>
    /// Hands confirmation to the shell service and substitutes "Saved." for a blank message.
    /// </summary>
    private void ShowSaveOverlay(string? message)
    {
        ShellSaveConfirmationService.Show(string.IsNullOrWhiteSpace(message) ? "Saved." : message);
    }

    /// <summary>
    /// Stops the ticking timer and unsubscribes it. The field is cleared only if it still holds
    /// this timer, and then the overlay is hidden.
    /// </summary>
    private void SaveOverlayTimer_Tick(object? sender, EventArgs e)
    {
        if (sender is not System.Windows.Threading.DispatcherTimer timer)
        {
            return;
        }

        timer.Stop();
        timer.Tick -= SaveOverlayTimer_Tick;
        if (ReferenceEquals(_saveOverlayTimer, timer))
        {
            _saveOverlayTimer = null;
        }

        IsSaveOverlayVisible = false;
    }

    /// <summary>
    /// Compares all fifteen config fields, the same fields CreateCurrentConfigOrDefault fills. Text
    /// is compared ordinally and lists case-insensitively in order.
    /// </summary>
    private static bool ConfigsMatch(TerminationConfig left, TerminationConfig right)
    {
        return left.ExecutionMode == right.ExecutionMode
               && string.Equals(left.DisabledOu, right.DisabledOu, StringComparison.Ordinal)
               && string.Equals(left.CleanupOu, right.CleanupOu, StringComparison.Ordinal)
               && left.CleanupThresholdDays == right.CleanupThresholdDays
               && left.DefaultTerminationMode == right.DefaultTerminationMode
               && left.CleanupOnStartup == right.CleanupOnStartup
               && left.EnableDescriptionUpdate == right.EnableDescriptionUpdate
               && string.Equals(left.DescriptionTemplate, right.DescriptionTemplate, StringComparison.Ordinal)
               && left.EnableJobTitleUpdate == right.EnableJobTitleUpdate
               && string.Equals(left.ReplacementJobTitle, right.ReplacementJobTitle, StringComparison.Ordinal)
               && left.MakeAccountEligibleForCleanup == right.MakeAccountEligibleForCleanup
               && left.GroupHandlingMode == right.GroupHandlingMode
               && left.ManagedGroupEntries.SequenceEqual(right.ManagedGroupEntries, StringComparer.OrdinalIgnoreCase)
               && left.AttributeHandlingMode == right.AttributeHandlingMode
               && left.ManagedAttributeEntries.SequenceEqual(right.ManagedAttributeEntries, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call this without an
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
