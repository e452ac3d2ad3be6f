/*
 * Code-behind for a page that lists activity entries in a data grid. Button handlers pass refresh,
 * paging, filter reset, export and clear requests to the view model. Details, confirmation and
 * message dialogs open as modal windows owned by the page's host window. A recoloring pass paints
 * narrow elements inside each row with a selection accent, and it reruns when the grid loads, when
 * its selection changes and when a row is created. Small visual-tree helpers find the grid's
 * scroll viewer, the row under a double-click and the row parts to recolor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ADTermPro.Behaviors;
using ADTermPro.Models;
using ADTermPro.Services;
using ADTermPro.ViewModels;
using Shape = System.Windows.Shapes.Shape;

namespace ADTermPro.Views
{
    public partial class ActivityPage : Page
    {
        /// <summary>
        /// Created with the page and set as DataContext, so the XAML bindings and these handlers
        /// share one view model instance.
        /// </summary>
        private readonly ActivityPageViewModel _viewModel = new();
        /// <summary>
        /// Applied to a selected row while the grid holds selection focus, as reported by
        /// Selector.GetIsSelectionActive.
        /// </summary>
        private static readonly Brush ActiveSelectionIndicatorBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
        /// <summary>
        /// Applied to a selected row while selection is not active, for example after focus moves
        /// elsewhere.
        /// </summary>
        private static readonly Brush InactiveSelectionIndicatorBrush =
            new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B91C1C"));

        public ActivityPage()
        {
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += ActivityPage_Loaded;
            // Entries load during construction, before the page is shown; the Loaded handler only
            // resets scrolling.
            _viewModel.Refresh();
        }

        public FrameworkElement ActivityGridAnchor => ActivityGrid;

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Refresh();
        }

        private void ShowMoreButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ShowMore();
        }

        private void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.ResetFilters();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the save dialog opens, so the user is never asked for a file name
            // when there is nothing to write.
            if (!_viewModel.HasEntries)
            {
                ShowMessage("Export Unavailable", "Export unavailable", "There are no activity entries to export.");
                return;
            }

            // The default name includes the local date and time to the second, and CSV is both the
            // preselected filter and the default extension.
            var dialog = new SaveFileDialog
            {
                Title = "Export Activity Logs",
                Filter = "CSV files (*.csv)|*.csv|JSON files (*.json)|*.json|All files (*.*)|*.*",
                FilterIndex = 1,
                DefaultExt = ".csv",
                FileName = $"ActivityLog_{DateTime.Now:yyyyMMdd_HHmmss}",
                AddExtension = true,
                OverwritePrompt = true
            };

            // ShowDialog returns bool?, and anything other than true is treated as a cancel.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Any exception thrown by Export is caught below, and its message is shown in a
                // dialog.
                var exportedCount = _viewModel.Export(dialog.FileName);
                var extension = Path.GetExtension(dialog.FileName);
                // This label depends only on the chosen path: .json in any letter case reports
                // JSON, and every other extension, including none, reports CSV.
                var format = string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase) ? "JSON" : "CSV";
                // Pluralizes by suffix, so 1 gives "entry" while 0 or 5 give "entries", and the
                // full path follows after a blank line.
                var result = $"Exported {exportedCount} activity entr{(exportedCount == 1 ? "y" : "ies")} to {format}.{Environment.NewLine}{Environment.NewLine}{dialog.FileName}";
                ShowMessage("Export Complete", "Export complete", result);
            }
            catch (Exception ex)
            {
                ShowMessage("Export Failed", "Export failed", ex.Message);
            }
        }

        private void ClearActivityButton_Click(object sender, RoutedEventArgs e)
        {
            // The confirmation needs an owner window, so when the page is not hosted in one the
            // clear is skipped without any message.
            var owner = Window.GetWindow(this);
            if (owner is null)
            {
                return;
            }

            var confirmation = new ConfirmClearActivityWindow
            {
                Owner = owner
            };

            if (confirmation.ShowDialog() != true)
            {
                return;
            }

            _viewModel.Clear();
        }

        private void ViewDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // A details button carries its entry in Tag, and any other sender or Tag type is
            // ignored.
            if (sender is not Button { Tag: ActivityEntry entry })
            {
                return;
            }

            OpenDetails(entry);
        }

        private void ActivityGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element that was hit, so the code walks up to the
            // containing row; a double-click on a header or on empty space finds no entry and does
            // nothing.
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row?.Item is not ActivityEntry entry)
            {
                return;
            }

            // The row is selected first, so the selection accent matches the entry being opened.
            ActivityGrid.SelectedItem = entry;
            OpenDetails(entry);
        }

        private void OpenDetails(ActivityEntry entry)
        {
            var owner = Window.GetWindow(this);
            if (owner is null)
            {
                return;
            }

            var detailsWindow = new ActivityDetailsWindow(entry)
            {
                Owner = owner
            };

            detailsWindow.ShowDialog();
        }

        private void ShowMessage(string title, string header, string message)
        {
            var messageWindow = new AppMessageWindow(title, header, message);
            // Unlike the details and clear dialogs, a message is still shown when no owner window
            // exists.
            var owner = Window.GetWindow(this);
            if (owner is not null)
            {
                messageWindow.Owner = owner;
            }

            messageWindow.ShowDialog();
        }

        private void ActivityGrid_Loaded(object? sender, RoutedEventArgs e)
        {
            // The ScrollViewer only exists inside the grid's applied template, so it is looked up
            // in Loaded, and the first one found depth-first is used.
            var scrollViewer = FindDescendant<ScrollViewer>(ActivityGrid);
            if (scrollViewer is not null)
            {
                SmoothScrollBehavior.SetEnable(scrollViewer, true);
            }

            ApplyActivitySelectionAccent();
        }

        private void ActivityGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            ApplyActivitySelectionAccent();
        }

        private void ActivityGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // A new row's visual children are not built yet when LoadingRow fires. Queuing at
            // Loaded priority reruns the accent pass over every row after layout, once for each
            // loading row.
            Dispatcher.BeginInvoke(new Action(ApplyActivitySelectionAccent), DispatcherPriority.Loaded);
        }

        private void ActivityPage_Loaded(object? sender, RoutedEventArgs e)
        {
            PageScrollResetHelper.ResetOnNextLayout(this);
        }

        private void ApplyActivitySelectionAccent()
        {
            // Only realized rows are visited, and rows created later by virtualization get their
            // accent through LoadingRow.
            foreach (var row in FindDescendants<DataGridRow>(ActivityGrid))
            {
                ApplyActivitySelectionAccent(row);
            }
        }

        private static void ApplyActivitySelectionAccent(DataGridRow row)
        {
            // A selected row gets the active or inactive brush, and an unselected row gets null,
            // which clears local values below.
            var indicatorBrush = row.IsSelected
                ? Selector.GetIsSelectionActive(row) ? ActiveSelectionIndicatorBrush : InactiveSelectionIndicatorBrush
                : null;

            foreach (var shape in FindDescendants<Shape>(row))
            {
                // Elements 8 units wide or narrower count as the indicator. Before layout,
                // ActualWidth is 0 and Width is used instead; an unset Width is NaN, and NaN > 8
                // is false, so such an element is recolored.
                var width = shape.ActualWidth > 0 ? shape.ActualWidth : shape.Width;
                if (width > 8)
                {
                    continue;
                }

                if (indicatorBrush is not null)
                {
                    shape.Fill = indicatorBrush;
                    shape.Stroke = indicatorBrush;
                }
                else
                {
                    // ClearValue drops the local brush so the style or template value shows again.
                    shape.ClearValue(Shape.FillProperty);
                    shape.ClearValue(Shape.StrokeProperty);
                }
            }

            // Borders use the same width test, but only their Background is set.
            foreach (var border in FindDescendants<Border>(row))
            {
                var width = border.ActualWidth > 0 ? border.ActualWidth : border.Width;
                if (width > 8)
                {
                    continue;
                }

                if (indicatorBrush is not null)
                {
                    border.Background = indicatorBrush;
                }
                else
                {
                    border.ClearValue(Border.BackgroundProperty);
                }
            }
        }

        /// <summary>
        /// Searches depth-first in pre-order, testing each child before its subtree, so the first
        /// match in tree order wins; a null root returns null.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null)
            {
                return null;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                {
                    return match;
                }

                var nested = FindDescendant<T>(child);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// The walk starts at the element itself, so an element that is already a T is returned
        /// unchanged.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child is not null)
            {
                if (child is T typed)
                {
                    return typed;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }

        /// <summary>
        /// Enumerates lazily and depth-first, and it keeps searching inside a match, so nested
        /// matches are yielded too.
        /// </summary>
        private static IEnumerable<T> FindDescendants<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null)
            {
                yield break;
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var nested in FindDescendants<T>(child))
                {
                    yield return nested;
                }
            }
        }
    }
}
