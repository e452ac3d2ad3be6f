/*
 * Builds a read-only confirmation dialog for a cleanup run from a request and an optional
 * preflight result. Mode, configuration, profile name and eligible candidates are stored once in
 * get-only properties, and the XAML binds to them through DataContext. Each candidate becomes a
 * CleanupCandidatePreviewItem that carries its display labels. The summary and flag properties are
 * computed from these fixed values. In Live mode, confirming needs at least one previewed
 * candidate, while Dry Run can always be confirmed, and the caller reads DialogResult after
 * ShowDialog.
 */
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ConfirmCleanupWindow : Window
{
    /// <summary>
    /// Row model for one previewed account; it keeps only the text fields the list shows, copied
    /// from the candidate when it is constructed.
    /// </summary>
    public sealed class CleanupCandidatePreviewItem
    {
        public CleanupCandidatePreviewItem(CleanupPreflightCandidate candidate)
        {
            DisplayName = candidate.DisplayName;
            Username = candidate.Username;
            UserPrincipalName = candidate.UserPrincipalName;
            DistinguishedName = candidate.DistinguishedName;
            EligibilityBasis = candidate.EligibilityBasis;
        }

        public string DisplayName { get; }
        public string Username { get; }
        public string UserPrincipalName { get; }
        public string DistinguishedName { get; }
        public string EligibilityBasis { get; }

        /// <summary>
        /// Picks the best label. With DisplayName "Ann Lee" and Username "alee" it gives "Ann Lee
        /// (alee)". With only one of them present it gives that one, and with both blank or
        /// whitespace it falls back to DistinguishedName.
        /// </summary>
        public string PrimaryLabel => !string.IsNullOrWhiteSpace(DisplayName) && !string.IsNullOrWhiteSpace(Username)
            ? $"{DisplayName} ({Username})"
            : !string.IsNullOrWhiteSpace(DisplayName)
                ? DisplayName
                : !string.IsNullOrWhiteSpace(Username)
                    ? Username
                    : DistinguishedName;

        public string SecondaryLabel => !string.IsNullOrWhiteSpace(UserPrincipalName)
            ? UserPrincipalName
            : "No UPN";
    }

    public ConfirmCleanupWindow(CleanupRequest request, CleanupPreflightResult? preflight = null)
    {
        // A null request is replaced by a default one, and a missing configuration by
        // TerminationConfig.CreateDefault(), so Configuration is never null for the summaries
        // below.
        var safeRequest = request ?? new CleanupRequest();
        var configuration = safeRequest.Configuration?.Clone() ?? TerminationConfig.CreateDefault();

        ExecutionMode = safeRequest.ExecutionMode;
        Configuration = configuration;
        // Without a preflight the list is empty and ScannedAccountCount is 0, which disables
        // confirmation in Live mode. When a preflight is given, its EligibleCandidates must be
        // non-null.
        PreflightCandidates = preflight?.EligibleCandidates.Select(candidate => new CleanupCandidatePreviewItem(candidate)).ToList() ?? new List<CleanupCandidatePreviewItem>();
        ScannedAccountCount = preflight?.ScannedAccountCount ?? 0;
        // A blank or whitespace profile name is shown as "Current Saved Settings".
        SelectedProfileName = !string.IsNullOrWhiteSpace(safeRequest.SelectedProfileName) ? safeRequest.SelectedProfileName : "Current Saved Settings";

        InitializeComponent();
        // Theming runs on SourceInitialized, the first point at which the WPF window has a native
        // handle.
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        // Bindings resolve against this window's own properties. All of them were set above and
        // none raise change notifications, so the bound values are final.
        DataContext = this;
    }

    public ExecutionMode ExecutionMode { get; }
    public TerminationConfig Configuration { get; }
    public string SelectedProfileName { get; }
    public IReadOnlyList<CleanupCandidatePreviewItem> PreflightCandidates { get; }
    public int ScannedAccountCount { get; }

    public bool HasPreflightCandidates => PreflightCandidates.Count > 0;
    public bool HasLivePreflight => ExecutionMode == ExecutionMode.Live;

    public string ExecutionModeSummary => $"Execution Mode: {ExecutionMode.ToDisplayName()}";
    public string CleanupProfileSummary => $"Cleanup Profile: {SelectedProfileName}";
    public string CleanupOuSummary => !string.IsNullOrWhiteSpace(Configuration.CleanupOu)
        ? $"Cleanup Search OU: {OrganizationalUnitDisplayService.ToFriendlyPath(Configuration.CleanupOu)}"
        : "Cleanup Search OU: Not configured.";
    public string CleanupThresholdSummary => $"Cleanup Threshold: {Configuration.CleanupThresholdDays} day(s) after account expiration.";
    /// <summary>
    /// Live mode reports the preflight counts, for example "3 of 40". Dry Run shows no counts
    /// because its text says accounts are evaluated at execution time.
    /// </summary>
    public string EligibleAccountSummary => ExecutionMode == ExecutionMode.Live
        ? $"Eligible Accounts: {PreflightCandidates.Count} of {ScannedAccountCount} previewed disabled account(s)."
        : "Eligible Accounts: Dry Run will evaluate the configured rule at execution time. No accounts will be deleted.";
    public string CandidateCountSummary => $"Eligible for deletion: {PreflightCandidates.Count} of {ScannedAccountCount} scanned disabled account(s).";
    public string LivePreflightInstruction => PreflightCandidates.Count > 0
        ? "Review the exact eligible accounts below before continuing. Live cleanup will permanently delete only these previewed accounts."
        : "No accounts are currently eligible for live cleanup deletion.";
    public string ConfirmButtonText => ExecutionMode == ExecutionMode.Live ? "Execute Cleanup" : "Confirm Cleanup";
    /// <summary>
    /// Dry Run can always be confirmed; Live can be confirmed only when the preview found at least
    /// one eligible account.
    /// </summary>
    public bool CanConfirm => ExecutionMode != ExecutionMode.Live || HasPreflightCandidates;
    /// <summary>
    /// The text is empty except in Live mode with no candidates, so ShowConfirmUnavailableMessage
    /// is true only in that case.
    /// </summary>
    public string ConfirmUnavailableMessage => ExecutionMode == ExecutionMode.Live && !HasPreflightCandidates
        ? "No eligible accounts were found for cleanup. Review the Cleanup OU, expiration dates, and cleanup threshold before retrying."
        : string.Empty;
    public bool ShowConfirmUnavailableMessage => !string.IsNullOrWhiteSpace(ConfirmUnavailableMessage);

    public string CleanupSummary => ExecutionMode == ExecutionMode.Live
        ? HasPreflightCandidates
            ? "Live cleanup will permanently delete the eligible disabled accounts shown below. This action cannot be undone from ADTermPro."
            : "Live cleanup will not start because no eligible disabled accounts were found in the preview."
        : "Dry Run will evaluate the cleanup rule against disabled accounts and simulate any resulting deletions. No accounts will be deleted.";

    public string LifecycleNote => ExecutionMode == ExecutionMode.Live
        ? "Safety Note: Cleanup only targets disabled accounts in the configured Cleanup Search OU whose account expiration date is at least the configured threshold old."
        : "Safety Note: Dry Run uses the same Cleanup Search OU and expiration-age rule as Live mode, but simulates the outcome without deleting accounts.";

    public bool HasCandidateList => PreflightCandidates.Count > 0;

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-checks CanConfirm so that a Live window with no candidates can never close with
        // DialogResult true, even if the button is reachable.
        if (!CanConfirm)
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
