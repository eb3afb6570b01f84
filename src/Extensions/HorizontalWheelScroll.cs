/*
 * Lets a ScrollViewer turn vertical mouse-wheel movement into horizontal scrolling through an
 * attached Enabled flag. Setting the flag on a ScrollViewer registers one static wheel handler on
 * it, and clearing it removes that handler; on any other element the flag does nothing. The
 * handler leaves horizontal-wheel and Shift-held input alone and otherwise moves the horizontal
 * offset by the wheel delta, clamped to the scrollable range. No state is kept besides the handler
 * registration on each ScrollViewer.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using Windows.System;
using Windows.UI.Core;

namespace QuadeLia.Extensions
{
    /// <summary>
    /// Maps vertical mouse-wheel movement to horizontal ScrollViewer movement.
    /// Actual trackpad horizontal/tilt wheel events are left unchanged.
    /// </summary>
    public static class HorizontalWheelScroll
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached(
                "Enabled",
                typeof(bool),
                typeof(HorizontalWheelScroll),
                new PropertyMetadata(false, OnEnabledChanged));

        public static bool GetEnabled(DependencyObject element) =>
            (bool)element.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject element, bool value) =>
            element.SetValue(EnabledProperty, value);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not ScrollViewer scrollViewer)
                return;

            // The handler is removed first so that setting true again does not add a second copy,
            // and setting false leaves none attached.
            scrollViewer.RemoveHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnPointerWheelChanged));

            if ((bool)e.NewValue)
            {
                // handledEventsToo makes the handler still run when the ScrollViewer's own wheel
                // handling has already marked the event handled.
                scrollViewer.AddHandler(
                    UIElement.PointerWheelChangedEvent,
                    new PointerEventHandler(OnPointerWheelChanged),
                    handledEventsToo: true);
            }
        }

        private static void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // The handler is attached only once, so it never runs twice on the same event, even
            // when the event is already handled.
            if (sender is not ScrollViewer scrollViewer)
                return;

            PointerPointProperties properties = e.GetCurrentPoint(scrollViewer).Properties;

            // Preserve real horizontal/tilt-wheel input and Shift+vertical scrolling.
            if (properties.IsHorizontalMouseWheel ||
                InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down))
            {
                return;
            }

            int wheelDelta = properties.MouseWheelDelta;
            // A zero delta or a viewer with no horizontal overflow leaves the event untouched.
            if (wheelDelta == 0 || scrollViewer.ScrollableWidth <= 0)
                return;

            // Example: offset 100 and delta +120 give -20, clamped to 0; delta -120 gives 220,
            // capped at ScrollableWidth.
            double newOffset = System.Math.Clamp(
                scrollViewer.HorizontalOffset - wheelDelta,
                0,
                scrollViewer.ScrollableWidth);

            // When the clamped offset moves by less than half a pixel, as at either edge, the
            // event is left unhandled.
            if (System.Math.Abs(newOffset - scrollViewer.HorizontalOffset) < 0.5)
                return;

            scrollViewer.ChangeView(newOffset, null, null, disableAnimation: true);
            e.Handled = true;
        }
    }
}
