/*
 * Backs the activity log page. Refresh loads every entry from ActivityLogService into a master
 * list. ApplyFilters narrows that list by the action dropdown and a trimmed search string.
 * RefreshVisibleEntries then copies only the first pages of the result into the bound Entries
 * collection. Changing either filter reruns ApplyFilters and resets paging to one page of 100, and
 * ShowMore widens the window by another 100. Export writes the whole filtered list rather than
 * only the visible part, and Clear empties the log before reloading it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.ViewModels;

public sealed class ActivityPageViewModel : INotifyPropertyChanged
{
    private const int PageSize = 100;
    private readonly List<ActivityEntry> _allEntries = [];
    /// <summary>
    /// Replaced wholesale on each ApplyFilters run; paging and Export both read it, so it can hold
    /// matches that are not yet shown in Entries.
    /// </summary>
    private List<ActivityEntry> _filteredSource = [];
    private ActivityEntry? _selectedEntry;
    private string _searchText = string.Empty;
    private string _selectedActionFilter = "All";
    /// <summary>
    /// Upper bound on how many filtered entries reach Entries; every filter change sets it back to
    /// PageSize.
    /// </summary>
    private int _visibleCount = PageSize;
    private bool _canShowMore;

    public ObservableCollection<ActivityEntry> Entries { get; } = [];

    public string LogFilePath => ActivityLogService.LogFilePath;

    public bool HasEntries => Entries.Count > 0;

    public bool CanShowMore
    {
        get => _canShowMore;
        private set
        {
            if (_canShowMore == value)
            {
                return;
            }

            _canShowMore = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> ActionFilterOptions { get; } =
    [
        "All",
        ActivityType.Termination.ToDisplayName(),
        ActivityType.Cleanup.ToDisplayName(),
        ActivityType.Info.ToDisplayName()
    ];

    public string SearchText
    {
        get => _searchText;
        set
        {
            var normalized = value ?? string.Empty;
            if (_searchText == normalized)
            {
                return;
            }

            _searchText = normalized;
            OnPropertyChanged();
            ApplyFilters();
        }
    }

    public string SelectedActionFilter
    {
        get => _selectedActionFilter;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "All" : value;

            if (_selectedActionFilter == normalized)
            {
                return;
            }

            _selectedActionFilter = normalized;
            OnPropertyChanged();
            ApplyFilters();
        }
    }

    /// <summary>
    /// Raised only from ApplyFilters, which both filter setters and ResetFilters reach, so bindings
    /// update after any filter change.
    /// </summary>
    public bool HasActiveFilters => !string.IsNullOrWhiteSpace(SearchText.Trim()) ||
                                    !string.Equals(SelectedActionFilter, "All", StringComparison.Ordinal);

    public ActivityEntry? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (ReferenceEquals(_selectedEntry, value))
            {
                return;
            }

            _selectedEntry = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        _allEntries.Clear();
        _allEntries.AddRange(ActivityLogService.Load());
        ApplyFilters();
    }

    public void Clear()
    {
        ActivityLogService.Clear();
        Refresh();
    }

    /// <summary>
    /// The setters only rerun filtering when a value actually changes, so the explicit ApplyFilters
    /// call still collapses paging back to one page when both filters were already at their
    /// defaults.
    /// </summary>
    public void ResetFilters()
    {
        SearchText = string.Empty;
        SelectedActionFilter = "All";
        ApplyFilters();
    }

    /// <summary>
    /// Passes every filtered match to the exporter, including entries not yet paged in, and returns
    /// that count.
    /// </summary>
    public int Export(string path)
    {
        var entries = _filteredSource.ToList();
        ActivityLogExportService.Export(entries, path);
        return entries.Count;
    }

    public void ShowMore()
    {
        if (!CanShowMore)
        {
            return;
        }

        // Example: with 250 matches, the count goes from 100 to 200 and then to 300, which
        // RefreshVisibleEntries caps at 250 before clearing CanShowMore.
        _visibleCount += PageSize;
        RefreshVisibleEntries();
    }

    private void ApplyFilters()
    {
        var search = SearchText.Trim();

        _filteredSource = _allEntries
            .Where(entry => MatchesAction(entry))
            .Where(entry => MatchesSearch(entry, search))
            .ToList();

        _visibleCount = PageSize;
        RefreshVisibleEntries();
        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(HasActiveFilters));
    }

    private void RefreshVisibleEntries()
    {
        var takeCount = Math.Min(_visibleCount, _filteredSource.Count);

        Entries.Clear();
        foreach (var entry in _filteredSource.Take(takeCount))
        {
            Entries.Add(entry);
        }

        // Keeps the current selection, matched by Id, while it is still visible; otherwise it
        // selects the first visible entry, or null when nothing matches.
        if (SelectedEntry is null || Entries.All(entry => entry.Id != SelectedEntry.Id))
        {
            SelectedEntry = Entries.FirstOrDefault();
        }

        // Example: with 100 visible out of 130 matches this is true; with 130 out of 130 it is
        // false.
        CanShowMore = takeCount < _filteredSource.Count;
    }

    private bool MatchesAction(ActivityEntry entry)
    {
        if (string.Equals(SelectedActionFilter, "All", StringComparison.Ordinal))
        {
            return true;
        }

        // Filter options are display names, so an entry matches when its ActionDisplay equals the
        // chosen option, ignoring case.
        return string.Equals(entry.ActionDisplay, SelectedActionFilter, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesSearch(ActivityEntry entry, string search)
    {
        // A blank search matches every entry; ApplyFilters has already trimmed the string.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        // A fixed year-month-day pattern makes partial date or time text searchable, alongside
        // whatever TimestampDisplay renders.
        var timestampLocal = entry.TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss");
        var timestampDisplay = entry.TimestampDisplay;

        return entry.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.Summary.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.Details.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.ActionDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.TargetDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.StatusDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               entry.PerformedByDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               timestampLocal.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               timestampDisplay.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
