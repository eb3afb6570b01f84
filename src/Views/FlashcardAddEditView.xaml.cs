using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuadeLia.ViewModels;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Animation;

namespace QuadeLia.Views
{
    /// <summary>
    /// Flashcard Add/Edit View - UI Component for creating and editing flashcards
    /// </summary>
    public sealed partial class FlashcardAddEditView : UserControl
    {
        // ViewModel reference - handles all flashcard business logic
        private FlashcardViewModel _viewModel;
        /// <summary>
        /// One timer for the control's lifetime; restarting it on each save means only the latest
        /// banner's three seconds count, so rapid saves never hide a newer banner early.
        /// </summary>
        private DispatcherTimer _bannerAutoHideTimer;
        private const int BANNER_AUTO_HIDE_SECONDS = 3;


        public event System.Action NavigateBack;
        public event System.Action SaveFlashcard;

        public FlashcardAddEditView()
        {
            this.InitializeComponent();
            InitializeBannerTimer();
        }

        /// <summary>
        /// Sets the title text (Create or Edit)
        /// </summary>
        public void SetTitle(string title)
        {
            if (TitleText != null)
            {
                TitleText.Text = title;
            }
        }

        private void OnBackButtonClick(object sender, RoutedEventArgs e)
        {
            NavigateBack?.Invoke();
        }

        private async void OnSaveButtonClick(object sender, RoutedEventArgs e)
        {
            // Without a view model there is nothing to save to, so the click does nothing until
            // SetViewModel has been called.
            if (_viewModel == null)
            {
                return;
            }

            // Get values from TextBoxes
            string front = FrontTextBox.Text ?? "";
            // TextBox.Text is not expected to be null, but coalescing keeps the blank check and
            // the save working with a non-null string.
            string back = BackTextBox.Text ?? "";

            // Check if this is an update (has FlashCardToEdit) or new flashcard
            bool isUpdate = _viewModel.FlashcardToEdit != null;

            // Validate that both fields have text
            if (string.IsNullOrWhiteSpace(front) || string.IsNullOrWhiteSpace(back))
            {
                // Whitespace-only text counts as blank, so a side of only spaces or line breaks is
                // rejected before the view model is called.
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Missing Information",
                    Content = "Please ensure both the front and back of the flashcard are filled out.",
                    PrimaryButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
                return;
            }

            // Call ViewModel to handle save logic
            bool success = await _viewModel.SaveFlashcardFromAddEdit(front, back);

            // isUpdate was read before the save, so the message still reflects edit versus create
            // even if saving changes FlashcardToEdit.
            if (success)
            {
                // Notify navigation callback that save was successful
                SaveFlashcard?.Invoke();

                // Show success banner
                string successMessage = isUpdate ? "Flashcard updated successfully" : "Flashcard created successfully";
                // The banner is shown after SaveFlashcard runs, so if that callback navigates away
                // the banner may be shown on a view no longer on screen.
                await ShowSuccessBannerAsync(successMessage);
            }
            else
            {
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Save Error",
                    Content = "Failed to save the flashcard. Please try again.",
                    PrimaryButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
        }

        /// <summary>
        /// Sets the ViewModel for this view
        /// </summary>
        public void SetViewModel(FlashcardViewModel viewModel)
        {
            _viewModel = viewModel;
            // Load flashcard data if editing (FlashcardToEdit is set)
            LoadFlashcardData();
        }

        /// <summary>
        /// Loads flashcard data from ViewModel when editing (FlashcardToEdit is set)
        /// </summary>
        private void LoadFlashcardData()
        {
            // A null view model or no card to edit both fall into create mode, which clears any
            // text left from an earlier card.
            if (_viewModel?.FlashcardToEdit != null)
            {
                // Editing mode - load data from FlashcardToEdit
                FrontTextBox.Text = _viewModel.FlashcardToEdit.Front ?? "";
                BackTextBox.Text = _viewModel.FlashcardToEdit.Back ?? "";
            }
            else
            {
                // Create mode - clear fields
                FrontTextBox.Text = "";
                BackTextBox.Text = "";
            }
        }

        /// <summary>
        /// Sets the navigation callbacks (for navigation between views)
        /// </summary>
        public void SetNavigationCallbacks(System.Action onNavigateBack, System.Action onSaveFlashcard)
        {
            // Assignment replaces all earlier handlers, including any added with +=, so each event
            // has only these callbacks afterwards.
            NavigateBack = onNavigateBack;
            SaveFlashcard = onSaveFlashcard;
        }

        #region Success Banner Methods

        private void InitializeBannerTimer()
        {
            _bannerAutoHideTimer = new DispatcherTimer();
            _bannerAutoHideTimer.Interval = TimeSpan.FromSeconds(BANNER_AUTO_HIDE_SECONDS);
            _bannerAutoHideTimer.Tick += OnBannerAutoHideTimerTick;
        }

        /// <summary>
        /// Shows the success banner with a message
        /// </summary>
        private async Task ShowSuccessBannerAsync(string message)
        {
            // Named elements can be null before InitializeComponent runs; when any is missing the
            // banner is skipped rather than throwing from the save handler.
            if (SuccessBanner != null && BannerTransform != null && BannerMessageText != null)
            {
                try
                {
                    // Set the message text
                    BannerMessageText.Text = message;

                    // Make banner visible
                    SuccessBanner.Visibility = Visibility.Visible;

                    // Animate slide in from 100 to 0
                    var slideDownAnimation = new DoubleAnimation
                    {
                        From = 100,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };

                    var storyboard = new Storyboard();
                    Storyboard.SetTarget(slideDownAnimation, BannerTransform);
                    // "Y" here is the TranslateTransform's property; the banner rests at Y=100 so
                    // it starts offset 100 below its place and slides up to 0.
                    Storyboard.SetTargetProperty(slideDownAnimation, "Y");
                    storyboard.Children.Add(slideDownAnimation);
                    storyboard.Begin();

                    // Reset and start auto-hide timer
                    _bannerAutoHideTimer.Stop();
                    // Stop before Start restarts the countdown from zero, so a second success
                    // within three seconds keeps the banner up a full interval after the latest
                    // message.
                    _bannerAutoHideTimer.Start();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Hides the success banner with animation
        /// </summary>
        private async Task HideSuccessBannerAsync()
        {
            if (SuccessBanner != null && BannerTransform != null)
            {
                try
                {
                    // Stop auto-hide timer
                    _bannerAutoHideTimer?.Stop();

                    // Animate slide out from 0 to 100
                    var slideUpAnimation = new DoubleAnimation
                    {
                        From = 0,
                        To = 100,
                        Duration = TimeSpan.FromMilliseconds(250),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                    };

                    var storyboard = new Storyboard();
                    Storyboard.SetTarget(slideUpAnimation, BannerTransform);
                    Storyboard.SetTargetProperty(slideUpAnimation, "Y");
                    storyboard.Children.Add(slideUpAnimation);

                    // Hide the banner after animation completes
                    storyboard.Completed += (s, e) =>
                    {
                        // Collapsing only after the slide-out finishes lets the exit animation be
                        // seen; collapsing first would make the banner vanish at once.
                        SuccessBanner.Visibility = Visibility.Collapsed;
                    };

                    storyboard.Begin();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles banner auto-hide timer tick
        /// </summary>
        private async void OnBannerAutoHideTimerTick(object sender, object e)
        {
            // async void is required by the Tick signature; any exception past the awaited hide
            // would surface on the UI thread.
            await HideSuccessBannerAsync();
        }

        #endregion
    }
}
