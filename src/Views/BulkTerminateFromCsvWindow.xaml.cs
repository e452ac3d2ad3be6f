/*
 * Drives bulk termination from a CSV file. Choosing a file parses it and resolves users before the
 * new rows replace _rows. The run buttons pick rows, build one request per profile through
 * BulkTerminationCsvService and execute the requests one after another in progress windows,
 * writing results back onto _rows. RefreshRows keeps the grid and button states in step after each
 * change.
 */
using System.Text;
using System.Windows;
using System.Windows.Input;
using ADTermPro.Models;
using ADTermPro.Services;
using Microsoft.Win32;

namespace ADTermPro.Views;

public partial class BulkTerminateFromCsvWindow : Window
{
    private IReadOnlyList<BulkTerminationCsvRow> _rows = [];

    public BulkTerminateFromCsvWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
    }

    private async void ChooseFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Rows are stored only after parsing and lookup both succeed, so a failed read leaves
            // the previous rows and path in place.
            var rows = BulkTerminationCsvService.ReadFile(dialog.FileName);
            await BulkTerminationCsvService.ResolveAsync(rows, AppServiceFactory.DirectoryUserSearchService);
            _rows = rows;
            FilePathText.Text = dialog.FileName;
        }
        catch (Exception ex)
        {
            ShowMessage("CSV File Not Read", ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // Runs after both success and failure so the buttons match whatever _rows now holds.
        RefreshRows();
    }

    private async void RunButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_rows.Where(row => row.IsRunnable && row.Outcome.Length == 0).ToList(), isRetry: false);

    private async void RetryFailedButton_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(_rows.Where(row => row.HasFailed).ToList(), isRetry: true);

    private void ExportResultsButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "bulk-termination-results.csv" };
        if (dialog.ShowDialog(this) == true)
            File.WriteAllText(dialog.FileName, BulkTerminationCsvService.BuildResultsCsv(_rows), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async Task RunAsync(IReadOnlyList<BulkTerminationCsvRow> rows, bool isRetry)
    {
        var requests = BulkTerminationCsvService.BuildRequests(rows);
        // When nothing is runnable, the method returns without a message or any prompt.
        if (requests.Count == 0)
            return;

        // Checked before the protected-action guard, since the run reads the saved configuration
        // rather than unsaved edits.
        if (TerminationConfigEditState.HasUnsavedChanges)
        {
            ShowMessage("Unsaved Termination Profiles", "Bulk termination uses the saved termination profile configuration. Save or discard the unsaved termination profile changes before continuing.");
            return;
        }

        if (!await ProtectedActionGuard.EnsureAllowedAsync("Bulk Termination", this))
            return;

        // The first request's execution mode decides the LDAPS check and the subtitle for every
        // request.
        var executionMode = requests[0].ExecutionMode;
        if (executionMode == ExecutionMode.Live)
        {
            if (AppServiceFactory.CurrentDirectorySecurityMode != DirectorySecurityMode.LdapsFullAccess)
            {
                ShowMessage("LDAPS Required", "Live termination requires LDAPS-enabled write access. Switch to Dry Run or reconnect using LDAPS in Settings.");
                return;
            }

            // The confirmation shows the total number of targets across all requests and the
            // number of requests.
            var confirmation = new ConfirmBulkLiveTerminationWindow(requests.Sum(request => request.Targets.Count), requests.Count) { Owner = this };
            if (confirmation.ShowDialog() != true)
                return;
        }

        foreach (var request in requests)
        {
            var progressWindow = new ExecutionProgressWindow(
                title: "Bulk Termination Progress",
                heading: "Bulk Termination In Progress",
                subtitle: $"Execution Mode: {executionMode.ToDisplayName()} | Profile: {request.SelectedProfileName} | Rows: {request.Targets.Count}");

            var result = await progressWindow.ShowAndRun(
                this,
                (progress, ct) => AppServiceFactory.TerminationExecutionService.ExecuteAsync(request, progress, ct),
                executed => LogTerminationActivity(executed, isRetry, request.Targets.Count));
            // A null result means the request was cancelled or threw, and the remaining requests
            // are not started.
            if (result is null)
                break;

            // Results are applied to all rows, and ApplyResult matches them by distinguished name.
            BulkTerminationCsvService.ApplyResult(_rows, result);
            RefreshRows();
        }
    }

    private static ActivityEntry LogTerminationActivity(TerminationExecutionResult result, bool isRetry, int requestedRowCount)
    {
        var entry = ExecutionActivityEntryFactory.CreateTerminationEntry(result, isBulkCsv: true, isRetry, requestedRowCount);
        ActivityLogService.Append(entry);
        return entry;
    }

    private void RefreshRows()
    {
        // Clearing ItemsSource first makes the grid read the rows again, since the row objects
        // raise no change notifications.
        RowsGrid.ItemsSource = null;
        RowsGrid.ItemsSource = _rows;
        RunButton.IsEnabled = _rows.Any(row => row.IsRunnable && row.Outcome.Length == 0);
        RetryFailedButton.IsEnabled = _rows.Any(row => row.HasFailed);
        ExportResultsButton.IsEnabled = _rows.Count > 0;
    }

    private void ShowMessage(string title, string message) =>
        new AppMessageWindow(title, title, message) { Owner = this }.ShowDialog();
}
