/*
 * Starts the WPF application. It builds and shows the main window with the saved theme, then waits
 * for service setup and startup cleanup, and shows any pending settings or activity-log recovery
 * warnings. On a first launch it walks the user through several pages, one modal dialog at a time.
 * ApplyTheme re-themes the title bar of every open window, plus the colors and page theme of the
 * main window. Every dialog goes through ShowMessage, which sets the main window as owner only
 * while it is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ADTermPro.Services;
using ADTermPro.Views;
using Wpf.Ui.Appearance;

namespace ADTermPro;

public partial class App : Application
{
    public static void ApplyTheme(ApplicationTheme theme)
    {
        var dark = theme == ApplicationTheme.Dark;
        foreach (Window window in Current.Windows)
            WindowThemeService.ApplyTitleBarTheme(window, theme);

        if (Current.MainWindow is MainWindow shell)
        {
            // Dark mode uses a fixed RGB(32,32,32) brush rather than black; light mode uses white.
            shell.Background = dark ? new SolidColorBrush(Color.FromRgb(32, 32, 32)) : Brushes.White;
            shell.Foreground = dark ? Brushes.White : Brushes.Black;
            shell.ApplyPageTheme();
        }
    }

    /// <summary>
    /// This method is async void, so an exception that escapes it cannot be awaited by any caller;
    /// the try/catch keeps failures from the awaited startup steps inside this method.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            var shell = new MainWindow();
            // MainWindow is assigned before ApplyTheme, because ApplyTheme looks the shell up
            // through Current.MainWindow and would otherwise skip its background, foreground and
            // page theme.
            MainWindow = shell;
            ApplyTheme(LocalAppSettings.GetTheme());
            // The shell is shown before the awaits, so it is visible while services start and so
            // ShowMessage can use it as dialog owner.
            shell.Show();

            await AppServiceFactory.InitializeAsync();
            await StartupCleanupService.RunIfConfiguredAsync();

            if (ConfigurationRecoveryNotice.TryConsume(out var configWarning) && configWarning is not null)
                ShowMessage("Settings Recovered", configWarning.Message, configWarning.Details);

            // The handler marshals warnings raised later onto the UI dispatcher; the direct call
            // below picks up a warning that was already pending before the subscription.
            ActivityLogRecoveryNotice.WarningRecorded += () => Dispatcher.InvokeAsync(ShowActivityLogWarning);
            ShowActivityLogWarning();

            // Each step waits for its modal dialog to close, so the steps run in order. The flag
            // is saved only after the last navigation, so an exception partway through leaves it
            // unset and the walkthrough runs again on the next launch.
            if (!LocalAppSettings.GetHasCompletedFirstLaunch())
            {
                await WalkthroughStepAsync<SettingsPage>(shell, p => p.DomainSettingsWalkthroughAnchor, "Settings > Domain Settings: start by entering your domain here.");
                await WalkthroughStepAsync<TerminatePage>(shell, p => p.TerminationProfileSelectorWalkthroughAnchor, "Choose the termination profile to apply here.");
                await WalkthroughStepAsync<TerminatePage>(shell, p => p.CleanupProfileSelectorWalkthroughAnchor, "Choose the cleanup profile here.");
                await WalkthroughStepAsync<TerminatePage>(shell, p => p.MainExecutionAreaAnchor, "Search and queue users, then run termination or cleanup here.");
                await WalkthroughStepAsync<TerminationConfigPage>(shell, p => p.ProfileEditorAnchor, "Termination Profiles: edit what a termination does here.");
                await WalkthroughStepAsync<ActivityPage>(shell, p => p.ActivityGridAnchor, "Activity: every action is logged here.");
                await shell.ShowPageAsync<TerminatePage>();
                LocalAppSettings.SetHasCompletedFirstLaunch(true);
            }
        }
        catch (Exception ex)
        {
            ShowMessage("Startup Error", "ADTermPro could not finish starting.", ex.Message);
            // The process exits with code 1 only when no main window is visible; if the shell is
            // already showing, the app stays open after the error dialog.
            if (MainWindow?.IsVisible != true)
                Shutdown(1);
        }
    }

    /// <summary>
    /// Navigates the shell to page T and, if a page comes back, scrolls the chosen anchor element
    /// into view. The dialog is shown even when no page is returned.
    /// </summary>
    private static async Task WalkthroughStepAsync<T>(MainWindow shell, Func<T, FrameworkElement> anchor, string text) where T : Page
    {
        if (await shell.ShowPageAsync<T>() is { } page)
            anchor(page).BringIntoView();
        ShowMessage("Getting Started", "Getting Started", text, "Next");
    }

    private static void ShowActivityLogWarning()
    {
        if (ActivityLogRecoveryNotice.TryConsume(out var warning) && warning is not null)
            ShowMessage("Activity Log Recovered", warning.Message, warning.Details);
    }

    private static void ShowMessage(string title, string header, string message, string buttonText = "Close")
    {
        var dialog = new AppMessageWindow(title, header, message, buttonText);
        // When the main window is not visible, the dialog is shown without an owner.
        if (Current.MainWindow is { IsVisible: true } owner)
            dialog.Owner = owner;
        // ShowDialog blocks until the user closes the dialog, and this is what makes each
        // walkthrough step wait before the next one runs.
        dialog.ShowDialog();
    }
}
