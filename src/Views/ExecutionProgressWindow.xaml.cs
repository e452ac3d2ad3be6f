/*
 * A progress window that runs one cancellable operation while its owner is disabled, lists
 * progress updates as they arrive and logs the result. _cancellation is set only while the
 * operation runs, so the action button or closing the window can cancel it. Once the operation
 * ends, the button closes the window instead.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class ExecutionProgressWindow : Window
{
    private CancellationTokenSource? _cancellation;

    public ExecutionProgressWindow(string title, string heading, string subtitle)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        Title = title;
        Heading = heading;
        Subtitle = subtitle;
        DataContext = this;
    }

    public string Heading { get; }
    public string Subtitle { get; }
    public ObservableCollection<ExecutionProgressUpdate> Updates { get; } = new();

    public async Task<T?> ShowAndRun<T>(
        Window owner,
        Func<IProgress<ExecutionProgressUpdate>, CancellationToken, Task<T>> operation,
        Func<T, ActivityEntry> log) where T : class
    {
        Owner = owner;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        Show();
        owner.IsEnabled = false;

        // Created on the UI thread, so updates reported from the operation are posted back to that
        // thread before they touch the list.
        var progress = new Progress<ExecutionProgressUpdate>(update =>
        {
            Updates.Add(update);
            UpdatesListBox.ScrollIntoView(update);
        });

        try
        {
            var result = await operation(progress, cancellation.Token);
            // The log callback runs only on success; its summary, or its title when the summary is
            // blank, becomes the status text.
            var entry = log(result);
            StatusTextBlock.Text = string.IsNullOrWhiteSpace(entry.Summary) ? entry.Title : entry.Summary;
            return result;
        }
        catch (OperationCanceledException)
        {
            StatusTextBlock.Text = "Cancelled.";
            // Cancellation and errors both return null, which callers read as no result.
            return null;
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = $"Failed: {ex.Message}";
            return null;
        }
        finally
        {
            // Cleared before the token source is disposed, so later clicks close the window
            // instead of cancelling.
            _cancellation = null;
            owner.IsEnabled = true;
            ActionButton.Content = "Close";
            ActionButton.IsEnabled = true;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing the window while the operation runs cancels it.
        _cancellation?.Cancel();
        base.OnClosing(e);
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_cancellation is null)
        {
            Close();
            return;
        }

        _cancellation.Cancel();
        ActionButton.IsEnabled = false;
        StatusTextBlock.Text = "Cancelling...";
    }
}
