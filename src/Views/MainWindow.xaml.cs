/*
 * The shell window that hosts one page at a time in PageFrame. NavigateTo is the only path for
 * page changes: it reuses the current page when the type matches and otherwise asks the current
 * page whether the user may leave. It creates a new page only after that check passes. The window
 * also shows a short save confirmation overlay, copies theme colours to each page and closes
 * anchored dropdowns on outside clicks.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using ADTermPro.Services;

namespace ADTermPro.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hides the save overlay two seconds after the latest message.
    /// </summary>
    private readonly DispatcherTimer _saveOverlayTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        _saveOverlayTimer.Tick += (_, _) =>
        {
            _saveOverlayTimer.Stop();
            SaveOverlay.Visibility = Visibility.Collapsed;
        };
        // Marshalled to the dispatcher so the overlay can be updated from whatever thread raises
        // the request; restarting the timer gives each new message its full two seconds.
        ShellSaveConfirmationService.Requested += message => Dispatcher.InvokeAsync(() =>
        {
            SaveOverlayText.Text = message;
            SaveOverlay.Visibility = Visibility.Visible;
            _saveOverlayTimer.Stop();
            _saveOverlayTimer.Start();
        });
        NavigateTo(typeof(TerminatePage));
    }

    /// <summary>Navigates to a page of type T (unless the user stays) and waits until it is laid out.</summary>
    public async Task<T?> ShowPageAsync<T>() where T : Page
    {
        // Null means the user chose to stay on the current page.
        if (NavigateTo(typeof(T)) is not T page)
            return null;

        if (!page.IsLoaded)
        {
            var loaded = new TaskCompletionSource();
            page.Loaded += (_, _) => loaded.TrySetResult();
            await loaded.Task;
        }

        // Waiting for context idle lets bindings and layout finish before the caller touches the
        // page.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        return page;
    }

    private Page? NavigateTo(Type pageType)
    {
        if (PageFrame.Content is Page current)
        {
            if (current.GetType() == pageType)
                return current;
            // Pages with unsaved edits can refuse, and returning null leaves the current page in
            // place.
            if (!ConfirmNavigateAway(current))
                return null;
        }

        // Page types need a parameterless constructor.
        var page = (Page)Activator.CreateInstance(pageType)!;
        PageFrame.Navigate(page);
        return page;
    }

    private static bool ConfirmNavigateAway(object? page) => page switch
    {
        SettingsPage settings => settings.ConfirmNavigateAway(),
        TerminationConfigPage config => config.ConfirmNavigateAway(),
        CleanupProfilesPage cleanup => cleanup.ConfirmNavigateAway(),
        _ => true
    };

    /// <summary>
    /// Each navigation button carries its target page type in Tag.
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e) => NavigateTo((Type)((Button)sender).Tag);

    private void PageFrame_Navigated(object sender, NavigationEventArgs e)
    {
        // Back entries are removed so the frame keeps no old pages in its journal.
        while (PageFrame.CanGoBack)
            PageFrame.RemoveBackEntry();
        ApplyPageTheme();
    }

    // A Frame does not pass inherited colours on to its page, so the shell's theme colours are copied to both.
    public void ApplyPageTheme()
    {
        PageFrame.Background = Background;
        if (PageFrame.Content is Page page)
        {
            page.Background = Background;
            page.Foreground = Foreground;
        }
    }

    /// <summary>
    /// Closing is cancelled if the current page refuses to be left.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e) => e.Cancel = !ConfirmNavigateAway(PageFrame.Content);

    private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The preview event runs before the click reaches any control, so a click outside an open
        // dropdown closes it.
        if (PageFrame.Content is TerminatePage page && page.HasOpenAnchoredDropdown()
            && !(e.OriginalSource is DependencyObject source && page.IsWithinAnchoredDropdown(source)))
            page.DismissAnchoredDropdown();
    }
}
