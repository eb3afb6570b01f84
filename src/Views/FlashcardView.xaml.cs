using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using QuadeLia.ViewModels;
using System.ComponentModel;
using Windows.Foundation;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// A view for showing Flashcards.
/// </summary>
public sealed partial class FlashcardView : UserControl
{
    /// <summary>
    /// Assigned only through SetViewModel, and stays null until then, so every handler below checks
    /// it before use.
    /// </summary>
    public FlashcardViewModel ViewModel { get; private set; }

    // Backing field for the TextScaleFactor binding.
    private double currentTextScaleFactor = 1.0;

    // Flashcard Buttons Width Properties
    private const double FlashcardButtonBaselineWidth = 1280.0;
    private const double FlashcardButtonBaseSize = 300.0;

    // Text Size Slider
    // DI for Text Size Syncing across Independent Views
    private readonly TextSizeSliderSyncService _textSizeSync;
    /// <summary>
    /// Key used to register with the sync service and to recognise change notices this view sent
    /// itself.
    /// </summary>
    private const string VIEW_NAME = "FlashcardView";
    // Track if the thumb is being dragged
    private bool _isThumbDragging = false;
    // Track initial pointer position for accurate dragging
    private double _initialPointerY = 0;
    private double _initialThumbBottom = 0;

    /// <summary>
    /// Initializes a new instance of the <see cref="FlashcardView"/> class.
    /// </summary>
    public FlashcardView()
    {
        this.InitializeComponent();

        // Hook up Events
        this.Loaded += OnLoaded;
        // Unloaded hides the slider and unregisters from the sync service, pairing with the
        // registration made in this constructor.
        this.Unloaded += FlashcardView_Unloaded;

        // Setting Up Text Size Syncing
        _textSizeSync = TextSizeSliderSyncService.Instance;
        // Registered here rather than in Loaded, so text-size changes from other views are
        // received even before the view is shown.
        _textSizeSync.RegisterIndependentView(VIEW_NAME, OnTextSizeChangedFromOtherIndependentViews);
    }


    /// <summary>
    /// Sets the FlashcardViewModel for this view and subscribes to its events.
    /// </summary>
    /// <param name="viewModel"></param>
    public void SetViewModel(FlashcardViewModel viewModel)
    {
        ViewModel = viewModel;
        // The DataContext is set and PropertyChanged subscribed before the flashcards start
        // loading, so the property changes raised by that load reach the handlers below.
        this.DataContext = ViewModel;

        // Subscribe to ViewModel property changes for UI updates.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Initialize the Text Size Slider
        try
        {
            InitializeTextSlider();
        }
        catch (Exception)
        {
        }

        // Setting up Child Views
        SetupFlashcardListNavigation();
        // The list view gets the ViewModel before the add/edit view; both child views share this
        // same ViewModel instance.
        SetupFlashcardAddEditNavigation();

        // Update Nav bar title
        UpdateNavigationBarTitle();

        // Load flashcards from ViewModel
        _ = LoadFlashcardsAsync();
    }

    private async Task LoadFlashcardsAsync()
    {
        if (ViewModel != null)
        {
            await ViewModel.LoadFlashcardsAsync();
        }
    }

    /// <summary>
    /// Subscribe to ViewModel property changes for UI updates
    /// </summary>
    private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Update UI based on ViewModel property changes
        switch (e.PropertyName)
        {
            // The property names are matched as plain strings, so renaming a ViewModel property
            // silently stops the matching update here.
            case "CurrentFlashcardFront":
                UpdateFlashcardFrontText();
                break;

            case "CurrentFlashcardBack":
                UpdateFlashcardBackText();
                break;

            case "IsAnswerShown":
                UpdateAnswerVisibility();
                break;

            case "IsButtonRowShown":
                UpdateButtonStackVisibility();
                break;
            
            // The answer buttons depend on IsResetButtonShown as well as on IsButtonRowShown, so
            // both rows are refreshed to keep only one of them visible.
            case "IsResetButtonShown":
                UpdateResetButtonVisibility();
                UpdateButtonStackVisibility();
                break;

            case "IsTextSizeSliderShown":
                UpdateTextSizeSliderVisibility();
                break;

            // Synchronize FontSize for the Flashcard Texts
            case "TextScaleFactor":
                UpdateTextSize();
                break;

            // Updating the Slider when Changed from another View
            case "SliderValue":
                UpdateSliderValueSafely();
                break;

            case "NavBarText":
                UpdateNavigationBarTitle();
                break;
            // Both flags feed the same three-way choice between the no-cards, reviewed-deck and
            // card panels.
            case "IsFlashcardDeckEmpty":
            case "HasFlashcards":
                UpdateContentVisibility();
                break;

            // Both presentation flags go through one method, which gives add/edit precedence over
            // the list when both are true.
            case "IsFlashcardListViewPresented":
          
                // Handle child UI element changes
                UpdateAllViewsVisibility();
                break;

            case "IsFlashcardAddEditViewPresented":

                // Handle child UI element changes
                UpdateAllViewsVisibility();
                break;

            default:
                break;
        }
    }


    /// <summary>
    /// Handles back button click - uses MVVM command.
    /// </summary>   
    private void OnBackButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.NavigateBackCommand.Execute(null);
    }

    /// <summary>
    /// Handles text size slider button click - uses MVVM command.
    /// </summary>
    private void OnTextSizeSliderButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.ToggleTextSizeSliderCommand.Execute(null);

    }

    /// <summary>
    /// Handles add edit button click - uses MVVM command.
    /// </summary>
    private void OnAddEditButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.NavigateToAddEditCommand.Execute(null);
    }

    /// <summary>
    /// Updates the navigation bar title text.
    /// </summary>
    private void UpdateNavigationBarTitle()
    {
        if (TitleText != null && ViewModel != null)
        {
            TitleText.Text = ViewModel.NavBarText;
        }
    }

    /// <summary>
    /// Initializes the Text Size Slider from the ViewModel
    /// </summary>
    private void InitializeTextSlider()
    {
        try
        {
            if (ViewModel != null && SizeSlider != null)
            {
                UpdateSliderValueSafely();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Safely updates SizeSlider.Value from ViewModel.SliderValue
    /// </summary>
    private void UpdateSliderValueSafely()
    {
        try
        {
            if (SizeSlider != null && ViewModel != null)
            {

                // Setting Value raises ValueChanged, which writes the same value back to the
                // ViewModel and notifies the other views.
                SizeSlider.Value = ViewModel.SliderValue;

                // Update visual elements
                UpdateSliderVisualElements(ViewModel.SliderValue);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles independent slider value changes and updates the ViewModel.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        try
        {
            if (ViewModel != null)
            {
                // The slider is invisible and not hit-testable; its Value changes only through
                // code, mostly from the custom thumb drag.
                var slider = sender as Slider;
                if (slider != null)
                {
                    double newSliderValue = slider.Value;

                    // Update local scale factor
                    currentTextScaleFactor = newSliderValue / 100.0;

                    // Apply text scaling using the existing pattern
                    ApplyTextScaling();

                    // Update visual elements
                    UpdateSliderVisualElements(newSliderValue);

                    // Update ViewModel's SliderValue
                    ViewModel.SliderValue = newSliderValue;

                    // Notify other independent views
                    try
                    {
                        // The source name is passed so the other views can ignore their own echo;
                        // errors from the sync service do not stop the local update.
                        _textSizeSync.UpdateIndependentViewsTextSize(newSliderValue, VIEW_NAME);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Updates visual elements based on slider value.
    /// </summary>
    /// <param name="sliderValue"></param>
    private void UpdateSliderVisualElements(double sliderValue)
    {
        try
        {
            // Convert slider value (50-150) to position percentage (0-1)
            double positionPercent = (sliderValue - 50.0) / 100.0;
            positionPercent = Math.Max(0.0, Math.Min(1.0, positionPercent));

            // Calculate progress bar height (0-150)
            double progressHeight = positionPercent * 150;

            // Update ProgressBar height
            if (ProgressBar != null)
            {
                // The bar fills from the bottom: its top moves down as it shrinks. At 100 it is 75
                // high with top 75, matching the starting values in the XAML.
                ProgressBar.Height = progressHeight;
                Canvas.SetTop(ProgressBar, 150 - progressHeight);
            }

            // Calculate thumb position
            // Track extends from -20px (value 50) to +130px (value 150)
            double thumbBottomMargin = (positionPercent * 150) - 20;

            if (SliderThumbContainer != null)
            {
                SliderThumbContainer.Margin = new Thickness(0, 0, 0, thumbBottomMargin);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Thumb drag start
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SliderThumb_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            var container = sender as Grid;
            if (container != null && SliderThumb != null && SliderThumbContainer != null)
            {
                // Capture pointer for dragging
                container.CapturePointer(e.Pointer);
                _isThumbDragging = true;

                // Store initial positions
                _initialPointerY = e.GetCurrentPoint(container.Parent as UIElement).Position.Y;
                _initialThumbBottom = SliderThumbContainer.Margin.Bottom;

                // Visual feedback
                SliderThumb.Opacity = 0.9;

                // Use storyboard animation for scale transitions
                var storyboard = new Storyboard();

                var scaleXAnimation = new DoubleAnimation
                {
                    To = 1.1,
                    Duration = TimeSpan.FromMilliseconds(150) // Fast for drag feedback
                };

                var scaleYAnimation = new DoubleAnimation
                {
                    To = 1.1,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                // Set animation targets
                Storyboard.SetTarget(scaleXAnimation, SliderThumb);
                Storyboard.SetTargetProperty(scaleXAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)");

                Storyboard.SetTarget(scaleYAnimation, SliderThumb);
                Storyboard.SetTargetProperty(scaleYAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)");

                storyboard.Children.Add(scaleXAnimation);
                storyboard.Children.Add(scaleYAnimation);

                storyboard.Begin();
            }
            // Marked handled so the press does not also reach elements behind the slider.
            e.Handled = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Thumb drag handling
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SliderThumb_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            // Moves without a preceding press are ignored, since no start position has been stored
            // for them.
            if (_isThumbDragging && SizeSlider != null && SliderThumbContainer != null)
            {
                var container = sender as Grid;
                if (container != null)
                {
                    var parentGrid = container.Parent as UIElement;
                    var currentPoint = e.GetCurrentPoint(parentGrid);
                    var currentY = currentPoint.Position.Y;

                    // Calculate delta from initial pointer position
                    // Note: Y increases downward, so negative delta means pointer moved up
                    double deltaY = currentY - _initialPointerY;

                    // Convert delta to value change
                    // Moving up (negative delta) increases value (moves thumb up)
                    // Moving down (positive delta) decreases value (moves thumb down)
                    double newThumbBottom = _initialThumbBottom - deltaY;

                    // Constrain thumb position to track bounds (-20 to +130)
                    newThumbBottom = Math.Max(-20, Math.Min(130, newThumbBottom));

                    // Convert thumb position to value
                    // Track ranges from -20 (value 50) to +130 (value 150)
                    // Total range = 150px for 100 value units
                    double positionPercent = (newThumbBottom + 20) / 150.0;
                    // 150 pixels cover 100 value units, so each pixel is about 0.67 units.
                    double sliderValue = 50 + (positionPercent * 100);

                    // Constrain to valid range
                    sliderValue = Math.Max(50, Math.Min(150, sliderValue));

                    // Update SizeSlider value (this will trigger OnSliderValueChanged)
                    SizeSlider.Value = sliderValue;
                }
            }
            e.Handled = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Thumb release handling
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SliderThumb_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            // A release without an active drag only marks the event handled.
            if (_isThumbDragging)
            {
                var container = sender as Grid;
                if (container != null)
                {
                    // Release pointer capture
                    container.ReleasePointerCapture(e.Pointer);
                }

                _isThumbDragging = false;

                // Restore visual state
                RestoreThumbVisualState();
            }
            e.Handled = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handle pointer capture lost
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void SliderThumb_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            if (_isThumbDragging)
            {
                // Capture can be lost without a release, for example when the system takes the
                // pointer; the drag is ended here so the thumb does not stay enlarged.
                _isThumbDragging = false;
                RestoreThumbVisualState();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restore thumb visual state
    /// </summary>
    private void RestoreThumbVisualState()
    {
        try
        {
            if (SliderThumb != null)
            {
                SliderThumb.Opacity = 1.0;

                // Use storyboard animation for scale transitions
                var storyboard = new Storyboard();

                var scaleXAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(200) // Slightly slower for smooth return
                };

                var scaleYAnimation = new DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                // Set animation targets
                Storyboard.SetTarget(scaleXAnimation, SliderThumb);
                Storyboard.SetTargetProperty(scaleXAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)");

                Storyboard.SetTarget(scaleYAnimation, SliderThumb);
                Storyboard.SetTargetProperty(scaleYAnimation, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)");

                storyboard.Children.Add(scaleXAnimation);
                storyboard.Children.Add(scaleYAnimation);

                storyboard.Begin();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles flashcard tap - flip to show answer.
    /// </summary>
    private void OnFlashcardTapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps are ignored once the answer is visible or when there is no current card to reveal.
        if (ViewModel != null && !ViewModel.IsAnswerShown
            && ViewModel.HasFlashcards && !ViewModel.IsFlashcardDeckEmpty)
        {
            ViewModel.ShowAnswer();
        }
    }

    /// <summary>
    /// Updates the Front Text of the Flashcard
    /// </summary>
    private void UpdateFlashcardFrontText()
    {
        if (FlashcardFrontText != null && ViewModel != null)
        {
            // A null question or answer shows a fixed placeholder instead of an empty block.
            FlashcardFrontText.Text = ViewModel.CurrentFlashcardFront ?? "No Flashcard Found";
        }
    }
    /// <summary>
    /// Updates the Back Text of the Flashcard
    /// </summary>
    private void UpdateFlashcardBackText()
    {
        if (FlashcardBackText != null && ViewModel != null)
        {
            FlashcardBackText.Text = ViewModel.CurrentFlashcardBack ?? "No Flashcard Found";
        }
    }

    /// <summary>
    /// Updates the visibility of the answer elements and the tap area
    /// </summary>
    private void UpdateAnswerVisibility()
    {
        if (ViewModel == null) return;

        var answerVisibility = ViewModel.IsAnswerShown ? Visibility.Visible : Visibility.Collapsed;

        if (DividerLine != null)
        {
            DividerLine.Visibility = answerVisibility;
        }

        if (FlashcardBackText != null)
        {
            FlashcardBackText.Visibility = answerVisibility;
        }

        // Update TapArea visibility based on answer state
        if (TapArea != null)
        {
            // The tap area lies over the scroll viewer; once the answer is shown it is collapsed
            // so the card content can receive input and scroll.
            TapArea.Visibility = ViewModel.IsAnswerShown ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Updates the Answer Options Buttons
    /// </summary>
    private void UpdateButtonStackVisibility()
    {
        if (ButtonStack != null && ViewModel != null)
        {
            // Only show if IsButtonRowShown is true AND IsResetButtonShown is false
            bool shouldShowButtons = ViewModel.IsButtonRowShown && !ViewModel.IsResetButtonShown;
            ButtonStack.Visibility = shouldShowButtons ? Visibility.Visible : Visibility.Collapsed;

            if (shouldShowButtons)
            {
                try {
                    // Re-sized when the row appears because widths set while the row was collapsed
                    // may have come from an earlier window size.
                    UpdateFlashcardButtonWidths(this.RootGrid?.ActualWidth ?? 0);
                }
                catch (Exception) {}
            }
        }
    }

    /// <summary>
    /// Updates the visibility of the Reset Deck button.
    /// </summary>
    private void UpdateResetButtonVisibility()
    {
        if (ResetButtonStack != null && ViewModel != null)
        {
            bool shouldShowResetButton = ViewModel.IsResetButtonShown;
            ResetButtonStack.Visibility = shouldShowResetButton ? Visibility.Visible : Visibility.Collapsed;

            if (shouldShowResetButton)
            {
                try {
                    UpdateFlashcardButtonWidths(this.RootGrid?.ActualWidth ?? 0);
                }
                catch (Exception) {}
            }
        }
    }

    /// <summary>
    /// Updates the visibility of the Text Size Slider.
    /// </summary>
    private void UpdateTextSizeSliderVisibility()
    {
        try
        {
            if (TextSizeSliderContainer != null && ViewModel != null)
            {
                var visibility = ViewModel.IsTextSizeSliderShown ? Visibility.Visible : Visibility.Collapsed;
                TextSizeSliderContainer.Visibility = visibility;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Updates the text size of flashcard text blocks.
    /// </summary>
    private void UpdateTextSize()
    {
        try
        {
            if (ViewModel == null) return;

            // Calculate font size based on ViewModel's text scale factor
            double baseFontSize = 25;
            // Uses the ViewModel's factor; the slider paths use the local currentTextScaleFactor
            // through ApplyTextScaling, with the same base of 25.
            double scaledFontSize = baseFontSize * ViewModel.TextScaleFactor;

            // Update front text font size
            if (FlashcardFrontText != null)
            {
                FlashcardFrontText.FontSize = scaledFontSize;
            }

            // Update back text font size
            if (FlashcardBackText != null)
            {
                FlashcardBackText.FontSize = scaledFontSize;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Updates the content visibility for when No Flashcards or when Flashcard Deck is Empty
    /// </summary>
    private void UpdateContentVisibility()
    {
        if (ViewModel == null) return;

        // Hide all content panels first
        if (EmptyStatePanel != null) EmptyStatePanel.Visibility = Visibility.Collapsed;
        if (NoFlashcardsPanel != null) NoFlashcardsPanel.Visibility = Visibility.Collapsed;
        if (FlashcardContentPanel != null) FlashcardContentPanel.Visibility = Visibility.Collapsed;

        // Show appropriate content panel
        if (!ViewModel.HasFlashcards)
        {
            // No flashcards at all
            if (NoFlashcardsPanel != null) NoFlashcardsPanel.Visibility = Visibility.Visible;
        }
        else if (ViewModel.IsFlashcardDeckEmpty)
        {
            // Has flashcards but deck is empty
            if (EmptyStatePanel != null) EmptyStatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            // Has flashcards and can show current flashcard
            if (FlashcardContentPanel != null) FlashcardContentPanel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Sets up navigation for flashcard list view
    /// </summary>
    private void SetupFlashcardListNavigation()
    {
        if (FlashcardList != null && ViewModel != null)
        {
            // Set ViewModel first to ensure ViewModel is available
            FlashcardList.SetViewModel(ViewModel);

            // Set navigation callbacks.
            FlashcardList.SetNavigationCallbacks(
                onNavigateBack: () => ViewModel.NavigateBackFromFlashcardListCommand.Execute(null),
                onNavigateToAddEdit: () => ViewModel.NavigateToAddEditFromListCommand.Execute(null));

            // Get NavBarText
            FlashcardList.SetTitle(ViewModel.NavBarText);
        }
    }

    /// <summary>
    /// Sets up navigation for Flashcard Add/Edit view
    /// </summary>
    private void SetupFlashcardAddEditNavigation()
    {
        if (FlashcardAddEdit != null && ViewModel != null)
        {
            // Set navigation callbacks
            // - Back command de-selects flashcard
            FlashcardAddEdit.SetNavigationCallbacks(
                onNavigateBack: () => ViewModel.NavigateBackFromFlashcardAddEditCommand.Execute(null),
                onSaveFlashcard: () =>
                {
                }
            );

            // Set the ViewModel
            FlashcardAddEdit.SetViewModel(ViewModel);
        }
    }

    /// <summary>
    /// Updates the visibility of all child views based on current state.
    /// </summary>
    private void UpdateAllViewsVisibility()
    {
        if (ViewModel == null) return;

        // Update visibility of child views based on ViewModel properties
        if (ViewModel.IsFlashcardAddEditViewPresented)
        {
            // Show FlashcardAddEdit with appropriate mode
            if (FlashcardAddEdit != null)
            {
                FlashcardAddEdit.Visibility = Visibility.Visible;

                // A non-null FlashcardToEdit selects edit mode; otherwise the form is for adding a
                // card.
                var modeTitle = (ViewModel.FlashcardToEdit != null) ? "Edit Flashcard" : "Add Flashcard";

                FlashcardAddEdit.SetTitle(modeTitle);

                // Set ViewModel to ensure it has the current state
                FlashcardAddEdit.SetViewModel(ViewModel);
            }

            // Hide other child views
            if (FlashcardList != null) FlashcardList.Visibility = Visibility.Collapsed;
            if (FlashcardViewContent != null) FlashcardViewContent.Visibility = Visibility.Collapsed;
        }
        else if (ViewModel.IsFlashcardListViewPresented)
        {
            // Show FlashcardList
            if (FlashcardList != null)
            {
                FlashcardList.Visibility = Visibility.Visible;

                // Update List title with current NavBarText to handle Filter title changes
                FlashcardList.SetTitle(ViewModel.NavBarText);
            }

            // Hide other child views
            if (FlashcardViewContent != null) FlashcardViewContent.Visibility = Visibility.Collapsed;
            if (FlashcardAddEdit != null) FlashcardAddEdit.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Show main flashcard view and hide all child views
            if (FlashcardList != null) FlashcardList.Visibility = Visibility.Collapsed;
            if (FlashcardViewContent != null) FlashcardViewContent.Visibility = Visibility.Visible;
            if (FlashcardAddEdit != null) FlashcardAddEdit.Visibility = Visibility.Collapsed;
        }
    }


    /// <summary>
    /// Handles the Again button - uses MVVM command.
    /// </summary>   
    private void OnAgainButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.AgainCommand.Execute(null);
    }

    /// <summary>
    /// Handles the Got It button - uses MVVM command.
    /// </summary>
    private void OnGotItButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.GotItCommand.Execute(null);
    }

    /// <summary>
    /// Handles reset deck click event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnResetButtonClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.ResetDeckCommand.Execute(null);
    }

    /// <summary>
    /// Load Event for UI Refreshing
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Attach SizeChanged to resize flashcard buttons dynamically
            if (this.RootGrid != null)
            {
                // Subscribed on every Loaded and never removed in Unloaded, so each reload adds
                // one more handler.
                this.RootGrid.SizeChanged += RootGrid_SizeChanged;
                // Initial sizing
                UpdateFlashcardButtonWidths(this.RootGrid.ActualWidth);
            }
        }
        catch (Exception)
        {
        }

        try
        {
            // Get current value from sync service
            double currentSync = TextSizeSliderSyncService.Instance.IndependentViewsTextSize;
            // The shared value is clamped to the slider range before use, so an out-of-range
            // stored size cannot push the thumb off the track.
            double clampedValue = Math.Clamp(currentSync, 50, 150);
            currentTextScaleFactor = clampedValue / 100.0;

            // Update slider UI
            if (SizeSlider != null)
            {
                // Detached so this load-time sync does not write back to the ViewModel or
                // broadcast to the other views.
                SizeSlider.ValueChanged -= OnSliderValueChanged;  // Unhook temporarily
                SizeSlider.Value = clampedValue;
                SizeSlider.ValueChanged += OnSliderValueChanged;  // Re-hook
            }

            // Update visual elements
            UpdateSliderVisualElements(clampedValue);

            // Apply text scaling
            ApplyTextScaling();

            // Initialize visibility - hide initially
            if (ViewModel != null)
            {
                // Use the ViewModel property to ensure it's synchronized
                ViewModel.IsTextSizeSliderShown = false;  // This will hide it via UpdateTextSizeSliderVisibility()
            }
            else if (TextSizeSliderContainer != null)
            {
                // Fallback - set container visibility directly if no ViewModel
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }

        }
        catch (Exception)
        {
        }

    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        try
        {
            UpdateFlashcardButtonWidths(e.NewSize.Width);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Updates the width of the flashcard buttons based on the container width.
    /// </summary>
    /// <param name="containerWidth"></param>
    private void UpdateFlashcardButtonWidths(double containerWidth)
    {
        if (containerWidth <= 0) return;

        // Only upward scaling: widths below 1280 keep 300. Example: a width of 1920 gives a ratio
        // of 1.5, so each button becomes 450.
        double ratio = containerWidth / FlashcardButtonBaselineWidth;
        if (ratio < 1.0) ratio = 1.0;

        double buttonTargetWidth = FlashcardButtonBaseSize * ratio;

        // Apply to Again/GotIt/Reset buttons
        if (AgainButton != null) AgainButton.Width = buttonTargetWidth;
        if (GotItButton != null) GotItButton.Width = buttonTargetWidth;
        if (ResetButton != null) ResetButton.Width = buttonTargetWidth;
    }

    /// <summary>
    /// Handle value changes from other Independent Views
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnTextSizeChangedFromOtherIndependentViews(object sender, TextSizeChangedEventArgs e)
    {
        try
        {
            // Skip if this change originated from us
            if (e.SourceViewName == VIEW_NAME) return;

            // Only update if slider exists and value is different (no ViewModel involvement)
            if (SizeSlider != null && Math.Abs(SizeSlider.Value - e.NewTextSize) > 0.1)
            {
                // Update slider UI directly
                SizeSlider.ValueChanged -= OnSliderValueChanged;  // Unhook temporarily
                SizeSlider.Value = e.NewTextSize;
                SizeSlider.ValueChanged += OnSliderValueChanged;  // Re-hook

                // Update visual elements
                currentTextScaleFactor = e.NewTextSize / 100.0;
                UpdateSliderVisualElements(e.NewTextSize);

                // Apply text scaling
                ApplyTextScaling();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Applies text scaling directly without ViewModel involvement
    /// </summary>
    private void ApplyTextScaling()
    {
        try
        {
            double baseFontSize = 25;
            // Example: a factor of 0.5 gives 12.5 and 1.5 gives 37.5.
            double scaledFontSize = baseFontSize * currentTextScaleFactor;

            if (FlashcardFrontText != null)
                FlashcardFrontText.FontSize = scaledFontSize;

            if (FlashcardBackText != null)
                FlashcardBackText.FontSize = scaledFontSize;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Restore visibility state on view unload
    /// Handles state persistence when navigating between views
    /// </summary>
    private void FlashcardView_Unloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Restore visibility - hide slider by default when leaving the view
            if (ViewModel != null)
            {
                // Explicitly hide slider when leaving the view
                ViewModel.IsTextSizeSliderShown = false;
            }
            else if (TextSizeSliderContainer != null)
            {
                // Fallback - set container visibility directly if no ViewModel
                TextSizeSliderContainer.Visibility = Visibility.Collapsed;
            }

            // Unregister from sync service
            _textSizeSync?.UnregisterIndependentView(VIEW_NAME, OnTextSizeChangedFromOtherIndependentViews);
        }
        catch (Exception)
        {
        }

    }
}
