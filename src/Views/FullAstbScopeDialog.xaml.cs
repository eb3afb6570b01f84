/*
 * Shows a modal picker of four run-scope presets and returns the chosen preset key, or null when
 * the picker is dismissed. ShowAsync creates the dialog, sizes it to the host window, awaits it,
 * then reads _continueChosen, which only the continue button sets to true. On load the four option
 * cards are filled from AstbRunPlanLoader and "all" is selected. On open, deferred work hides the
 * built-in button row, sizes the dialog again and subscribes to host resize and overlay pointer
 * presses. On close those subscriptions are removed, using _hostWindow and _modalOverlayRoot to
 * find what was hooked.
 */
using System;
using System.Threading.Tasks;
using QuadeLia.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views
{
    public sealed partial class FullAstbScopeDialog
    {
        public string SelectedPresetKey => _selectedPresetKey;

        /// <summary>
        /// Starts as "all", so continuing without touching a card returns "all".
        /// </summary>
        private string _selectedPresetKey = "all";
        /// <summary>
        /// Share of the host height the dialog may use, e.g. an 800 px window allows 760 px.
        /// </summary>
        private const double HostHeightUsageRatio = 0.95;
        /// <summary>
        /// Taken off the dialog maximum to size the scroll area, e.g. 760 - 56 = 704.
        /// </summary>
        private const double DialogChromeReserve = 56;
        /// <summary>
        /// ShowAsync returns a key only when this is true; a press on the overlay sets it back to
        /// false.
        /// </summary>
        private bool _continueChosen;
        private Window? _hostWindow;
        private FrameworkElement? _modalOverlayRoot;

        public FullAstbScopeDialog()
        {
            InitializeComponent();
            CloseButtonText = "Cancel";
            PrimaryButtonText = string.Empty;
            Loaded += OnLoaded;
            Opened += OnOpened;
            Closed += OnClosed;
        }

        /// <summary>
        /// The ContentDialogResult from the inner ShowAsync is ignored; the outcome comes only from
        /// _continueChosen.
        /// </summary>
        public static async Task<string?> ShowAsync(XamlRoot xamlRoot)
        {
            if (xamlRoot == null)
            {
                return null;
            }

            var dialog = new FullAstbScopeDialog { XamlRoot = xamlRoot };
            // Sizing before the dialog is shown lets its first layout use the host height;
            // OnOpened repeats the sizing once the template's visual tree exists.
            dialog.PrepareLayoutForHostWindow();
            await dialog.ShowAsync();
            return dialog._continueChosen ? dialog.SelectedPresetKey : null;
        }

        private void PrepareLayoutForHostWindow()
        {
            _hostWindow = App.MainWindow;
            ApplyDialogHeightFromHostWindow();
        }

        private void OnContinueButtonClick(object sender, RoutedEventArgs e)
        {
            _continueChosen = true;
            Hide();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SheetTitleTextBlock.Text = AstbRunPlanLoader.PresetTitle("all");
            PopulateOption("all", ScopeTitleAll, ScopeComponentsAll, ScopeMetaAll);
            PopulateOption("anit", ScopeTitleAnit, ScopeComponentsAnit, ScopeMetaAnit);
            PopulateOption("acad", ScopeTitleAcad, ScopeComponentsAcad, ScopeMetaAcad);
            PopulateOption("sims", ScopeTitleSims, ScopeComponentsSims, ScopeMetaSims);
            SelectPreset("all");
        }

        private void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Queues the work to run after this handler returns, so the tree walks below see the
            // dialog's applied template and its Popup parent.
            DispatcherQueue.TryEnqueue(() =>
            {
                CollapseNativeContentDialogButtonRow(this);
                ApplyDialogHeightFromHostWindow();
                HookHostWindowSizeChanged();
                HookModalOverlayLightDismiss();
            });
        }

        private void OnClosed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            UnhookHostWindowSizeChanged();
            UnhookModalOverlayLightDismiss();
        }

        private void HookHostWindowSizeChanged()
        {
            _hostWindow = App.MainWindow;
            if (_hostWindow == null)
            {
                return;
            }

            // Removing before adding keeps a repeated hook from attaching the handler twice.
            _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
            _hostWindow.SizeChanged += OnHostWindowSizeChanged;
        }

        private void UnhookHostWindowSizeChanged()
        {
            if (_hostWindow == null)
            {
                return;
            }

            _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
            // Clearing the field makes a second unhook a no-op, and ResolveHostWindowHeight skips
            // the window until it is hooked again.
            _hostWindow = null;
        }

        private void OnHostWindowSizeChanged(object sender, WindowSizeChangedEventArgs args)
        {
            ApplyDialogHeightFromHostWindow();
        }

        private void ApplyDialogHeightFromHostWindow()
        {
            var hostHeight = ResolveHostWindowHeight();
            if (hostHeight <= 0)
            {
                return;
            }

            // Example: a 1000 px host gives 950 here and Math.Max(320, 894) = 894 for the scroll
            // area; a 300 px host gives 285, and the scroll area is held at the 320 floor.
            var maxDialogHeight = hostHeight * HostHeightUsageRatio;
            // Overrides the ContentDialogMaxHeight theme resource locally for this dialog only.
            Resources["ContentDialogMaxHeight"] = maxDialogHeight;

            var scrollMaxHeight = Math.Max(320, maxDialogHeight - DialogChromeReserve);
            ScopeRootGrid.MaxHeight = scrollMaxHeight;
            ScopeScrollViewer.MaxHeight = scrollMaxHeight;
            ApplyDialogChromeMaxHeight(maxDialogHeight);
        }

        private void ApplyDialogChromeMaxHeight(double maxDialogHeight)
        {
            // If the template has no element with this name, the chrome is left unchanged.
            var background = FindDescendantByName<Border>(this, "BackgroundElement");
            if (background is not null)
            {
                background.MaxHeight = maxDialogHeight;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that checks root itself first and returns the first match.
        /// </summary>
        private static T? FindDescendantByName<T>(DependencyObject root, string name)
            where T : FrameworkElement
        {
            if (root is T match && match.Name == name)
            {
                return match;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var found = FindDescendantByName<T>(child, name);
                if (found is not null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Fallback order is window bounds, then XamlRoot size, then a fixed 720, so a positive
        /// height is always returned.
        /// </summary>
        private double ResolveHostWindowHeight()
        {
            if (_hostWindow != null && _hostWindow.Bounds.Height > 0)
            {
                return _hostWindow.Bounds.Height;
            }

            // When XamlRoot is null, the lifted comparison is false and this branch is skipped.
            if (XamlRoot?.Size.Height > 0)
            {
                return XamlRoot.Size.Height;
            }

            return 720;
        }

        /// <summary>
        /// Targets the ancestor that sits directly under the dialog's Popup, which is the overlay
        /// around the dialog.
        /// </summary>
        private void HookModalOverlayLightDismiss()
        {
            // Releases any earlier root first so hooking twice never leaves two registrations.
            UnhookModalOverlayLightDismiss();
            DependencyObject? popupChild = VisualTreeHelper.GetParent(this);
            while (popupChild != null)
            {
                var nextParent = VisualTreeHelper.GetParent(popupChild);
                if (nextParent is Popup)
                {
                    _modalOverlayRoot = popupChild as FrameworkElement;
                    break;
                }

                popupChild = nextParent;
            }

            if (_modalOverlayRoot == null)
            {
                popupChild = VisualTreeHelper.GetParent(this);
                // Each pass overwrites the field, so the loop ends on the topmost FrameworkElement
                // in the parent chain.
                while (popupChild is FrameworkElement host)
                {
                    _modalOverlayRoot = host;
                    popupChild = VisualTreeHelper.GetParent(popupChild);
                }
            }

            if (_modalOverlayRoot == null)
            {
                return;
            }

            // The handler is attached to the root and to each of its direct children.
            _modalOverlayRoot.PointerPressed += OnModalOverlayPointerPressed;
            WireOverlayChildPointerHandlers(_modalOverlayRoot);
        }

        private void WireOverlayChildPointerHandlers(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                if (VisualTreeHelper.GetChild(root, i) is UIElement child)
                {
                    child.PointerPressed += OnModalOverlayPointerPressed;
                }
            }
        }

        private void UnhookModalOverlayLightDismiss()
        {
            if (_modalOverlayRoot == null)
            {
                return;
            }

            _modalOverlayRoot.PointerPressed -= OnModalOverlayPointerPressed;
            UnwireOverlayChildPointerHandlers(_modalOverlayRoot);
            _modalOverlayRoot = null;
        }

        private void UnwireOverlayChildPointerHandlers(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                if (VisualTreeHelper.GetChild(root, i) is UIElement child)
                {
                    child.PointerPressed -= OnModalOverlayPointerPressed;
                }
            }
        }

        private void OnModalOverlayPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Presses that start inside the dialog also reach these handlers, so only presses
            // outside its subtree dismiss it.
            if (e.OriginalSource is DependencyObject source && IsDescendantOf(this, source))
            {
                return;
            }

            _continueChosen = false;
            Hide();
            // Marks the press handled so handlers further along its route, unless they are
            // registered for handled events, do not run for it after the dialog hides.
            e.Handled = true;
        }

        /// <summary>
        /// Walks parent links up from node; returns true when node is the ancestor itself.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject ancestor, DependencyObject node)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }

                node = VisualTreeHelper.GetParent(node);
            }

            return false;
        }

        /// <summary>
        /// Stops descending once a button named "CloseButton" is found, then collapses it and its
        /// parent and zeroes the parent's height, minimum height and margin so the row takes no
        /// space.
        /// </summary>
        private static void CollapseNativeContentDialogButtonRow(DependencyObject root)
        {
            if (root is Button button && button.Name == "CloseButton")
            {
                button.Visibility = Visibility.Collapsed;
                if (button.Parent is FrameworkElement row)
                {
                    row.Visibility = Visibility.Collapsed;
                    row.Height = 0;
                    row.MinHeight = 0;
                    row.Margin = new Thickness(0);
                }

                return;
            }

            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                CollapseNativeContentDialogButtonRow(VisualTreeHelper.GetChild(root, i));
            }
        }

        private static void PopulateOption(string presetKey, TextBlock title, TextBlock components, TextBlock meta)
        {
            // Each card's title, component line and stats line come from AstbRunPlanLoader for the
            // same preset key.
            title.Text = AstbRunPlanLoader.ChoiceLabel(presetKey);
            components.Text = AstbRunPlanLoader.ScopePresetComponentSubtitle(presetKey);
            meta.Text = AstbRunPlanLoader.ScopePresetStatsLine(presetKey);
        }

        private void OnOptionPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Border card)
            {
                return;
            }

            // Tag may be a string or another object, so ToString is the fallback; a null or blank
            // key leaves the selection unchanged.
            var presetKey = card.Tag as string ?? card.Tag?.ToString();
            if (string.IsNullOrWhiteSpace(presetKey))
            {
                return;
            }

            // Keys are stored as given; a key other than the four known ones leaves every card
            // styled as unselected.
            SelectPreset(presetKey);
        }

        private void SelectPreset(string presetKey)
        {
            _selectedPresetKey = presetKey;
            ApplyOptionStyle(ScopeOptionAll, ScopeRadioAll, presetKey == "all");
            ApplyOptionStyle(ScopeOptionAnit, ScopeRadioAnit, presetKey == "anit");
            ApplyOptionStyle(ScopeOptionAcad, ScopeRadioAcad, presetKey == "acad");
            ApplyOptionStyle(ScopeOptionSims, ScopeRadioSims, presetKey == "sims");
        }

        /// <summary>
        /// Creates new brushes on each call: a blue border and pale blue background when selected,
        /// and grey tones otherwise.
        /// </summary>
        private static void ApplyOptionStyle(Border card, RadioButton radio, bool selected)
        {
            radio.IsChecked = selected;
            card.BorderBrush = new SolidColorBrush(selected
                ? ColorHelper.FromArgb(255, 0, 122, 255)
                : ColorHelper.FromArgb(255, 209, 209, 214));
            card.Background = new SolidColorBrush(selected
                ? ColorHelper.FromArgb(255, 240, 247, 255)
                : ColorHelper.FromArgb(255, 242, 242, 247));
        }
    }
}
