using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ADTermPro.Behaviors
{
    /// <summary>
    /// Provides physically smooth, continuous mouse wheel scrolling for ScrollViewer
    /// using the CompositionTarget.Rendering hook for 120Hz+ monitor synchronization
    /// and an exponential decay function for velocity.
    /// </summary>
    public static class SmoothScrollBehavior
    {
        public static readonly DependencyProperty EnableProperty =
            DependencyProperty.RegisterAttached(
                "Enable",
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false, OnEnableChanged));

        public static void SetEnable(DependencyObject element, bool value)
        {
            element.SetValue(EnableProperty, value);
        }

        public static bool GetEnable(DependencyObject element)
        {
            return (bool)element.GetValue(EnableProperty);
        }

        // State storage for each ScrollViewer to track velocity and prevent memory leaks
        private sealed class SmoothScrollState
        {
            public double ScrollTarget { get; set; }
            public double ScrollVelocity { get; set; }
            public bool IsScrolling { get; set; }
            public DateTime LastFrameTime { get; set; }
        }

        /// <summary>
        /// One state entry per attached viewer; entries leave on Detach, and a single static
        /// Rendering hook serves every viewer.
        /// </summary>
        private static readonly Dictionary<ScrollViewer, SmoothScrollState> States = new();
        private static bool _isRenderingSubscribed;

        private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer) return;

            if ((bool)e.NewValue)
            {
                if (!States.ContainsKey(scrollViewer))
                {
                    States.Add(scrollViewer, new SmoothScrollState());
                }

                scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
                scrollViewer.Unloaded += ScrollViewer_Unloaded;
                // Loaded stays subscribed across Detach so a viewer that unloads and loads again
                // gets its state and handlers back.
                scrollViewer.Loaded += ScrollViewer_Loaded;
            }
            else
            {
                // Loaded is removed only here, so a disabled viewer is not reattached when it next
                // loads.
                scrollViewer.Loaded -= ScrollViewer_Loaded;
                Detach(scrollViewer);
            }
        }

        // A viewer that is unloaded (e.g. its tab switched away) is detached; it is attached again when it loads.
        private static void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // On the first load right after enabling, the entry already exists, and this check
            // keeps the wheel handler from being added twice.
            if (sender is ScrollViewer scrollViewer && GetEnable(scrollViewer) && !States.ContainsKey(scrollViewer))
            {
                States.Add(scrollViewer, new SmoothScrollState());
                scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
                scrollViewer.Unloaded += ScrollViewer_Unloaded;
            }
        }

        private static void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                Detach(scrollViewer);
            }
        }

        /// <summary>
        /// Loaded is left in place, and the shared hook goes once the last viewer leaves.
        /// </summary>
        private static void Detach(ScrollViewer scrollViewer)
        {
            scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
            scrollViewer.Unloaded -= ScrollViewer_Unloaded;

            States.Remove(scrollViewer);

            // Clean up rendering hook if no viewers are active
            if (States.Count == 0 && _isRenderingSubscribed)
            {
                CompositionTarget.Rendering -= OnRendering;
                _isRenderingSubscribed = false;
            }
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The event is left unhandled here so normal wheel handling still applies.
            if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableHeight <= 0)
                return;

            if (!States.TryGetValue(scrollViewer, out var state))
                return;

            // Delta is typically 120 units per physical scroll click.
            // We multiply by 0.25 to add to our velocity.
            double velocityAdd = -e.Delta * 0.25;

            // One notch toward the user (Delta -120) adds +30, and positive velocity scrolls down.
            // Notches that arrive while moving add up.
            state.ScrollVelocity += velocityAdd;

            if (!state.IsScrolling)
            {
                state.IsScrolling = true;
                // The target starts from the real offset only when idle, so a notch during a glide
                // extends it instead of restarting.
                state.ScrollTarget = scrollViewer.VerticalOffset;
                state.LastFrameTime = DateTime.UtcNow;
            }

            EnsureRendering();

            // Handling the event keeps the ScrollViewer's own line scroll from moving the content
            // as well.
            e.Handled = true;
        }

        private static void EnsureRendering()
        {
            // The flag prevents a second subscription, which would run the physics twice per
            // frame.
            if (!_isRenderingSubscribed)
            {
                CompositionTarget.Rendering += OnRendering;
                _isRenderingSubscribed = true;
            }
        }

        private static void OnRendering(object? sender, EventArgs e)
        {
            if (States.Count == 0)
            {
                CompositionTarget.Rendering -= OnRendering;
                _isRenderingSubscribed = false;
                return;
            }

            // Every viewer in this frame uses the same timestamp.
            var now = DateTime.UtcNow;
            bool anyScrolling = false;

            // Iterate over a safe snapshot to avoid modification conflicts
            foreach (var kvp in States.ToArray())
            {
                var scrollViewer = kvp.Key;
                var state = kvp.Value;

                if (!state.IsScrolling)
                    continue;

                if (!scrollViewer.IsLoaded)
                {
                    state.IsScrolling = false;
                    state.ScrollVelocity = 0;
                    continue;
                }

                // Time step scaling for 120Hz/144Hz support
                double dt = (now - state.LastFrameTime).TotalSeconds;
                // Two frames with the same timestamp get one 60 Hz frame instead of a zero step.
                if (dt <= 0) dt = 0.016; // fallback
                state.LastFrameTime = now;

                // Cap dt to prevent large jumps if window was hidden or busy
                dt = Math.Min(dt, 0.05);

                // Exponential decay friction: constant 0.001 ensures smooth, glassy deceleration
                // (retains 0.1% of velocity per second, creating natural coasting)
                double frictionFactor = Math.Pow(0.001, dt);
                // At 60 Hz (dt ≈ 0.0167) the factor is ≈ 0.891, and at the 0.05 cap it is ≈ 0.708.
                state.ScrollVelocity *= frictionFactor;

                // Update target from current velocity (pixels per 60 Hz frame, scaled by the time step)
                state.ScrollTarget = Math.Clamp(state.ScrollTarget + state.ScrollVelocity * dt * 60.0, 0, scrollViewer.ScrollableHeight);

                // Sub-pixel continuous interpolation: move frame-by-frame closer to target
                double currentOffset = scrollViewer.VerticalOffset;
                // At dt = 1/60 this is ≈ 0.283. At 1/120 it is ≈ 0.154, and two such frames
                // compound to the same 28%, so the glide does not depend on frame rate.
                double followSpeed = 1.0 - Math.Exp(-20.0 * dt);
                double nextOffset = currentOffset + (state.ScrollTarget - currentOffset) * followSpeed;

                scrollViewer.ScrollToVerticalOffset(nextOffset);

                // Stop condition check
                if (Math.Abs(state.ScrollTarget - currentOffset) < 0.3 && Math.Abs(state.ScrollVelocity) < 0.3)
                {
                    // Both the gap and the velocity must fall below 0.3. A +30 velocity needs
                    // about 0.67 s to decay that far (0.001^t · 30 < 0.3), even when the target is
                    // pinned at an edge.
                    scrollViewer.ScrollToVerticalOffset(state.ScrollTarget); // snap to exact target
                    state.IsScrolling = false;
                    state.ScrollVelocity = 0;
                }
                else
                {
                    anyScrolling = true;
                }
            }

            // Remove rendering hook if all scroll viewers finished scrolling
            if (!anyScrolling)
            {
                // Idle viewers keep their entries; the next wheel event subscribes again through
                // EnsureRendering.
                CompositionTarget.Rendering -= OnRendering;
                _isRenderingSubscribed = false;
            }
        }
    }
}
