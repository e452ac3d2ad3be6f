/*
 * A confirmation dialog that summarises a termination before it runs: the profile, the modes, the
 * effective configuration and the queued users. Its read-only properties are bound from XAML with
 * the window itself as data context, and DialogResult tells the caller whether the user confirmed.
 */
using System.Windows;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ConfirmTerminationWindow : Window
{
    /// <summary>
    /// Display item for one queued user; null inputs become empty strings so bindings never show
    /// null.
    /// </summary>
    public sealed class QueuedTerminationUser
    {
        public QueuedTerminationUser(string displayName, string secondaryLabel)
        {
            DisplayName = displayName ?? string.Empty;
            SecondaryLabel = secondaryLabel ?? string.Empty;
        }

        public string DisplayName { get; }
        public string SecondaryLabel { get; }
    }

    public ConfirmTerminationWindow(
        string profileDisplayName,
        string terminationModeDisplay,
        ExecutionMode executionMode,
        TerminationConfig configuration,
        IEnumerable<QueuedTerminationUser> users)
    {
        // Properties are set before InitializeComponent so bindings find their values when the
        // XAML loads.
        ProfileDisplayName = profileDisplayName ?? string.Empty;
        TerminationModeDisplay = terminationModeDisplay ?? string.Empty;
        ExecutionMode = executionMode;
        // The configuration is cloned so later changes to the caller's object do not alter what is
        // shown; null falls back to the default configuration.
        Configuration = configuration?.Clone() ?? TerminationConfig.CreateDefault();
        // The users are copied into a list so the count stays fixed while the dialog is open; null
        // gives an empty list.
        QueuedUsers = users?.ToList() ?? new List<QueuedTerminationUser>();

        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        DataContext = this;
    }

    public string ProfileDisplayName { get; }
    public string TerminationModeDisplay { get; }
    public ExecutionMode ExecutionMode { get; }
    public TerminationConfig Configuration { get; }
    public IReadOnlyList<QueuedTerminationUser> QueuedUsers { get; }

    /// <summary>
    /// The wording depends on the execution mode, and only Live says the directory will change.
    /// </summary>
    public string TerminationSummary => ExecutionMode == ExecutionMode.Live
        ? $"Live termination will change {QueuedUsers.Count} account(s) in the directory using the configuration below."
        : $"Dry Run will simulate termination of {QueuedUsers.Count} account(s). No directory changes will be made.";
    public string ProfileSummary => $"Termination Profile: {ProfileDisplayName}";
    public string TerminationModeSummary => $"Termination Mode: {TerminationModeDisplay}";
    public string ExecutionModeSummary => $"Execution Mode: {ExecutionMode.ToDisplayName()}";
    /// <summary>
    /// A blank OU shows as Not configured rather than as an empty path.
    /// </summary>
    public string DisabledOuSummary => !string.IsNullOrWhiteSpace(Configuration.DisabledOu)
        ? $"Disabled Users OU: {OrganizationalUnitDisplayService.ToFriendlyPath(Configuration.DisabledOu)}"
        : "Disabled Users OU: Not configured.";
    public string DescriptionSummary => Configuration.EnableDescriptionUpdate
        ? $"Description Update: \"{Configuration.DescriptionTemplate}\""
        : "Description Update: Off";
    public string JobTitleSummary => Configuration.EnableJobTitleUpdate
        ? $"Job Title Update: \"{Configuration.ReplacementJobTitle}\""
        : "Job Title Update: Off";
    public string GroupHandlingSummary => FormatHandling("Group Handling", Configuration.GroupHandlingMode.ToDisplayName(), Configuration.ManagedGroupEntries);
    public string AttributeHandlingSummary => FormatHandling("Attribute Handling", Configuration.AttributeHandlingMode.ToDisplayName(), Configuration.ManagedAttributeEntries);
    public string CleanupEligibilitySummary => Configuration.MakeAccountEligibleForCleanup
        ? "Cleanup Eligibility: Account will be queued for deferred cleanup."
        : "Cleanup Eligibility: Account will not be queued for deferred cleanup.";
    public string QueuedUserSummary => $"Queued Users: {QueuedUsers.Count}";
    public string ConfirmButtonText => ExecutionMode == ExecutionMode.Live ? "Execute Termination" : "Confirm Termination";

    /// <summary>
    /// Adds the entries in brackets only when there are any, for example "Group Handling: Clear
    /// Only (A, B)"; null or empty entries leave just the mode.
    /// </summary>
    private static string FormatHandling(string label, string mode, IReadOnlyCollection<string>? entries)
    {
        return entries is { Count: > 0 }
            ? $"{label}: {mode} ({string.Join(", ", entries)})"
            : $"{label}: {mode}";
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult tells the ShowDialog caller which button was used.
        DialogResult = false;
        Close();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
