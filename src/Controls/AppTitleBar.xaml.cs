/*
 * Serves as a custom window title bar that finds its host window with Window.GetWindow each time
 * it acts. It follows the window's StateChanged event between Loaded and Unloaded to keep the
 * maximize button's glyph and enabled state current. The drag-region handler moves the window, or
 * on a double-click toggles maximize and restore. The buttons minimize, toggle or close the host
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ADTermPro.Controls
{
    public partial class AppTitleBar : UserControl
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(
                nameof(Title),
                typeof(string),
                typeof(AppTitleBar),
                new PropertyMetadata(string.Empty));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public AppTitleBar()
        {
            InitializeComponent();
            Loaded += AppTitleBar_Loaded;
            Unloaded += AppTitleBar_Unloaded;
        }

        private void AppTitleBar_Loaded(object sender, RoutedEventArgs e)
        {
            // The host window is looked up at load time because the control only has one once it
            // sits in a window's tree; with no window, nothing is subscribed and the glyph update
            // returns early.
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                window.StateChanged += HostWindow_StateChanged;
            }

            // Syncs the glyph right away, because the window may already be maximized before any
            // StateChanged fires.
            UpdateMaximizeGlyph();
        }

        private void AppTitleBar_Unloaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                // Removing the handler drops the window event's reference to this control.
                window.StateChanged -= HostWindow_StateChanged;
            }
        }

        private void HostWindow_StateChanged(object? sender, EventArgs e)
        {
            UpdateMaximizeGlyph();
        }

        private void DragRegion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that start inside a Button are left to that button, so clicking the caption
            // buttons neither drags nor toggles.
            if (FindAncestor<Button>(e.OriginalSource as DependencyObject) is not null)
            {
                return;
            }

            if (e.ClickCount == 2)
            {
                ToggleMaximizeRestore();
                // Returning here keeps the second click of a double-click from also starting
                // DragMove.
                return;
            }

            // DragMove throws unless the left button is down, so the call is guarded.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var window = Window.GetWindow(this);
                window?.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window is not null)
            {
                SystemCommands.MinimizeWindow(window);
            }
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximizeRestore();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void ToggleMaximizeRestore()
        {
            var window = Window.GetWindow(this);
            // Windows set to NoResize or CanMinimize are never maximized or restored from here,
            // which matches the button being disabled in UpdateMaximizeGlyph.
            if (window is null || window.ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize)
            {
                return;
            }

            if (window.WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow(window);
            }
            else
            {
                SystemCommands.MaximizeWindow(window);
            }
        }

        private void UpdateMaximizeGlyph()
        {
            var window = Window.GetWindow(this);
            if (window is null)
            {
                return;
            }

            // Shows one glyph while maximized and the other otherwise.
            MaximizeButton.Content = window.WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
            MaximizeButton.IsEnabled = window.ResizeMode is not ResizeMode.NoResize and not ResizeMode.CanMinimize;
        }

        /// <summary>
        /// Walks up the visual tree, starting with the element itself, and returns the first T it
        /// finds, or null at the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
