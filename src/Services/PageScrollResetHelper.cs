/*
 * Scrolls a page back to its top-left corner after its next layout. It uses the nearest enclosing
 * ScrollViewer, or failing that the first one found inside the element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ADTermPro.Services;

public static class PageScrollResetHelper
{
    public static void ResetOnNextLayout(FrameworkElement? root)
    {
        if (root == null)
        {
            return;
        }

        // Loaded priority defers the work until the dispatcher has run layout, so the visual tree
        // and scroll extents exist when the scroll happens.
        root.Dispatcher.BeginInvoke(new Action(() =>
        {
            // An enclosing viewer is preferred because it is the one that scrolls the page itself.
            // A viewer inside the page is only a fallback.
            var scrollViewer = FindAncestor<ScrollViewer>(root) ?? FindDescendant<ScrollViewer>(root);
            if (scrollViewer == null)
            {
                return;
            }

            scrollViewer.ScrollToTop();
            scrollViewer.ScrollToLeftEnd();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Starts with root itself, so root is returned when it is already a T, then walks visual
    /// parents until the tree ends.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? root)
        where T : DependencyObject
    {
        var current = root;
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Depth-first and in child order, returning the first match. Root itself is not tested, and a
    /// child's subtree is searched fully before its next sibling.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject? root)
        where T : DependencyObject
    {
        if (root == null)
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
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }
}
