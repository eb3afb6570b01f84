/*
 * Hosts the UAV game in a UserControl and, once loaded, wires the GameHost to the caller's back
 * and completion callbacks. Completion and instruction updates from the host flow back through
 * this view, which writes the target label on its dispatcher queue and passes results on to the
 * caller. A fixed set of navigation-style keys is marked handled here in both the preview and
 * bubbling key phases.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeLia.Views.Tests.PBM.UAVSimulator;
using QuadeLia.Views.Tests.PBM.UAVSimulator.Models;

namespace QuadeLia.Views.Tests.PBM.UAVSimulator
{
    /// <summary>
    /// UAV Game View (WinUI UserControl).
    /// </summary>
    public sealed partial class UAVGameView : UserControl
    {
        private readonly Action? onBackPressed;
        private readonly Action<List<TargetData>>? onTestComplete;

        /// <summary>
        /// Public getter/setter for target instruction text (bound to TargetLabelTextBlock.Text)
        /// </summary>
        public string TargetInstructionText
        {
            // Reads and writes go straight to TargetLabelTextBlock; when it is null, reads return
            // an empty string and writes are dropped.
            get => TargetLabelTextBlock?.Text ?? string.Empty;
            set
            {
                if (TargetLabelTextBlock != null)
                {
                    TargetLabelTextBlock.Text = value;
                }
            }
        }

        public UAVGameView(Action? onBackPressed, Action<List<TargetData>>? onTestComplete = null)
        {
            InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onTestComplete = onTestComplete;
            // A UserControl must be a tab stop to take focus and receive key events.
            IsTabStop = true;
            KeyDown += OnKeyDown;
            // Handling the preview phase catches keys while they route down toward the focused
            // element, before child controls see them.
            PreviewKeyDown += OnPreviewKeyDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The label gets default text but starts collapsed.
            TargetInstructionText = "Target The N. BLDG";
            
            if (TargetLabelContainer != null)
            {
                TargetLabelContainer.Visibility = Visibility.Collapsed;
            }
            
            // Wire up the BackPressed action and other callbacks to the GameHost
            if (GameHost != null)
            {
                // The callbacks are assigned on every load, so a reload replaces them rather than
                // adding handlers.
                GameHost.OnBackPressed = onBackPressed;
                GameHost.OnTestComplete = HandleTestComplete;
                GameHost.OnUpdateTargetInstruction = UpdateTargetInstruction;

                // Focus is requested through the dispatcher queue, so it runs after the current
                // load handling completes.
                DispatcherQueue.TryEnqueue(() => GameHost.Focus(FocusState.Programmatic));
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            GameHost?.ShowQuitDialog();
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            TryForwardGameKey(e);
        }

        private void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            TryForwardGameKey(e);
        }

        private void TryForwardGameKey(KeyRoutedEventArgs e)
        {
            // XAML focus traversal inside the sim (e.g. Esc on the NavigationView Back control) can
            // steal key events before MonoGameHost's KeyDown fires, which also breaks exit-quit dialog nav.
            if (ShouldBlockUiNavigationKey(e.Key))
            {
                // Only the listed keys are marked handled; all other keys keep routing normally.
                e.Handled = true;
            }
        }

        private static bool ShouldBlockUiNavigationKey(Windows.System.VirtualKey key)
        {
            // VirtualKey.Back is Backspace, so five keys are blocked: Escape, Delete, Backspace,
            // Enter and Space.
            return key == Windows.System.VirtualKey.Escape
                || key == Windows.System.VirtualKey.Delete
                || key == Windows.System.VirtualKey.Back
                || key == Windows.System.VirtualKey.Enter
                || key == Windows.System.VirtualKey.Space;
        }

        private void HandleTestComplete(List<TargetData> targetData)
        {
            // Null or empty results are dropped without calling onTestComplete.
            if (targetData == null)
                return;
            
            if (targetData.Count == 0)
                return;

            // For example, 3 correct of 5 targets shows "Test Complete: 3/5"; the label update is
            // queued while the caller's callback runs synchronously, so the callback can run
            // before the text changes.
            int correctCount = targetData.Count(t => t.IsCorrect);

            DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = $"Test Complete: {correctCount}/{targetData.Count}";
            });

            onTestComplete?.Invoke(targetData);
        }

        public void UpdateTargetInstruction(string instruction)
        {
            // Queuing on the view's dispatcher lets callers on any thread update the label.
            DispatcherQueue.TryEnqueue(() =>
            {
                TargetInstructionText = instruction;
            });
        }

        public void SetTargetInstructionVisibility(bool isVisible)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // A null container makes the call a no-op; true shows the container and false
                // collapses it.
                if (TargetLabelContainer != null)
                {
                    TargetLabelContainer.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            });
        }
    }
}
