/*
 * Drives a WPF page where the operator searches the directory for users, queues them, picks
 * termination and cleanup profiles and an execution mode, and then starts termination or cleanup
 * runs. The page is its own DataContext. Bindable properties are computed from private fields and
 * static services, so every state change must raise PropertyChanged by hand for each dependent
 * derived property, such as CanExecuteTermination. Typing starts an async directory search that
 * fills a popup; picking a result and pressing Add moves it into QueuedUsers. A run click passes
 * these gates in order: enablement, unsaved profile edits, ProtectedActionGuard, then a
 * confirmation dialog. Only then does the run go to ExecutionProgressWindow and get logged.
 * Loading the page subscribes to directory reinitialization, and unloading removes that
 * subscription.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class TerminatePage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// True while the search results popup is bound open; each path that clears results also sets
    /// it back to false.
    /// </summary>
    private bool _isSearchDropdownVisible;
    /// <summary>
    /// Set while the page itself writes SearchText. It stops the SearchText setter from dropping
    /// the selected result and stops SearchTextBox_TextChanged from starting a new search.
    /// </summary>
    private bool _isApplyingSelectedSearchResult;
    private bool _isApplyingSelectedProfile;
    /// <summary>
    /// The result the user clicked. It stays set only while SearchText equals its DisplayLabel
    /// exactly, and it is the item AddButton_Click queues.
    /// </summary>
    private SearchUserItem? _selectedSearchResult;
    /// <summary>
    /// One source per search. Each new search cancels and disposes the previous source, so an
    /// earlier search that finishes late cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private bool _isSearchFeedbackError;
    /// <summary>
    /// _currentExecutionMode mirrors the saved configuration and drives gating and the indicator.
    /// _selectedExecutionMode is the combo box binding; when the two differ, the user has made a
    /// change that should be saved.
    /// </summary>
    private ExecutionMode _currentExecutionMode = ExecutionMode.DryRun;
    private ExecutionMode _selectedExecutionMode = ExecutionMode.DryRun;
    /// <summary>
    /// Suppresses ExecutionModeComboBox_SelectionChanged while RefreshExecutionModeState pushes the
    /// saved mode into the combo box, so a sync never triggers a save.
    /// </summary>
    private bool _isApplyingExecutionMode;

    /// <summary>
    /// The four brushes are created once per page. The indicator properties pick the live pair or
    /// the dry-run pair from _currentExecutionMode.
    /// </summary>
    private readonly Brush _dryRunBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22F59E0B"));
    private readonly Brush _dryRunBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCF59E0B"));
    private readonly Brush _liveBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22DC2626"));
    private readonly Brush _liveBorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCDC2626"));
    private string _searchText = string.Empty;
    private string _searchFeedbackMessage = string.Empty;
    private ProfileSelectionItem? _selectedProfile;
    private CleanupProfileSelectionItem? _selectedCleanupProfile;

    /// <summary>
    /// Reports whether the search popup is currently open, so outside code can decide how to treat
    /// a click.
    /// </summary>
    public bool HasOpenAnchoredDropdown() => SearchResultsDropdown.IsOpen;

    /// <summary>
    /// True when source lies inside the popup's content in the visual tree, and false when the
    /// popup has no child. This lets a caller tell clicks inside the dropdown from clicks
    /// elsewhere.
    /// </summary>
    public bool IsWithinAnchoredDropdown(DependencyObject source)
    {
        return SearchResultsDropdown.Child is not null && IsDescendantOf(source, SearchResultsDropdown.Child);
    }

    /// <summary>
    /// Closes through IsSearchDropdownVisible so the bound property and the popup stay in step;
    /// does nothing when the popup is already closed.
    /// </summary>
    public void DismissAnchoredDropdown()
    {
        if (!SearchResultsDropdown.IsOpen)
            return;

        IsSearchDropdownVisible = false;
    }

    public ObservableCollection<SearchUserItem> SearchResults { get; } = [];
    public ObservableCollection<SearchUserItem> QueuedUsers { get; } = [];
    public ObservableCollection<ProfileSelectionItem> ProfileOptions { get; } = [];
    public ObservableCollection<CleanupProfileSelectionItem> CleanupProfileOptions { get; } = [];
    /// <summary>
    /// Fixed to exactly two choices, DryRun and Live, each with its display label computed once in
    /// the option constructor.
    /// </summary>
    public ObservableCollection<ExecutionModeOption> ExecutionModeOptions { get; } =
    [
        new(ExecutionMode.DryRun),
        new(ExecutionMode.Live)
    ];

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Equal text returns early, so no notification is raised and the selection is not
            // reset.
            if (_searchText == value)
                return;

            // A user edit that no longer matches the chosen result's DisplayLabel drops the
            // selection, which disables Add. Example: after choosing "Display - user", deleting
            // one character clears the selection. Page-driven writes set
            // _isApplyingSelectedSearchResult and skip this check.
            if (!_isApplyingSelectedSearchResult && _selectedSearchResult is not null &&
                !string.Equals(value, _selectedSearchResult.DisplayLabel, StringComparison.Ordinal))
            {
                _selectedSearchResult = null;
                OnPropertyChanged(nameof(HasSelectedSearchResult));
            }

            _searchText = value;
            OnPropertyChanged();
        }
    }

    public bool IsSearchDropdownVisible
    {
        get => _isSearchDropdownVisible;
        set
        {
            if (_isSearchDropdownVisible == value)
                return;

            _isSearchDropdownVisible = value;
            OnPropertyChanged();
        }
    }

    public ProfileSelectionItem? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // Compares references, not names. RefreshProfileOptions builds new items on every
            // reload, so reselecting a same-named profile still counts as a change and refreshes
            // the summary.
            if (ReferenceEquals(_selectedProfile, value))
                return;

            _selectedProfile = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedProfileSummary));
        }
    }

    public CleanupProfileSelectionItem? SelectedCleanupProfile
    {
        get => _selectedCleanupProfile;
        set
        {
            if (ReferenceEquals(_selectedCleanupProfile, value))
                return;

            _selectedCleanupProfile = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedCleanupProfileSummary));
        }
    }

    /// <summary>
    /// Read by the execution gates and the empty-queue placeholder; the queue's CollectionChanged
    /// handler raises its change notification.
    /// </summary>
    public bool HasQueuedUsers => QueuedUsers.Count > 0;

    public bool HasSelectedSearchResult => _selectedSearchResult is not null;

    public bool IsDirectoryOnline => AppServiceFactory.IsDirectoryOnline;
    public bool IsLdapReadOnlyDirectoryMode => AppServiceFactory.CurrentDirectorySecurityMode == DirectorySecurityMode.LdapReadOnly;
    public bool IsLdapsFullAccessMode => AppServiceFactory.CurrentDirectorySecurityMode == DirectorySecurityMode.LdapsFullAccess;
    /// <summary>
    /// Live actions require LDAPS full-access mode; under LDAP read-only mode only dry runs pass
    /// the gates below.
    /// </summary>
    public bool CanRunLiveDirectoryActions => IsLdapsFullAccessMode;

    /// <summary>
    /// Reads shared edit state, so pending termination profile edits block both termination and
    /// cleanup on this page.
    /// </summary>
    public bool HasUnsavedTerminationProfileChanges => TerminationConfigEditState.HasUnsavedChanges;

    /// <summary>
    /// The factory holds a placeholder service type when termination execution is not initialized;
    /// that type makes this false.
    /// </summary>
    public bool IsTerminationExecutionAvailable => AppServiceFactory.TerminationExecutionService is not UnavailableTerminationExecutionService;

    public bool IsCleanupExecutionAvailable => AppServiceFactory.CleanupExecutionService is not UnavailableCleanupExecutionService;

    /// <summary>
    /// Example: two queued users, no pending edits and a real service, but Live mode under LDAP
    /// read-only. The last clause fails, so the action is disabled. Switching to Dry Run makes it
    /// true.
    /// </summary>
    public bool CanExecuteTermination => HasQueuedUsers &&
        !HasUnsavedTerminationProfileChanges &&
        IsTerminationExecutionAvailable &&
        (_currentExecutionMode == ExecutionMode.DryRun || CanRunLiveDirectoryActions);

    /// <summary>
    /// Unlike termination, cleanup does not depend on the queue; it shares the edit, service and
    /// mode gates.
    /// </summary>
    public bool CanExecuteCleanup => !HasUnsavedTerminationProfileChanges &&
        IsCleanupExecutionAvailable &&
        (_currentExecutionMode == ExecutionMode.DryRun || CanRunLiveDirectoryActions);

    public bool IsTerminationUnavailable => !CanExecuteTermination;
    public bool IsCleanupUnavailable => !CanExecuteCleanup;
    /// <summary>
    /// Each message is empty whenever its action can run, and the Show flags below are derived from
    /// that.
    /// </summary>
    public string TerminationUnavailableMessage => BuildTerminationUnavailableMessage();
    public string CleanupUnavailableMessage => BuildCleanupUnavailableMessage();
    public bool ShowTerminationUnavailableMessage => !string.IsNullOrWhiteSpace(TerminationUnavailableMessage);
    public bool ShowCleanupUnavailableMessage => !string.IsNullOrWhiteSpace(CleanupUnavailableMessage);

    public string CurrentExecutionModeText => _currentExecutionMode.ToDisplayName();

    public string DirectorySecurityBannerMessage =>
        "Connected via LDAP (non-secure). Live directory changes require LDAPS.";
    /// <summary>
    /// A null selection means cleanup profiles have not been resolved yet. Otherwise the text says
    /// whether the saved default or a one-off explicit choice applies to this run.
    /// </summary>
    public string SelectedCleanupProfileSummary =>
        SelectedCleanupProfile is null
            ? "Cleanup profile for this execution is loading..."
            : SelectedCleanupProfile.IsDefault
                ? $"Saved default cleanup profile selected for this execution: {SelectedCleanupProfile.Profile.DisplayLabel}."
                : $"Explicit cleanup profile selected. This execution uses {SelectedCleanupProfile.Profile.DisplayLabel} without changing the saved default.";
    /// <summary>
    /// Bound to the mode combo box. The setter only records the choice;
    /// ExecutionModeComboBox_SelectionChanged decides whether to save it.
    /// </summary>
    public ExecutionMode SelectedExecutionMode
    {
        get => _selectedExecutionMode;
        set
        {
            if (_selectedExecutionMode == value)
                return;

            _selectedExecutionMode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The indicator title, message and brushes follow _currentExecutionMode, the saved mode, not
    /// the combo box selection.
    /// </summary>
    public string ExecutionModeIndicatorTitle => $"Execution Mode: {CurrentExecutionModeText}";

    public string ExecutionModeIndicatorMessage => _currentExecutionMode == ExecutionMode.Live
        ? "Live is active. Directory write operations will run against Active Directory."
        : "Dry Run is active. Targeting and validation are real, but no directory writes will be performed.";

    public Brush ExecutionModeBackgroundBrush => _currentExecutionMode == ExecutionMode.Live ? _liveBackgroundBrush : _dryRunBackgroundBrush;

    public Brush ExecutionModeBorderBrush => _currentExecutionMode == ExecutionMode.Live ? _liveBorderBrush : _dryRunBorderBrush;

    public string SearchFeedbackMessage
    {
        get => _searchFeedbackMessage;
        // Private setter: feedback changes only through SetSearchFeedback and ClearSearchFeedback,
        // which keep IsSearchFeedbackError in step.
        private set
        {
            if (string.Equals(_searchFeedbackMessage, value, StringComparison.Ordinal))
                return;

            _searchFeedbackMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasSearchFeedback));
        }
    }

    public bool HasSearchFeedback => !string.IsNullOrWhiteSpace(SearchFeedbackMessage);
    /// <summary>
    /// Three-way wording in which the saved-default check comes first. A built-in profile that is
    /// also the default therefore gets the default text.
    /// </summary>
    public string SelectedProfileSummary =>
        SelectedProfile is null
            ? "Termination profile for this execution is loading..."
            : SelectedProfile.IsDefault
                ? $"Saved default termination profile selected for this execution. Mode: {SelectedProfile.Profile.TerminationMode.ToDisplayName()}. Execution Mode and cleanup settings stay unchanged."
                : SelectedProfile.IsBuiltIn
                    ? $"Built-in profile selected. Mode: {SelectedProfile.Profile.TerminationMode.ToDisplayName()}. Execution Mode and cleanup settings stay unchanged."
                    : $"Custom profile selected. Mode: {SelectedProfile.Profile.TerminationMode.ToDisplayName()}. Execution Mode and cleanup settings stay unchanged.";

    public bool IsSearchFeedbackError
    {
        get => _isSearchFeedbackError;
        private set
        {
            if (_isSearchFeedbackError == value)
                return;

            _isSearchFeedbackError = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// InitializeComponent runs first so named elements exist, and DataContext is set to the page
    /// so bindings resolve here. Profiles, cleanup profiles and mode are then loaded from saved
    /// configuration before the queue handler is attached.
    /// </summary>
    public TerminatePage()
    {
        InitializeComponent();
        DataContext = this;
        Loaded += TerminatePage_Loaded;
        Unloaded += TerminatePage_Unloaded;
        RefreshProfileOptions();
        RefreshCleanupProfileOptions();
        RefreshExecutionModeState();
        UpdateQueueState();

        // Each queue change re-raises every property that depends on HasQueuedUsers and reruns the
        // search. Newly queued users drop out of the popup, and removed users can appear again.
        QueuedUsers.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasQueuedUsers));
            OnPropertyChanged(nameof(CanExecuteTermination));
            OnPropertyChanged(nameof(CanExecuteCleanup));
            OnPropertyChanged(nameof(IsTerminationExecutionAvailable));
            OnPropertyChanged(nameof(IsCleanupExecutionAvailable));
            OnPropertyChanged(nameof(IsTerminationUnavailable));
            OnPropertyChanged(nameof(IsCleanupUnavailable));
            OnPropertyChanged(nameof(TerminationUnavailableMessage));
            OnPropertyChanged(nameof(CleanupUnavailableMessage));
            OnPropertyChanged(nameof(ShowTerminationUnavailableMessage));
            OnPropertyChanged(nameof(ShowCleanupUnavailableMessage));
            UpdateQueueState();
            _ = RefreshSearchResultsAsync();
        };
    }

    /// <summary>
    /// Page-level wheel events are forwarded to the popup so it scrolls while open.
    /// </summary>
    private void Page_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollSearchResultsPopup(e);
    }

    /// <summary>
    /// Wheel events over the popup's own scroll viewer use the same scrolling path as page-level
    /// events.
    /// </summary>
    private void SearchResultsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollSearchResultsPopup(e);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Exposes named XAML elements to outside callers as FrameworkElement anchors.
    /// </summary>
    public FrameworkElement MainExecutionAreaAnchor => ExecutionAreaAnchor;

    public FrameworkElement TerminationProfileSelectorWalkthroughAnchor => TerminationProfileSelectorAnchor;

    public FrameworkElement CleanupProfileSelectorWalkthroughAnchor => CleanupProfileSelectorAnchor;

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text writes made by the page, such as filling in the chosen result's label, so
        // selecting a user does not launch a search for that label.
        if (_isApplyingSelectedSearchResult)
            return;

        _ = RefreshSearchResultsAsync();
    }

    private void SearchResultButton_Click(object sender, RoutedEventArgs e)
    {
        // Each result button carries its SearchUserItem in Tag; any other sender or Tag is
        // ignored.
        if (sender is not Button button || button.Tag is not SearchUserItem item)
            return;

        ApplySelectedSearchResult(item);
    }

    private void RemoveQueuedUserButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SearchUserItem item)
            return;

        // Matches by username ignoring case instead of by reference, because the tagged item need
        // not be the same instance as the queued one.
        var existing = QueuedUsers.FirstOrDefault(queued => string.Equals(queued.Username, item.Username, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            QueuedUsers.Remove(existing);
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Add works only after a result is picked from the popup; typed text alone is never
        // queued.
        if (_selectedSearchResult is null)
            return;

        AddQueuedUser(_selectedSearchResult);
        ClearSearchState();
    }

    private void ScrollSearchResultsPopup(MouseWheelEventArgs e)
    {
        // When the popup is closed or empty, the event is left unhandled and normal page scrolling
        // continues.
        if (!SearchResultsDropdown.IsOpen || SearchResults.Count == 0)
            return;

        // Delta is positive for wheel-up, so subtracting it moves toward the top. Example: offset
        // 240 and delta 120 give 120. Marking the event handled keeps the page behind from
        // scrolling too.
        SearchResultsScrollViewer.ScrollToVerticalOffset(SearchResultsScrollViewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void ExecutionModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic syncs and selections equal to the saved mode, so only a real user
        // change reaches the save.
        if (_isApplyingExecutionMode || SelectedExecutionMode == _currentExecutionMode)
            return;

        SaveExecutionModeSelection(SelectedExecutionMode);
    }

    /// <summary>
    /// Bulk CSV termination runs in its own modal dialog owned by this page's window; nothing on
    /// the page changes afterwards.
    /// </summary>
    private void BulkTerminateFromCsvButton_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);

        var dialog = new BulkTerminateFromCsvWindow
        {
            Owner = owner
        };

        dialog.ShowDialog();
    }

    /// <summary>
    /// async void because it is a click handler. Each gate below returns silently or after showing
    /// its own dialog.
    /// </summary>
    private async void TerminateButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the bound enablement check, so a click while the gates fail does nothing.
        if (!CanExecuteTermination)
            return;

        // The dialogs below need an owner window; without one, nothing runs.
        var window = Window.GetWindow(this);
        if (window is null)
            return;

        // Unsaved profile edits are checked before the guard, so the user is told to save or
        // discard them before any protected-action prompt.
        if (!EnsureTerminationConfigIsResolved(window))
            return;

        if (!await ADTermPro.Services.ProtectedActionGuard.EnsureAllowedAsync("Termination", window))
            return;

        // The request captures queue, profile and effective config once. The confirmation dialog
        // and the execution then receive the same request values.
        var request = BuildTerminationRequest();

        var confirmation = new ConfirmTerminationWindow(
            GetSelectedProfileDisplayName(),
            request.Mode.ToDisplayName(),
            request.ExecutionMode,
            request.Configuration,
            QueuedUsers.Select(user => new ConfirmTerminationWindow.QueuedTerminationUser(user.DisplayName, user.SecondaryLabel)))
        {
            Owner = window
        };

        // Only an explicit true result continues; a false or null dialog result ends here with
        // nothing executed.
        if (confirmation.ShowDialog() != true)
            return;

        var progressWindow = new ExecutionProgressWindow(
            title: "Termination Progress",
            heading: "Termination In Progress",
            subtitle: $"Execution Mode: {request.ExecutionMode.ToDisplayName()} | Termination Mode: {request.Mode.ToDisplayName()}");

        // ShowAndRun gets the service call and a logging callback. A null result means no
        // completed execution, so queue and selections are kept.
        var execution = await progressWindow.ShowAndRun(
            window,
            (progress, ct) => ADTermPro.Services.AppServiceFactory.TerminationExecutionService.ExecuteAsync(request, progress, ct),
            LogTerminationActivity);
        if (execution is null)
            return;

        // After a completed run, the queue and search are cleared, and profile and mode are
        // reloaded from saved state. The current profile name is kept if it still exists.
        ResetTerminationWorkflowState();
    }

    private async void RunCleanupButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanExecuteCleanup)
            return;

        var window = Window.GetWindow(this);
        if (window is null)
            return;

        if (!EnsureTerminationConfigIsResolved(window))
            return;

        if (!await ADTermPro.Services.ProtectedActionGuard.EnsureAllowedAsync("Cleanup", window))
            return;

        // The request is built from the saved config with the selected or default cleanup profile
        // applied.
        var request = BuildCleanupRequest();
        CleanupPreflightResult? preflight = null;
        // Preflight runs only in Live mode. In Dry Run it stays null and the confirmation dialog
        // receives none.
        if (request.ExecutionMode == ExecutionMode.Live)
        {
            try
            {
                // The wait cursor covers only the preview call and is cleared in finally,
                // including on failure.
                Mouse.OverrideCursor = Cursors.Wait;
                preflight = await ADTermPro.Services.AppServiceFactory.CleanupExecutionService.PreviewAsync(request);
                // The preview's counts and candidates are copied into a new request, which both
                // the confirmation dialog and the execution receive.
                request = WithCleanupPreflight(request, preflight);
            }
            catch (Exception ex)
            {
                // Any preview failure stops cleanup before confirmation. The dialog shows the
                // exception message, or a generic hint when it is blank.
                new AppMessageWindow(
                    "Cleanup Preflight Failed",
                    "Cleanup Preflight Failed",
                    "ADTermPro could not preview cleanup deletion candidates. No cleanup deletion was started." + Environment.NewLine + Environment.NewLine + GetConciseErrorDetail(ex),
                    buttonText: "Close")
                {
                    Owner = window
                }.ShowDialog();
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        var confirmation = new ConfirmCleanupWindow(request, preflight)
        {
            Owner = window
        };
        if (confirmation.ShowDialog() != true)
            return;

        var progressWindow = new ExecutionProgressWindow(
            title: "Cleanup Progress",
            heading: "Cleanup In Progress",
            subtitle: $"Execution Mode: {request.ExecutionMode.ToDisplayName()} | Cleanup OU: {request.Configuration.CleanupOu}");

        // The cleanup result is not inspected here; unlike termination, no page state is reset
        // afterwards.
        await progressWindow.ShowAndRun(
            window,
            (progress, ct) => ADTermPro.Services.AppServiceFactory.CleanupExecutionService.ExecuteAsync(request, progress, ct),
            LogCleanupActivity);
    }

    /// <summary>
    /// Walks up parents from source until it reaches target, or until VisualTreeHelper.GetParent
    /// returns null, which gives false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DependencyObject target)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, target))
                return true;
        }

        return false;
    }

    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name, so setters can call
    /// OnPropertyChanged().
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void UpdateQueueState()
    {
        // Shows the empty-queue placeholder only while nothing is queued; the null check covers a
        // missing element.
        if (EmptyQueueText is not null)
            EmptyQueueText.Visibility = HasQueuedUsers ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddQueuedUser(SearchUserItem item)
    {
        // Duplicates are detected by username ignoring case, so the same account cannot be queued
        // twice.
        var alreadyQueued = QueuedUsers.Any(existing => string.Equals(existing.Username, item.Username, StringComparison.OrdinalIgnoreCase));
        if (!alreadyQueued)
            QueuedUsers.Add(item);
    }

    /// <summary>
    /// Runs on every search text change and every queue change; callers discard the task with a
    /// discard assignment.
    /// </summary>
    private async Task RefreshSearchResultsAsync()
    {
        var query = SearchText.Trim();

        // Results are cleared and the popup hidden up front, so stale entries vanish even when no
        // new search runs.
        SearchResults.Clear();
        IsSearchDropdownVisible = false;

        // Text that still equals the chosen result's label means a selection is on display, not a
        // new query, so no search is issued.
        if (_selectedSearchResult is not null &&
            string.Equals(query, _selectedSearchResult.DisplayLabel, StringComparison.Ordinal))
        {
            ClearSearchFeedback();
            return;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            ClearSearchFeedback();
            return;
        }

        // When offline, an error message replaces the search and no service call is made.
        if (!AppServiceFactory.IsDirectoryOnline)
        {
            SetSearchFeedback(BuildDirectoryUnavailableMessage("User search is unavailable"), isError: true);
            return;
        }

        // Cancelling before replacing the source makes any earlier search that is still awaiting
        // see cancellation and return without touching the UI.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
        _searchCts = new CancellationTokenSource();
        var ct = _searchCts.Token;

        IReadOnlyList<DirectoryUserSearchResult> results;
        try
        {
            results = string.IsNullOrWhiteSpace(query)
                ? []
                : await AppServiceFactory.DirectoryUserSearchService.SearchUsersAsync(query, ct);
        }
        catch (OperationCanceledException)
        {
            return; // A newer search superseded this one
        }
        catch (Exception ex)
        {
            SetSearchFeedback($"Directory search failed. {GetConciseErrorDetail(ex)}", isError: true);
            return;
        }

        // The service may return normally even after a newer search cancelled this token; those
        // results are dropped.
        if (ct.IsCancellationRequested)
            return; // Don't update UI if this search was superseded

        // Already-queued users are hidden by matching SamAccountName to queued Username, ignoring
        // case. A blank job title becomes "No title".
        var filteredResults = results
            .Where(user => QueuedUsers.All(queued => !string.Equals(queued.Username, user.SamAccountName, StringComparison.OrdinalIgnoreCase)))
            .Select(user => new SearchUserItem(
                user.DisplayName,
                user.SamAccountName,
                string.IsNullOrWhiteSpace(user.JobTitle) ? "No title" : user.JobTitle,
                user.DistinguishedName,
                user.UserPrincipalName))
            .ToList();

        // Cleared again before filling so the list holds only this search's results.
        SearchResults.Clear();
        foreach (var item in filteredResults)
            SearchResults.Add(item);

        // A selection that is no longer in the fresh results is dropped, which disables Add.
        if (_selectedSearchResult is not null &&
            !filteredResults.Any(match => string.Equals(match.Username, _selectedSearchResult.Username, StringComparison.OrdinalIgnoreCase)))
        {
            _selectedSearchResult = null;
            OnPropertyChanged(nameof(HasSelectedSearchResult));
        }

        // Zero results give a non-error message quoting the trimmed query; otherwise feedback is
        // cleared.
        if (filteredResults.Count == 0)
        {
            SetSearchFeedback($"No matching users were found for \"{query}\".", isError: false);
        }
        else
        {
            ClearSearchFeedback();
        }

        // The popup opens only when at least one result exists.
        IsSearchDropdownVisible = filteredResults.Count > 0;
    }

    /// <summary>
    /// Stores the selection before writing SearchText, and does so under the flag. The setter
    /// therefore keeps the selection and no search starts. The results are then emptied and the
    /// popup closed.
    /// </summary>
    private void ApplySelectedSearchResult(SearchUserItem item)
    {
        _isApplyingSelectedSearchResult = true;
        try
        {
            _selectedSearchResult = item;
            SearchText = item.DisplayLabel;
            SearchResults.Clear();
            IsSearchDropdownVisible = false;
            OnPropertyChanged(nameof(HasSelectedSearchResult));
        }
        finally
        {
            _isApplyingSelectedSearchResult = false;
        }
    }

    /// <summary>
    /// Resets search after a user is queued. It cancels any pending search, empties the text
    /// without starting a new search, and drops results, feedback and the selection.
    /// </summary>
    private void ClearSearchState()
    {
        _selectedSearchResult = null;
        _searchCts?.Cancel();
        _isApplyingSelectedSearchResult = true;
        try
        {
            SearchText = string.Empty;
        }
        finally
        {
            _isApplyingSelectedSearchResult = false;
        }
        SearchResults.Clear();
        IsSearchDropdownVisible = false;
        ClearSearchFeedback();
        OnPropertyChanged(nameof(HasSelectedSearchResult));
    }

    /// <summary>
    /// Clearing the queue first fires its handlers, and then profile and mode are reloaded from
    /// saved configuration.
    /// </summary>
    private void ResetTerminationWorkflowState()
    {
        QueuedUsers.Clear();
        ClearSearchState();
        RefreshProfileOptions(GetSelectedProfileName());
        RefreshExecutionModeState();
    }

    /// <summary>
    /// Mode falls back to the enum default when no profile is selected. The request records the
    /// current Windows user name and the UTC time, and maps each queued user to a target.
    /// </summary>
    private TerminationRequest BuildTerminationRequest()
    {
        var config = CreateEffectiveTerminationConfig();
        return new TerminationRequest
        {
            ExecutionMode = config.ExecutionMode,
            Mode = SelectedProfile?.Profile.TerminationMode ?? default(TerminationMode),
            Configuration = config,
            SelectedProfileName = GetSelectedProfileDisplayName(),
            RequestedBy = Environment.UserName,
            RequestedAtUtc = DateTimeOffset.UtcNow,
            Targets = QueuedUsers
                .Select(user => new TerminationTarget
                {
                    DisplayName = user.DisplayName,
                    Username = user.Username,
                    UserPrincipalName = user.UserPrincipalName,
                    DistinguishedName = user.DistinguishedName,
                    JobTitle = user.JobTitle
                })
                .ToList()
        };
    }

    /// <summary>
    /// Starts from Clone() of the saved config and applies the selected cleanup profile, or else
    /// the saved default. If the lookup fails, the config stays as saved and the display name falls
    /// back to the raw profile name.
    /// </summary>
    private CleanupRequest BuildCleanupRequest()
    {
        var config = TerminationConfigService.Load().Clone();
        var selectedProfileName = SelectedCleanupProfile?.Profile.ProfileName ?? CleanupProfileService.LoadDefaultProfileName();
        if (CleanupProfileService.TryGetProfile(selectedProfileName, out var profile))
            config = CleanupProfileMapper.ApplyToConfig(config, profile!);

        return new CleanupRequest
        {
            ExecutionMode = config.ExecutionMode,
            Configuration = config,
            SelectedProfileName = profile?.DisplayLabel ?? selectedProfileName,
            RequestedBy = Environment.UserName,
            RequestedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Returns a new request that keeps every input field, adds the preflight counts, and maps each
    /// eligible candidate field by field.
    /// </summary>
    private static CleanupRequest WithCleanupPreflight(CleanupRequest request, CleanupPreflightResult preflight)
    {
        return new CleanupRequest
        {
            ExecutionMode = request.ExecutionMode,
            Configuration = request.Configuration,
            SelectedProfileName = request.SelectedProfileName,
            RequestedBy = request.RequestedBy,
            RequestedAtUtc = request.RequestedAtUtc,
            PreflightScannedAccountCount = preflight.ScannedAccountCount,
            PreflightEligibleAccountCount = preflight.EligibleAccountCount,
            PreflightCandidates = preflight.EligibleCandidates
                .Select(candidate => new CleanupPreflightCandidate
                {
                    DisplayName = candidate.DisplayName,
                    Username = candidate.Username,
                    UserPrincipalName = candidate.UserPrincipalName,
                    DistinguishedName = candidate.DistinguishedName,
                    AccountExpirationDateUtc = candidate.AccountExpirationDateUtc,
                    EligibleOnUtc = candidate.EligibleOnUtc
                })
                .ToList()
        };
    }

    /// <summary>
    /// Both loggers build an activity entry, append it to the activity log, and return it to the
    /// progress window.
    /// </summary>
    private static ActivityEntry LogTerminationActivity(TerminationExecutionResult result)
    {
        var entry = ExecutionActivityEntryFactory.CreateTerminationEntry(result);
        ActivityLogService.Append(entry);
        return entry;
    }

    private static ActivityEntry LogCleanupActivity(CleanupExecutionResult result)
    {
        var entry = ExecutionActivityEntryFactory.CreateCleanupEntry(result);
        ActivityLogService.Append(entry);
        return entry;
    }

    /// <summary>
    /// Each time the page is shown, profiles and mode are reloaded, keeping earlier profile choices
    /// whose names still exist. It then subscribes to directory reinitialization and refreshes
    /// directory-dependent state.
    /// </summary>
    private void TerminatePage_Loaded(object sender, RoutedEventArgs e)
    {
        PageScrollResetHelper.ResetOnNextLayout(this);
        RefreshProfileOptions(GetSelectedProfileName());
        RefreshCleanupProfileOptions(GetSelectedCleanupProfileName());
        RefreshExecutionModeState();
        AppServiceFactory.DirectoryServicesReinitialized += AppServiceFactory_DirectoryServicesReinitialized;
        RefreshDirectoryUiState();
    }

    /// <summary>
    /// Removes the static event subscription added in Loaded and cancels any search still running.
    /// </summary>
    private void TerminatePage_Unloaded(object sender, RoutedEventArgs e)
    {
        AppServiceFactory.DirectoryServicesReinitialized -= AppServiceFactory_DirectoryServicesReinitialized;
        _searchCts?.Cancel();
    }

    /// <summary>
    /// When raised off the UI thread, the refresh is queued on the dispatcher instead of touching
    /// bound state directly.
    /// </summary>
    private void AppServiceFactory_DirectoryServicesReinitialized()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(RefreshDirectoryUiState, System.Windows.Threading.DispatcherPriority.Normal);
            return;
        }

        RefreshDirectoryUiState();
    }

    /// <summary>
    /// Reloads profile and mode state and re-raises every directory-dependent property. Offline, it
    /// clears lookups and shows an error if text remains; online, it clears an error only when
    /// results are listed.
    /// </summary>
    private void RefreshDirectoryUiState()
    {
        RefreshProfileOptions(GetSelectedProfileName());
        RefreshCleanupProfileOptions(GetSelectedCleanupProfileName());
        RefreshExecutionModeState();
        OnPropertyChanged(nameof(IsDirectoryOnline));
        OnPropertyChanged(nameof(IsLdapReadOnlyDirectoryMode));
        OnPropertyChanged(nameof(IsLdapsFullAccessMode));
        OnPropertyChanged(nameof(CanRunLiveDirectoryActions));
        OnPropertyChanged(nameof(IsTerminationExecutionAvailable));
        OnPropertyChanged(nameof(IsCleanupExecutionAvailable));
        OnPropertyChanged(nameof(CanExecuteTermination));
        OnPropertyChanged(nameof(CanExecuteCleanup));
        OnPropertyChanged(nameof(IsTerminationUnavailable));
        OnPropertyChanged(nameof(IsCleanupUnavailable));
        OnPropertyChanged(nameof(TerminationUnavailableMessage));
        OnPropertyChanged(nameof(CleanupUnavailableMessage));
        OnPropertyChanged(nameof(ShowTerminationUnavailableMessage));
        OnPropertyChanged(nameof(ShowCleanupUnavailableMessage));
        if (!AppServiceFactory.IsDirectoryOnline)
        {
            ClearTransientDirectoryLookupStateForUnavailableDirectory();

            // Leftover typed text gets the offline error so the user sees why the search stopped.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                SetSearchFeedback(BuildDirectoryUnavailableMessage("User search is unavailable"), isError: true);
                return;
            }

            if (!HasSelectedSearchResult)
            {
                ClearSearchFeedback();
            }

            return;
        }

        if (IsSearchFeedbackError && SearchResults.Count > 0)
        {
            ClearSearchFeedback();
        }
    }

    /// <summary>
    /// Clears the search text only when it exactly equals the selected result's label; other typed
    /// text is kept. Example: with "Display - user" selected and shown, the text is emptied; with a
    /// partial "Disp", it stays.
    /// </summary>
    private void ClearTransientDirectoryLookupStateForUnavailableDirectory()
    {
        var selectedDisplayLabel = _selectedSearchResult?.DisplayLabel;
        var shouldClearSearchText = !string.IsNullOrWhiteSpace(selectedDisplayLabel) &&
            string.Equals(SearchText, selectedDisplayLabel, StringComparison.Ordinal);

        _searchCts?.Cancel();
        SearchResults.Clear();
        IsSearchDropdownVisible = false;
        if (_selectedSearchResult is not null)
        {
            _selectedSearchResult = null;
            OnPropertyChanged(nameof(HasSelectedSearchResult));
        }

        if (!shouldClearSearchText)
            return;

        _isApplyingSelectedSearchResult = true;
        try
        {
            SearchText = string.Empty;
        }
        finally
        {
            _isApplyingSelectedSearchResult = false;
        }
    }

    private void SetSearchFeedback(string message, bool isError)
    {
        IsSearchFeedbackError = isError;
        SearchFeedbackMessage = message;
    }

    private void ClearSearchFeedback()
    {
        IsSearchFeedbackError = false;
        SearchFeedbackMessage = string.Empty;
    }

    /// <summary>
    /// Reasons are checked in priority order: empty queue, then unsaved edits, then directory or
    /// service problems. The first match wins.
    /// </summary>
    private string BuildTerminationUnavailableMessage()
    {
        if (CanExecuteTermination)
            return string.Empty;

        if (!HasQueuedUsers)
            return "Add at least one user to the termination queue before running termination.";

        if (HasUnsavedTerminationProfileChanges)
            return "Save or discard the unsaved termination profile changes before running termination.";

        return BuildExecutionUnavailableMessage("Termination");
    }

    /// <summary>
    /// Checks unsaved edits first, then a cleanup profile that is still loading, then directory or
    /// service problems.
    /// </summary>
    private string BuildCleanupUnavailableMessage()
    {
        if (CanExecuteCleanup)
            return string.Empty;

        if (HasUnsavedTerminationProfileChanges)
            return "Save or discard the unsaved termination profile changes before running cleanup.";

        if (SelectedCleanupProfile is null)
            return "Cleanup profile settings are still loading. Wait for the profile selector to finish loading before running cleanup.";

        return BuildExecutionUnavailableMessage("Cleanup");
    }

    /// <summary>
    /// Includes the connection manager's last error when present; otherwise it suggests checking
    /// Settings.
    /// </summary>
    private static string BuildDirectoryUnavailableMessage(string prefix)
    {
        var lastError = AppServiceFactory.DirectoryConnectionManager.Current.LastError;
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            return $"{prefix} because the directory connection is offline. {lastError}";
        }

        return $"{prefix} because the directory connection is offline. Check Settings and retry the connection.";
    }

    /// <summary>
    /// Checks in order: offline directory, Live mode from saved config without LDAPS write access,
    /// the placeholder service for this action, and otherwise a generic message.
    /// </summary>
    private static string BuildExecutionUnavailableMessage(string actionName)
    {
        if (!AppServiceFactory.IsDirectoryOnline)
            return BuildDirectoryUnavailableMessage($"{actionName} is unavailable");

        var config = TerminationConfigService.Load();
        if (config.ExecutionMode == ExecutionMode.Live && !AppServiceFactory.HasLdapsWriteAccess)
            return $"Live {actionName.ToLowerInvariant()} requires LDAPS-enabled write access. Switch to Dry Run or reconnect using LDAPS in Settings.";

        if (AppServiceFactory.TerminationExecutionService is UnavailableTerminationExecutionService && actionName.StartsWith("Termination", StringComparison.Ordinal))
            return "Termination is unavailable because the termination service is not initialized. Check Settings and retry the directory connection.";

        if (AppServiceFactory.CleanupExecutionService is UnavailableCleanupExecutionService && actionName.StartsWith("Cleanup", StringComparison.Ordinal))
            return "Cleanup is unavailable because the cleanup service is not initialized. Check Settings and retry the directory connection.";

        return $"{actionName} is unavailable because the required directory-backed services are unavailable.";
    }

    /// <summary>
    /// Falls back to a generic connectivity hint when the exception message is blank.
    /// </summary>
    private static string GetConciseErrorDetail(Exception ex)
    {
        if (!string.IsNullOrWhiteSpace(ex.Message))
            return ex.Message;

        return "Check directory connectivity and try again.";
    }

    /// <summary>
    /// Builds a multi-line summary of status, profile, execution type, mode and counts. A Target
    /// line is inserted at index 1, right after the status line, in both branches.
    /// DeleteImmediately adds a permanence note; in Dry Run, that comes after the skipped-delete
    /// note.
    /// </summary>
    private static string BuildTerminationCompletionMessage(TerminationExecutionResult result)
    {
        var targetSummary = BuildTargetIdentitySummary(result.Request.Targets);
        var partiallyFailedCount = CountPartialTerminationTargets(result);
        var failedCount = CountFailedTerminationTargets(result);

        var lines = new List<string>
        {
            $"Termination Status: {GetTerminationStatusLabel(result)}",
            $"Profile: {ValueOrDefault(result.Request.SelectedProfileName, "Current Saved Settings")}",
            $"Execution Type: {result.Request.ExecutionMode.ToDisplayName()}",
            $"Mode: {result.Request.Mode.ToDisplayName()}",
            $"Processed: {result.AttemptedTargetCount}",
            $"Succeeded: {result.SuccessfulTargetCount}",
            $"Partially Failed: {partiallyFailedCount}",
            $"Failed: {failedCount}"
        };

        if (result.Request.ExecutionMode == ExecutionMode.DryRun)
        {
            lines.Add("Dry Run simulated the configured pipeline with no directory writes.");
            if (result.Request.Mode == TerminationMode.DeleteImmediately)
            {
                lines.Add("Delete was skipped in Dry Run. The selected account(s) would have been deleted in Live mode.");
            }
        }

        if (result.Request.Mode == TerminationMode.DeleteImmediately)
        {
            lines.Insert(1, $"Target: {targetSummary}");
            lines.Add("DeleteImmediately is permanent.");
            return string.Join(Environment.NewLine, lines);
        }

        lines.Insert(1, $"Target: {targetSummary}");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Sets both mode fields under the flag so the combo box update does not save.
    /// SelectedExecutionMode is raised explicitly even when its setter returned early on an equal
    /// value.
    /// </summary>
    private void RefreshExecutionModeState()
    {
        var currentMode = TerminationConfigService.Load().ExecutionMode;

        _isApplyingExecutionMode = true;
        try
        {
            _currentExecutionMode = currentMode;
            SelectedExecutionMode = currentMode;
        }
        finally
        {
            _isApplyingExecutionMode = false;
        }
        OnPropertyChanged(nameof(SelectedExecutionMode));
        OnPropertyChanged(nameof(CurrentExecutionModeText));
        OnPropertyChanged(nameof(ExecutionModeIndicatorTitle));
        OnPropertyChanged(nameof(ExecutionModeIndicatorMessage));
        OnPropertyChanged(nameof(ExecutionModeBackgroundBrush));
        OnPropertyChanged(nameof(ExecutionModeBorderBrush));
        OnPropertyChanged(nameof(CanExecuteTermination));
        OnPropertyChanged(nameof(CanExecuteCleanup));
        OnPropertyChanged(nameof(IsTerminationUnavailable));
        OnPropertyChanged(nameof(IsCleanupUnavailable));
        OnPropertyChanged(nameof(TerminationUnavailableMessage));
        OnPropertyChanged(nameof(CleanupUnavailableMessage));
        OnPropertyChanged(nameof(ShowTerminationUnavailableMessage));
        OnPropertyChanged(nameof(ShowCleanupUnavailableMessage));
    }

    /// <summary>
    /// Saves a clone of the saved config with the new mode, logs an info activity for the current
    /// user, shows a confirmation, and then resyncs the page.
    /// </summary>
    private void SaveExecutionModeSelection(ExecutionMode mode)
    {
        var current = TerminationConfigService.Load().Clone();
        current.ExecutionMode = mode;
        TerminationConfigService.Save(current);

        ActivityLogService.Append(new ActivityEntry
        {
            ActivityType = ActivityType.Info,
            Title = "Execution Mode Saved",
            Summary = $"Saved execution mode as {mode.ToDisplayName()}.",
            Details =
                $"Execution Mode: {mode.ToDisplayName()}",
            PerformedBy = Environment.UserName
        });

        ShellSaveConfirmationService.Show("Execution mode saved.");
        RefreshExecutionModeState();
    }

    /// <summary>
    /// Delegates to BulkTerminationCsvService and passes null when no termination profile is
    /// selected.
    /// </summary>
    private TerminationConfig CreateEffectiveTerminationConfig() =>
        BulkTerminationCsvService.CreateEffectiveTerminationConfig(SelectedProfile?.Profile);

    /// <summary>
    /// Picks the preferred name if present, trimmed, or else the saved default. If neither matches,
    /// it uses the service's built-in default name, and null if that is also missing. Example: "
    /// Custom A " becomes "Custom A", and it falls back if that profile is gone.
    /// </summary>
    private void RefreshProfileOptions(string? preferredProfileName = null)
    {
        var defaultProfileName = TerminationProfileService.LoadDefaultProfileName();
        var options = TerminationProfileService.LoadProfiles()
            .Select(profile => new ProfileSelectionItem(profile, string.Equals(profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        ProfileOptions.Clear();
        foreach (var option in options)
            ProfileOptions.Add(option);

        var preferredName = string.IsNullOrWhiteSpace(preferredProfileName) ? defaultProfileName : preferredProfileName.Trim();
        var selected = !string.IsNullOrWhiteSpace(preferredName)
            ? ProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, preferredName, StringComparison.OrdinalIgnoreCase))
            : null;

        selected ??= ProfileOptions.FirstOrDefault(profile =>
            string.Equals(profile.Profile.ProfileName, TerminationProfileService.DefaultBuiltInProfileName, StringComparison.OrdinalIgnoreCase));

        _isApplyingSelectedProfile = true;
        try
        {
            SelectedProfile = selected;
        }
        finally
        {
            _isApplyingSelectedProfile = false;
        }

        OnPropertyChanged(nameof(SelectedProfileSummary));
    }

    /// <summary>
    /// Same selection rules as termination profiles, except that the last fallback is whichever
    /// option is flagged default.
    /// </summary>
    private void RefreshCleanupProfileOptions(string? preferredProfileName = null)
    {
        var defaultProfileName = CleanupProfileService.LoadDefaultProfileName();
        var options = CleanupProfileService.LoadProfiles()
            .Select(profile => new CleanupProfileSelectionItem(profile, string.Equals(profile.ProfileName, defaultProfileName, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        CleanupProfileOptions.Clear();
        foreach (var option in options)
            CleanupProfileOptions.Add(option);

        var preferredName = string.IsNullOrWhiteSpace(preferredProfileName) ? defaultProfileName : preferredProfileName.Trim();
        var selected = !string.IsNullOrWhiteSpace(preferredName)
            ? CleanupProfileOptions.FirstOrDefault(profile => string.Equals(profile.Profile.ProfileName, preferredName, StringComparison.OrdinalIgnoreCase))
            : null;

        selected ??= CleanupProfileOptions.FirstOrDefault(profile => profile.IsDefault);
        SelectedCleanupProfile = selected;
    }

    private string GetSelectedProfileName() => SelectedProfile?.Profile.ProfileName ?? string.Empty;
    private string GetSelectedCleanupProfileName() => SelectedCleanupProfile?.Profile.ProfileName ?? string.Empty;

    /// <summary>
    /// Fallback text shown in confirmations and requests when no profile is selected.
    /// </summary>
    private string GetSelectedProfileDisplayName() => SelectedProfile?.DisplayName ?? "Disable and Move (Built-in, Default)";

    /// <summary>
    /// Row type for search results and the queue. DisplayLabel is the text written into SearchText
    /// on selection and compared against it later.
    /// </summary>
    public sealed class SearchUserItem
    {
        public SearchUserItem(string displayName, string username, string jobTitle, string distinguishedName, string userPrincipalName)
        {
            DisplayName = displayName;
            Username = username;
            JobTitle = jobTitle;
            DistinguishedName = distinguishedName;
            UserPrincipalName = userPrincipalName;
        }

        public string DisplayName { get; }
        public string Username { get; }
        public string JobTitle { get; }
        public string DistinguishedName { get; }
        public string UserPrincipalName { get; }
        public string DisplayLabel => $"{DisplayName} - {Username}";
        public string SecondaryLabel => $"{Username} - {JobTitle}";
    }

    /// <summary>
    /// Holds Clone() of the profile. DisplayName appends tags, for example "Label (Built-in,
    /// Default)", and is the plain label when neither applies.
    /// </summary>
    public sealed class ProfileSelectionItem
    {
        public ProfileSelectionItem(TerminationProfile profile, bool isDefault)
        {
            Profile = profile.Clone();
            IsDefault = isDefault;
        }

        public TerminationProfile Profile { get; }
        public bool IsDefault { get; }
        public bool IsBuiltIn => Profile.IsBuiltIn;

        public string DisplayName
        {
            get
            {
                var tags = new List<string>();
                if (Profile.IsBuiltIn)
                    tags.Add("Built-in");
                if (IsDefault)
                    tags.Add("Default");

                return tags.Count == 0
                    ? Profile.DisplayLabel
                    : $"{Profile.DisplayLabel} ({string.Join(", ", tags)})";
            }
        }
    }

    /// <summary>
    /// Same shape as ProfileSelectionItem, but the only possible tag is Default.
    /// </summary>
    public sealed class CleanupProfileSelectionItem
    {
        public CleanupProfileSelectionItem(CleanupProfile profile, bool isDefault)
        {
            Profile = profile.Clone();
            IsDefault = isDefault;
        }

        public CleanupProfile Profile { get; }

        public bool IsDefault { get; }

        public string DisplayName
        {
            get
            {
                var tags = new List<string>();
                if (IsDefault)
                    tags.Add("Default");

                return tags.Count == 0
                    ? Profile.DisplayLabel
                    : $"{Profile.DisplayLabel} ({string.Join(", ", tags)})";
            }
        }
    }

    /// <summary>
    /// Pairs a mode with its display label for the mode combo box.
    /// </summary>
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

    /// <summary>
    /// Counts targets whose status is CompletedWithIssues; failures are counted separately below.
    /// </summary>
    private static int CountPartialTerminationTargets(TerminationExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
    }

    private static int CountFailedTerminationTargets(TerminationExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);
    }

    /// <summary>
    /// Success and CompletedWithIssues get their own labels; every other status reads as Failed.
    /// </summary>
    private static string GetTerminationStatusLabel(TerminationExecutionResult result)
    {
        return result.Status switch
        {
            ExecutionResultStatus.Success => "Success",
            ExecutionResultStatus.CompletedWithIssues => "Partial Failure",
            _ => "Failed"
        };
    }

    /// <summary>
    /// Per-target variant with uppercase labels, using the same mapping.
    /// </summary>
    private static string GetTerminationTargetStatusLabel(TerminationTargetResult result)
    {
        return result.Status switch
        {
            ExecutionResultStatus.Success => "SUCCESS",
            ExecutionResultStatus.CompletedWithIssues => "PARTIAL FAILURE",
            _ => "FAILED"
        };
    }

    /// <summary>
    /// Cleanup counterparts of the termination counters and labels, with identical status mapping.
    /// </summary>
    private static int CountPartialCleanupTargets(CleanupExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == ExecutionResultStatus.CompletedWithIssues);
    }

    private static int CountFailedCleanupTargets(CleanupExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == ExecutionResultStatus.Failed);
    }

    private static string GetCleanupStatusLabel(CleanupExecutionResult result)
    {
        return result.Status switch
        {
            ExecutionResultStatus.Success => "Success",
            ExecutionResultStatus.CompletedWithIssues => "Partial Failure",
            _ => "Failed"
        };
    }

    private static string GetCleanupTargetStatusLabel(CleanupTargetResult result)
    {
        return result.Status switch
        {
            ExecutionResultStatus.Success => "SUCCESS",
            ExecutionResultStatus.CompletedWithIssues => "PARTIAL FAILURE",
            _ => "FAILED"
        };
    }

    /// <summary>
    /// One target gives "Display (user)"; any other count, including zero, gives "N user(s)", for
    /// example "3 user(s)".
    /// </summary>
    private static string BuildTargetIdentitySummary(IReadOnlyList<TerminationTarget> targets)
        => targets.Count == 1
            ? $"{targets[0].DisplayName} ({targets[0].Username})"
            : $"{targets.Count} user(s)";

    /// <summary>
    /// Whitespace-only values count as missing and get the fallback.
    /// </summary>
    private static string ValueOrDefault(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    /// <summary>
    /// Returns true when no edits are pending. Otherwise it shows a modal telling the user to save
    /// or discard, and returns false.
    /// </summary>
    private static bool EnsureTerminationConfigIsResolved(Window owner)
    {
        if (!TerminationConfigEditState.HasUnsavedChanges)
            return true;

        new AppMessageWindow(
            "Unsaved Termination Profiles",
            "Unsaved Termination Profiles",
            "Termination and cleanup use the saved termination profile configuration. Save or discard the unsaved termination profile changes before continuing.",
            buttonText: "Close")
        {
            Owner = owner
        }.ShowDialog();

        return false;
    }

}
