using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Windows.UI;
using QuadeLia.ViewModels;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Services.FullTestSession;
using QuadeLia.WindowsAPI;

namespace QuadeLia
{
    /// <summary>
    /// Main window that provides navigation and hosts all content views
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        private const bool DEBUG_MODE_DELETE_DATABASE = false;
        /// <summary>
        /// This is static, so one database service is shared by every MainWindow instance and
        /// created on first construction.
        /// </summary>
        static private DatabaseService? _databaseService;
        private readonly AuthGateManager _authGateManager;
        private readonly OnboardingManager _onboardingManager;
        private readonly AuthService _authService;
        private readonly EntitlementService _entitlementService;
        private readonly DeviceManagementService _deviceManagementService;
        private bool _isGlobalModalActive;
        private bool _isAuthStateSubscribed;
        private bool _isDeviceDeactivationDialogVisible;
        private bool _isAccountPopupAnimating;
        private bool _isHelpSupportPopupAnimating;
        private Views.OnboardingAccountPromptView? _authGateAccountPromptView;
        private Views.OnboardingUserAgreementView? _onboardingUserAgreementView;
        private AuthGateManager.ModalRoute _lastAppliedGlobalModalRoute = AuthGateManager.ModalRoute.None;
        private bool _isOpeningReview;
        private bool _isContinuingFullRun;
        private AppVersionCheckResult? _displayedAppUpdateInfo;
        public ViewModels.MainViewModel ViewModel { get; }
        
        public MainWindow()
        {
            this.InitializeComponent();
            AppUpdateNotification.DownloadRequested += AppUpdateNotification_DownloadRequested;
            AppUpdateNotification.Dismissed += AppUpdateNotification_Dismissed;
            AppUpdateNotification.RemindLaterRequested += AppUpdateNotification_RemindLaterRequested;
            
            // Resolve shared service instances
            _authGateManager = AuthGateManager.Instance;
            _onboardingManager = OnboardingManager.Instance;
            _authService = AuthService.Instance;
            _entitlementService = EntitlementService.Instance;
            _deviceManagementService = DeviceManagementService.Instance;
            _authGateManager.ModalStateChanged += AuthGateManager_ModalStateChanged;
            _onboardingManager.StateChanged += OnboardingManager_StateChanged;
            _deviceManagementService.DeviceDeactivated += DeviceManagementService_DeviceDeactivated;
            // Wire the global per-question reset: a reset in the Tests tab must refresh every other tab's cached
            // progress so navigating back doesn't restore deleted progress.
            App.UserProgressDataChanged += App_UserProgressDataChanged;

            this.Closed += MainWindow_Closed;
            SubscribeToAuthState();
            // Verification is force-reloaded once at startup. Later auth changes skip the reload.
            _ = RefreshNavigationAccountHeaderAsync(refreshVerificationState: true);
            // Refresh the cached entitlement when it is stale
            _ = _entitlementService.RefreshEntitlementIfStaleAsync();
            // Subscribe to global modal host dismissals (user taps background/Escape)
            GlobalModalHostControl.DismissRequested += GlobalModalHostControl_DismissRequested;
            // This runs once at construction so an onboarding or gate state that was already
            // active before the event subscription is still shown.
            SyncGlobalOverlayFromOnboardingState();

            // Wire up account view events
            AccountView.PopupTitleChanged += (_, title) =>
            {
                // The title follows whatever page AccountView reports.
                if (AccountPopupTitle != null) AccountPopupTitle.Text = title;
            };
            AccountView.BackButtonVisibilityChanged += (_, visible) =>
            {
                if (AccountPopupBackButton != null) AccountPopupBackButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            };
            
            // Initialize notification service (XamlRoot-free InfoBar, display-only)
            NotificationService.Instance.Initialize(NotificationInfoBar);
            
            // Initialize database service at MainWindow level to ensure it's always available
            if (_databaseService == null)
            {
                // It is created before the flashcard view models that receive it.
                _databaseService = new DatabaseService();
            }
            // The debug reset runs only when DEBUG_MODE_DELETE_DATABASE is true. Errors are
            // swallowed.
            _ = this.InitializeDebugModeAsync();
            
            this.ViewModel = new MainViewModel();
            
            // Set the MainViewModel reference and subscribe to tests navigation.
            TestsView.SetMainViewModel(this.ViewModel);
            // Back from a test review restores the progress page with its saved position.
            TestsView.ReturnToUserProgressRequested += (_, _) => NavigateBackToUserProgressPreservingState();
            
            // Initialize SyllabusViewModel with navigation callback
            var syllabusViewModel = new SyllabusViewModel(selectedSubjectIndex => NavigateToLessonSelection(selectedSubjectIndex));
            SyllabusView.SetViewModel(syllabusViewModel);
            
            // Initialize LessonSelectionViewModel with navigation callbacks
            var lessonSelectionViewModel = new LessonSelectionViewModel(
                onNavigateBack: () => NavigateBackToSyllabus(),
                onLessonSelected: (lessonTitle, subject) => NavigateToLesson(lessonTitle, subject)
            );
            LessonSelectionView.SetViewModel(lessonSelectionViewModel);
            
            // Initialize LessonViewModel with navigation callbacks
            var lessonViewModel = new LessonViewModel(
                onNavigateBack: () => NavigateBackToLessonSelection()
            );
            LessonView.SetViewModel(lessonViewModel);
            
            // Initialize FlashcardSelectionViewModel with MainViewModel reference for subject loading
            var flashcardSelectionViewModel = new FlashcardSelectionViewModel(
                onFlashcardSubjectSelected: (selectedSubjectIndex) => NavigateToFlashcardView(selectedSubjectIndex),
                onNavigateToFlashcards: () => ViewModel.HideNavigationBar()
            );
            FlashcardSelection.SetViewModel(flashcardSelectionViewModel);
            
            // Subscribe to MainViewModel property changes for navigation updates
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            
            // Initialize view visibility based on initial navigation state
            UpdateViewVisibility();

            // Sizing is configured after the view models so the first layout sees every view.
            WindowSizeHelper.ConfigureWindowSize(this);
            AttachGlobalKeyboardShortcuts();

            // Subscribe to window restrictions changes for dynamic resizing capability
            WindowRestrictions.Shared.ResizingChanged += OnWindowRestrictionsChanged;

            // Subscribe to window size/state changes for responsive lesson layouts
            this.SizeChanged += OnWindowSizeChanged;
            // Activation also refreshes lesson layout; see OnWindowActivated.
            this.Activated += OnWindowActivated;

            // Set window title for production
            this.Title = "ASTB Prep";

            // Set window icon for taskbar and window title bar
            ApplyWindowIcon();

            // Customize the title bar to use a slightly darker strip at the very top
            CustomizeTitleBar();
        }

        /// <summary>
        /// Sets the window icon for the taskbar and window title bar using the ASTB Prep logo.
        /// </summary>
        private void ApplyWindowIcon()
        {
            try
            {
                var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
                    WinRT.Interop.WindowNative.GetWindowHandle(this));
                var appWindow = AppWindow.GetFromWindowId(windowId);
                // A window with no AppWindow keeps the default icon. A missing icon file is
                // skipped without error.
                if (appWindow == null) return;

                var iconPath = System.IO.Path.Combine(
                    AppContext.BaseDirectory, "Assets", "AppIcon", "EvveRa.ico");

                if (System.IO.File.Exists(iconPath))
                {
                    appWindow.SetIcon(iconPath);
                }
            }
            catch (Exception)
            {
                // Icon setting is cosmetic — don't break the window if it fails
            }
        }

        /// <summary>
        /// Handles window close event - cleanup resources
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            // Every event subscription and listener started in the constructor is released here.
            // The singletons outlive the window and would otherwise keep it alive.
            DetachGlobalKeyboardShortcuts();
            _authGateManager.ModalStateChanged -= AuthGateManager_ModalStateChanged;
            _onboardingManager.StateChanged -= OnboardingManager_StateChanged;
            _deviceManagementService.DeviceDeactivated -= DeviceManagementService_DeviceDeactivated;
            App.UserProgressDataChanged -= App_UserProgressDataChanged;
            GlobalModalHostControl.DismissRequested -= GlobalModalHostControl_DismissRequested;
            UnsubscribeFromAuthState();
            _deviceManagementService.StopDeactivationListener();
            _entitlementService.StopRealtimeEntitlementListener();
        }

        private void DeviceManagementService_DeviceDeactivated()
        {
            // DeviceDeactivated can fire off the UI thread. The dialog needs the UI thread, so it
            // is queued when a dispatcher exists.
            if (DispatcherQueue != null)
            {
                DispatcherQueue.TryEnqueue(async () => await ShowDeviceDeactivatedDialogAsync());
            }
            else
            {
                _ = ShowDeviceDeactivatedDialogAsync();
            }
        }

        /// <summary>
        /// The signed-in device was removed from the account; this explains to the user what happened.
        /// </summary>
        private async Task ShowDeviceDeactivatedDialogAsync()
        {
            // At most one removal dialog is shown at a time. Nothing is shown before the content
            // grid has a XamlRoot, which ContentDialog requires.
            if (_isDeviceDeactivationDialogVisible || MainContentGrid?.XamlRoot == null)
            {
                return;
            }

            _isDeviceDeactivationDialogVisible = true;
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "Device Removed",
                    Content = "This device was removed from your account. For your security, you've been signed out. Sign in again to continue.",
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = MainContentGrid.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
                // Non-critical dialog failure
            }
            finally
            {
                // The flag is cleared in finally so a failed ShowAsync does not block later
                // notices.
                _isDeviceDeactivationDialogVisible = false;
            }
        }

        /// <summary>
        /// App-wide user-progress reset finished: refresh the cached syllabus and lesson-selection data
        /// so no other tab shows the deleted progress.
        /// </summary>
        private void App_UserProgressDataChanged()
        {
            try
            {
                // The syllabus reload is not awaited. Any error it raises later is not caught by
                // this try.
                SyllabusView.ViewModel?.ReloadCellOptionsAsync();
                // Lesson selection is refreshed only when it is on screen and a subject has been
                // chosen. A negative index means nothing is selected yet.
                if (LessonSelectionView.Visibility == Visibility.Visible && LessonSelectionView.ViewModel != null
                    && LessonSelectionView.ViewModel.SelectedSubjectIndex >= 0)
                {
                    LessonSelectionView.ViewModel.SetSelectedSubject(
                        LessonSelectionView.ViewModel.SelectedSubjectIndex,
                        LessonSelectionView.ViewModel.SelectedSubjectTitle);
                }
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }

        private void SubscribeToAuthState()
        {
            if (_isAuthStateSubscribed)
            {
                return;
            }

            _authService.AuthStateChanged += AuthService_AuthStateChanged;
            _isAuthStateSubscribed = true;
        }

        private void UnsubscribeFromAuthState()
        {
            if (!_isAuthStateSubscribed)
            {
                return;
            }

            _authService.AuthStateChanged -= AuthService_AuthStateChanged;
            _isAuthStateSubscribed = false;
        }

        /// <summary>
        /// The header is refreshed without reloading verification status, because auth events can
        /// be frequent. The constructor does the forced reload once.
        /// </summary>
        private void AuthService_AuthStateChanged()
        {
            if (DispatcherQueue != null)
            {
                DispatcherQueue.TryEnqueue(async () =>
                {
                    await RefreshNavigationAccountHeaderAsync(refreshVerificationState: false);
                });
                return;
            }

            _ = RefreshNavigationAccountHeaderAsync(refreshVerificationState: false);
        }

        /// <summary>
        /// Controls are read into locals and checked, because this can run before the XAML tree is
        /// ready.
        /// </summary>
        private async Task RefreshNavigationAccountHeaderAsync(bool refreshVerificationState)
        {
            var navAvatarGlyph = AccountNavAvatarGlyph;
            var navAvatarBorder = AccountNavAvatarBorder;
            var navVerificationHintPanel = AccountNavVerificationHintPanel;
            if (navAvatarGlyph == null || navAvatarBorder == null || navVerificationHintPanel == null)
            {
                return;
            }

            try
            {
                // Only signed-in, non-anonymous users trigger the forced reload from the server.
                if (!_authService.IsAnonymous && refreshVerificationState)
                {
                    await _authService.RefreshEmailVerificationStatusAsync(forceTokenRefresh: true);
                }

                // Precedence when auth reports anonymous: a cached last-known email wins, then any
                // current email. Only when both are blank is the user treated as anonymous.
                var isAccountUser = !_authService.IsAnonymous;
                var displayEmail = (_authService.CurrentEmail ?? string.Empty).Trim();
                var isVerifiedForDisplay = _authService.IsEmailVerified;

                // If auth is momentarily unavailable but we have a cached signed-in account,
                // keep the account chrome visible rather than flickering to anonymous.
                if (!isAccountUser)
                {
                    var cachedEmail = (_authService.LastKnownAccountEmail ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(cachedEmail))
                    {
                        isAccountUser = true;
                        displayEmail = cachedEmail;
                        isVerifiedForDisplay = _authService.LastKnownAccountIsEmailVerified;
                    }
                    else if (!string.IsNullOrWhiteSpace(displayEmail))
                    {
                        isAccountUser = true;
                    }
                }

                // The "Email not verified" hint appears only for account users whose verification
                // flag is false.
                navVerificationHintPanel.Visibility = isAccountUser && !isVerifiedForDisplay
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (isAccountUser)
                {
                    navAvatarBorder.Background = new SolidColorBrush(
                        Color.FromArgb(255, 53, 132, 228));
                    navAvatarGlyph.FontFamily = new FontFamily("Segoe UI");
                    navAvatarGlyph.FontSize = 14;
                    navAvatarGlyph.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
                    // The avatar becomes the email's first character in upper case on a blue
                    // background.
                    navAvatarGlyph.Text = GetEmailInitial(displayEmail);
                }
                else
                {
                    // Anonymous users get the gray circle and the person glyph, matching the XAML
                    // defaults.
                    navAvatarBorder.Background = new SolidColorBrush(
                        Color.FromArgb(255, 124, 124, 124));
                    navAvatarGlyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
                    navAvatarGlyph.FontSize = 16;
                    navAvatarGlyph.FontWeight = Microsoft.UI.Text.FontWeights.Normal;
                    navAvatarGlyph.Text = "\uE77B";
                }
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }

        private static string GetEmailInitial(string? email)
        {
            if (!string.IsNullOrWhiteSpace(email))
            {
                // Leading spaces are trimmed, so " bob@x" gives "B". A blank or null email falls
                // back to "A".
                return char.ToUpperInvariant(email.Trim()[0]).ToString();
            }

            return "A";
        }

        /// <summary>
        /// Customizes the window title bar to use a slightly darker strip across the entire top edge.
        /// </summary>
        private void CustomizeTitleBar()
        {
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(
                WinRT.Interop.WindowNative.GetWindowHandle(this));
            var appWindow = AppWindow.GetFromWindowId(windowId);
            // Colors are set only when the app window and its title bar exist.
            if (appWindow?.TitleBar != null)
            {
                appWindow.TitleBar.BackgroundColor = Color.FromArgb(255, 200, 200, 200);
                appWindow.TitleBar.ForegroundColor = Color.FromArgb(255, 50, 50, 50);
                appWindow.TitleBar.ButtonBackgroundColor = Color.FromArgb(255, 200, 200, 200);
                appWindow.TitleBar.ButtonForegroundColor = Color.FromArgb(255, 80, 80, 80);
                appWindow.TitleBar.ButtonHoverBackgroundColor = Color.FromArgb(255, 180, 180, 180);
                appWindow.TitleBar.ButtonHoverForegroundColor = Color.FromArgb(255, 40, 40, 40);
                appWindow.TitleBar.ButtonPressedBackgroundColor = Color.FromArgb(255, 160, 160, 160);
                appWindow.TitleBar.ButtonPressedForegroundColor = Color.FromArgb(255, 30, 30, 30);
                appWindow.TitleBar.InactiveBackgroundColor = Color.FromArgb(255, 220, 220, 220);
                appWindow.TitleBar.InactiveForegroundColor = Color.FromArgb(255, 140, 140, 140);
                appWindow.TitleBar.ButtonInactiveBackgroundColor = Color.FromArgb(255, 220, 220, 220);
                appWindow.TitleBar.ButtonInactiveForegroundColor = Color.FromArgb(255, 120, 120, 120);
            }
        }
        
        
        /// <summary>
        /// Navigates back from ConsultationBookingView to CoachingView
        /// </summary>
        private void NavigateBackToCoaching()
        {
            // Hide the ConsultationBookingView and show the CoachingView
            ConsultationBookingView.Visibility = Visibility.Collapsed;
            CoachingView.Visibility = Visibility.Visible;
        }
        
        
        /// <summary>
        /// Navigates to LessonSelectionView when a Subject tile is clicked in SyllabusView
        /// </summary>
        /// <param name="selectedSubjectIndex">Index of the clicked Subject tile</param>
        private void NavigateToLessonSelection(int selectedSubjectIndex)
        {
            // Hide navigation bar when showing lesson selection
            ViewModel.HideNavigationBar();
            
            // Get the subject title from the SyllabusViewModel
            var syllabusViewModel = SyllabusView.ViewModel;
            // This placeholder title is used when the index is outside the syllabus list or the
            // list is not loaded.
            string subjectTitle = "Unknown Subject";
            
            if (syllabusViewModel?.SyllabusCellOptions != null && 
                selectedSubjectIndex >= 0 && 
                selectedSubjectIndex < syllabusViewModel.SyllabusCellOptions.Count)
            {
                subjectTitle = syllabusViewModel.SyllabusCellOptions[selectedSubjectIndex].Title;
            }
            
            // Update LessonSelectionViewModel with selected subject
            LessonSelectionView.ViewModel?.SetSelectedSubject(selectedSubjectIndex, subjectTitle);
            
            // Hide SyllabusView and show LessonSelectionView
            SyllabusView.Visibility = Visibility.Collapsed;
            LessonSelectionView.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Navigates back from LessonSelectionView to SyllabusView
        /// </summary>
        private void NavigateBackToSyllabus()
        {
            // Show navigation bar when going back to syllabus
            ViewModel.ShowNavigationBar();

            // Reload the syllabus so checkmarks reflect just-completed lessons
            SyllabusView.ViewModel?.ReloadCellOptionsAsync();

            // Hide LessonSelectionView and show SyllabusView
            LessonSelectionView.Visibility = Visibility.Collapsed;
            SyllabusView.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Navigates to LessonView when a lesson is selected in LessonSelectionView
        /// </summary>
        /// <param name="lessonTitle">Title of the selected lesson</param>
        /// <param name="subject">Subject of the lesson</param>
        public void NavigateToLesson(string lessonTitle, QuadeLia.Services.Subject subject)
        {
            // Load lesson content first
            LessonView.LoadLesson(lessonTitle, subject, onBack: () => NavigateBackToLessonSelection(),
                onNavigateToReview: (reviewView) =>
                {
                    // Review views need this navigation callback so back returns to the lesson.
                    SetupReviewBackNavigation(reviewView);
                    // Show the review view with navigation callbacks
                    NavigateToLessonReview(reviewView);
                },
                onLessonCompleted: (completedLessonTitle, completedSubject) =>
                {
                    NotifyLessonCompleted(completedLessonTitle, completedSubject);
                });
            
            // Hide LessonSelectionView and show LessonView
            LessonSelectionView.Visibility = Visibility.Collapsed;
            LessonView.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Navigates to a LessonReviewView
        /// </summary>
        /// <param name="reviewView">The review view to display</param>
        private void NavigateToLessonReview(Views.LessonReviewView reviewView)
        {
            // Add review view to MainContentGrid if not already there
            if (!MainContentGrid.Children.Contains(reviewView))
            {
                MainContentGrid.Children.Add(reviewView);
            }
            
            // Hide LessonView and show review view
            LessonView.Visibility = Visibility.Collapsed;
            reviewView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets up back navigation for a LessonReviewView
        /// </summary>
        /// <param name="reviewView">The review view to setup</param>
        private void SetupReviewBackNavigation(Views.LessonReviewView reviewView)
        {
            // Create new view model with back navigation
            var newViewModel = new LessonReviewViewModel(
                onNavigateBack: () => NavigateBackToLesson()
            );
            
            // Transfer the review data from the existing view model
            if (reviewView.ViewModel != null)
            {
                // Questions are copied from the old view model only when one exists. Otherwise the
                // new view model starts empty, with only its back callback.
                newViewModel.SetLessonReview(
                    reviewView.ViewModel.LessonTitle,
                    reviewView.ViewModel.Subject,
                    reviewView.ViewModel.ReviewQuestions
                );
            }
            
            // Update the review view with the new view model
            reviewView.SetViewModel(newViewModel);
        }
        
        /// <summary>
        /// Navigates back from review view to lesson view
        /// </summary>
        private void NavigateBackToLesson()
        {
            // Hide review view
            HideAllReviewViews();
            
            // Show LessonView with existing state (no reload needed)
            LessonView.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Navigates back from LessonView to LessonSelectionView
        /// </summary>
        private void NavigateBackToLessonSelection()
        {
            // Hide review views
            HideAllReviewViews();
            
            // Hide LessonView and show LessonSelectionView
            LessonView.Visibility = Visibility.Collapsed;
            LessonSelectionView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns to lesson selection, ensuring the selected subject is visible/selected.
        /// </summary>
        public void NavigateBackToLessonSelectionPublic()
        {
            HideAllReviewViews();
            LessonView.Visibility = Visibility.Collapsed;
            LessonSelectionView.Visibility = Visibility.Visible;

            try
            {
                var lessonSelectionViewModel = LessonSelectionView.ViewModel;
                if (lessonSelectionViewModel != null)
                {
                    var index = lessonSelectionViewModel.SelectedSubjectIndex;
                    var title = lessonSelectionViewModel.SelectedSubjectTitle;
                    // The subject is re-applied only when one was selected; a negative index means
                    // none was.
                    if (index >= 0)
                    {
                        lessonSelectionViewModel.SetSelectedSubject(index, title);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }
        
        /// <summary>
        /// Hides all review views currently in the MainContentGrid
        /// </summary>
        private void HideAllReviewViews()
        {
            // Matches are collected first, because removing children while enumerating the
            // collection would invalidate the loop.
            var reviewViewsToRemove = new List<Views.LessonReviewView>();
            
            foreach (var child in MainContentGrid.Children)
            {
                if (child is Views.LessonReviewView reviewView)
                {
                    reviewViewsToRemove.Add(reviewView);
                }
            }
            
            foreach (var reviewView in reviewViewsToRemove)
            {
                MainContentGrid.Children.Remove(reviewView);
            }
        }

        /// <summary>
        /// Hides all lesson review views (both regular and finished) in MainContentGrid.
        /// Public entry point so LessonView can clear review state before loading a new lesson.
        /// </summary>
        public void HideAllReviewViewsPublic()
        {
            var viewsToRemove = new List<UIElement>();

            foreach (var child in MainContentGrid.Children)
            {
                if (child is Views.LessonReviewView || child is Views.LessonReviewFinishedView)
                {
                    viewsToRemove.Add(child);
                }
            }

            foreach (var view in viewsToRemove)
            {
                MainContentGrid.Children.Remove(view);
            }
        }
        
        /// <summary>
        /// Navigates to the review view for a specific test result
        /// </summary>
        /// <param name="testData">The completed test data to review</param>
        /// <param name="reviewTitle">Optional custom title for the review header</param>
        public async void NavigateToTestReview(CompletedTestData testData, string? reviewTitle = null)
        {
            // Re-entrancy guard FIRST: a stray double-tap during the async setup briefly
            // exposes the Tests view, which looks like the app navigating to its default content.
            if (_isOpeningReview)
            {
                App.RunOnUi(() =>
                    CrashLog.Breadcrumb("NavigateToTestReview ignored (already opening)"));
                return;
            }

            // Breadcrumbs bracket every entry path so a support save names the exact run being opened.
            var runId = !string.IsNullOrEmpty(testData?.SharedUUID)
                ? testData.SharedUUID : testData?.TestUUID.ToString();
            App.RunOnUi(() => CrashLog.Breadcrumb($"NavigateToTestReview start run={runId} fullRun={testData?.IsFullASTB == true || testData?.IsFullOAR == true}"));
            try
            {
            // The flag is set inside the try so the finally always clears it, even if saving state
            // throws.
            _isOpeningReview = true;
                // Save current navigation state before switching to test view
                if (UserProgressView.DataContext is UserProgressViewModel userProgressViewModel)
                {
                    // The progress page's position is saved before it is hidden, so returning
                    // restores it.
                    userProgressViewModel.SaveNavigationStateForTestReview();
                }

                // For full runs, load the per-subtest questions and show the sectioned review.
                if (testData.IsFullASTB || testData.IsFullOAR)
                {
                    // Full runs use the sectioned review path, which handles its own fallbacks.
                    await NavigateToFullASTBReview(testData);
                }
                else
                {
                    // Load questions from the test results service (coordinated)
                    var retrievalService = new TestQuestionRetrievalService();
                    var loadedQuestions = await retrievalService.LoadQuestionsForTestAsync(testData);
                    // When no questions load, nothing is shown and the Progress page stays as it
                    // was.
                    if (loadedQuestions != null && loadedQuestions.Count > 0)
                    {
                        // Hide the Progress tab so the review is the only visible page, then push a
                        // back-capable review navigation entry into TestsView.
                        UserProgressView.Visibility = Visibility.Collapsed;
                        // The Tests view is reset before the review is pushed, so back from the
                        // review leads to Progress rather than a stale Tests page.
                        TestsView.ResetToSelection();
                        TestsView.Visibility = Visibility.Visible;
                        ViewModel.HideNavigationBar();
                        TestsView.NavigateToTestReviewFromUserProgress(testData,
                            loadedQuestions, NavigateBackToUserProgressPreservingState);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
                // On failure the Progress page and navigation bar are restored so the user is not
                // left on a blank view.
                UserProgressView.Visibility = Visibility.Visible;
                ViewModel.ShowNavigationBar();
            }
            finally
            {
            _isOpeningReview = false;
                App.RunOnUi(() => CrashLog.Breadcrumb("NavigateToTestReview end"));
            }
        }

        /// <summary>
        /// Opens a saved full-run summary: adopts a remote run if needed, then continues it in the Tests view.
        /// Re-entrant taps are ignored while adoption is pending.
        /// </summary>
        public async void ContinueFullRun(FullRunSessionSummary summary)
        {
            // Complete runs, runs that need an app update, and re-entrant taps all return without
            // any UI change.
            if (summary == null || summary.IsComplete || summary.RemoteUpdateRequired) return;
            if (_isContinuingFullRun) return;
            _isContinuingFullRun = true;
            try
            {
                var codes = summary.CompletedPlanCodes;
                if (summary.IsRemoteCard)
                {
                    FullRunRemoteContinueResult adopted;
                    try
                    {
                        var delivery = await summary.CurrentRemoteDeliveryAsync();
                        // A missing delivery is reported with the generic message, because null
                        // carries no UpdateRequired flag.
                        if (delivery == null) { await ShowFullRunContinueRefusedAsync(null); return; }
                        adopted = await FullRunHost.Shared.AdoptFromSessionAsync(
                            delivery.Session, FullRunHost.CapabilityForDelivery(delivery));
                    }
                    catch (Exception ex)
                    {
                        _ = ex;
                        await ShowFullRunContinueRefusedAsync(null);
                        return;
                    }
                    // Adoption that is not ready is reported with the result, so an
                    // update-required refusal gets the update wording.
                    if (!adopted.Ready) { await ShowFullRunContinueRefusedAsync(adopted); return; }
                    // For remote runs the completed codes come from the adopted record merged with
                    // the summary. Local runs use the summary's codes as they are.
                    codes = FullRunRemoteRowRules.ResumeCompletedCodes(adopted.Record, summary.CompletedPlanCodes);
                    // A pull is requested after adoption so other views pick up the adopted run.
                    ProgressSyncManager.Instance.RequestFullRunPull("full_run_continued");
                }

                try
                {
                    if (UserProgressView.DataContext is UserProgressViewModel userProgressViewModel)
                    {
                        userProgressViewModel.SaveNavigationStateForTestReview();
                    }
                    UserProgressView.Visibility = Visibility.Collapsed;
                    TestsView.Visibility = Visibility.Visible;
                    // presetKey selects the host plan.
                    TestsView.ResumeFullRun(summary.Kind, summary.SessionId, codes, summary.PresetKey);
                }
                catch (Exception) { UserProgressView.Visibility = Visibility.Visible; ViewModel.ShowNavigationBar(); }
            }
            finally { _isContinuingFullRun = false; }
        }

        private async Task ShowFullRunContinueRefusedAsync(FullRunRemoteContinueResult? result)
        {
            try
            {
                // Only a non-null result with UpdateRequired gets the update message; every other
                // refusal gets the unchanged-run message.
                var message = result != null && result.UpdateRequired
                    ? "Update the app to continue this test."
                    : "This run could not be continued. Your saved run is unchanged.";
                var dialog = new ContentDialog
                {
                    Title = "Continue",
                    Content = message,
                    CloseButtonText = "OK",
                    XamlRoot = Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// Navigates back from review view to User Progress view
        /// </summary>
        private void NavigateBackToUserProgress()
        {
            try
            {
                // Hide review views
                HideAllReviewViews();
                HideAllTestReviewViews();
                
                // Hide the Tests container and show User Progress view
                TestsView.Visibility = Visibility.Collapsed;
                // Same order as the preserving variant: hide, reset, then show Progress.
                TestsView.ResetToSelection();
                UserProgressView.Visibility = Visibility.Visible;
                
                // Show bottom menu
                ViewModel.ShowNavigationBar();
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }
        
        /// <summary>
        /// Navigates back from review view to User Progress view while preserving saved navigation state
        /// </summary>
        private void NavigateBackToUserProgressPreservingState()
        {
            try
            {
                // Hide review views
                HideAllReviewViews();
                HideAllTestReviewViews();
                
                // Hide the Tests container and show User Progress view
                TestsView.Visibility = Visibility.Collapsed;
                // The Tests view is reset while hidden, so the next visit starts at selection.
                TestsView.ResetToSelection();
                
                UserProgressView.Visibility = Visibility.Visible;
                
                // Show bottom menu
                ViewModel.ShowNavigationBar();
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }

        /// <summary>
        /// Hides all test review views from the MainContentGrid
        /// </summary>
        private void HideAllTestReviewViews()
        {
            var viewsToRemove = new List<Views.TestReviewView>();
            
            foreach (var child in MainContentGrid.Children)
            {
                if (child is Views.TestReviewView testReviewView)
                {
                    // Each view is collapsed before removal so nothing shows between the two
                    // loops.
                    testReviewView.Visibility = Visibility.Collapsed;
                    viewsToRemove.Add(testReviewView);
                }
            }
            
            foreach (var view in viewsToRemove)
            {
                MainContentGrid.Children.Remove(view);
            }
        }
        
        /// <summary>
        /// Navigates to the review for full ASTB test results
        /// </summary>
        private async System.Threading.Tasks.Task NavigateToFullASTBReview(CompletedTestData testData)
        {
            try
            {
                // Every completed test is loaded, and the run's rows are selected from them in
                // memory.
                var dataService = new StandardTestDataService();
                var allTests = await dataService.LoadCompletedTestsAsync();
                
                // Find all subtests related to this Full-ASTB run (by SharedUUID or TestUUID)
                var fullASTBIdentifier = !string.IsNullOrEmpty(testData.SharedUUID) 
                    ? testData.SharedUUID 
                    : testData.TestUUID.ToString();
                
                // Lost attempts are excluded from the review rows.
                var lostAttemptIds = await FullASTBAggregationService.LostAttemptIdsAsync();
                // Lost attempts are filtered out, and the out value reports whether the academic
                // subtests ended unrecorded.
                var relatedSubtests = FullASTBAggregationService.SelectRunReviewRows(
                    allTests, fullASTBIdentifier, lostAttemptIds,
                    out var academics0Unrecorded);

                // A run whose academic subtests all ended unrecorded opens as an empty review.
                var presetKey = !string.IsNullOrWhiteSpace(testData.FullRunPresetKey)
                    ? testData.FullRunPresetKey
                    : testData.InferredFullRunPresetKey;
                // This check comes before the zero-rows check. An unrecorded-academics run opens
                // an empty review even when no rows exist, rather than falling through to sample
                // data.
                if (FullRunRemoteRowRules.ReviewShowsEmptyAcademics(relatedSubtests.Count, academics0Unrecorded, presetKey))
                {
                    await NavigateToEnhancedFullASTBReview(testData, relatedSubtests, new List<TestQuestion>());
                }
                else if (relatedSubtests.Count == 0)
                {
                    // No subtests found, try to create simulated data for demonstration
                    var (simulatedSubtests, simulatedQuestions) = await CreateSimulatedFullASTBData(testData);
                    // Simulated data is used only when it produced both subtests and questions.
                    // Otherwise the direct review with generated samples is shown.
                    if (simulatedSubtests.Count > 0 && simulatedQuestions.Count > 0)
                    {
                        await NavigateToEnhancedFullASTBReview(testData, simulatedSubtests, simulatedQuestions);
                    }
                    else
                    {
                        // Fallback: review without subtests
                        await NavigateToDirectFullASTBReview(testData);
                    }
                }
                else
                {
                    // Load questions for all subtests
                    var retrievalService = new TestQuestionRetrievalService();
                    var allTestQuestions = new List<TestQuestion>();
                    
                    foreach (var subtest in relatedSubtests)
                    {
                        // Questions load one subtest at a time, in row order. Subtests that return
                        // null or nothing add no questions but stay in the list.
                        var subtestQuestions = await retrievalService.LoadQuestionsForTestAsync(subtest);
                        if (subtestQuestions != null && subtestQuestions.Count > 0)
                        {
                            allTestQuestions.AddRange(subtestQuestions);
                        }
                    }
                    
                    await NavigateToEnhancedFullASTBReview(testData, relatedSubtests, allTestQuestions);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one during loading, still opens a review, built from
                // generated sample questions.
                _ = ex; // Ignore
                // Fallback: review without subtests
                await NavigateToDirectFullASTBReview(testData);
            }
        }
        
        /// <summary>
        /// Navigates to TestReviewView using the unified review interface
        /// </summary>
        private async System.Threading.Tasks.Task NavigateToEnhancedFullASTBReview(CompletedTestData mainTestData, List<CompletedTestData> subtests, List<TestQuestion> allQuestions)
        {
            // Save navigation state before showing review (preserves area of focus)
            if (UserProgressView.DataContext is UserProgressViewModel userProgressViewModel)
            {
                // The progress state is saved again because this path can be reached after the
                // caller's save, and it is harmless to repeat.
                userProgressViewModel.SaveNavigationStateForTestReview();
            }

            // Hide the Progress tab so the review is the sole visible page.
            UserProgressView.Visibility = Visibility.Collapsed;
            // This reset keeps an older Tests page from sitting under the review in its back
            // history.
            TestsView.ResetToSelection();
            TestsView.Visibility = Visibility.Visible;
            ViewModel.HideNavigationBar();

            // Push a back-capable review navigation entry into TestsView so the back button returns to Progress.
            TestsView.NavigateToTestReviewFromUserProgress(mainTestData, allQuestions, NavigateBackToUserProgressPreservingState);
        }
        
        /// <summary>
        /// Navigates to Flashcard View
        /// </summary>
        /// <param name="selectedSubjectIndex">The index of the selected subject</param>
        private void NavigateToFlashcardView(int selectedSubjectIndex)
        {
            // Hide navigation bar when showing flashcards
            ViewModel.HideNavigationBar();
            
            // Create FlashcardViewModel with navigation callback and add-edit callback
            var flashcardViewModel = new FlashcardViewModel(
                onNavigateBack: () => NavigateBackToFlashcardSelection(),
                onNavigateToAddEdit: () => NavigateToFlashcardAddEdit(),
                databaseService: _databaseService // Use MainWindow-level database service
            );
            
            // Set the selected subject so flashcards are immediately visible
            flashcardViewModel.SetSelectedFlashcardSubject(selectedSubjectIndex);
            
            // Update FlashcardView to use this reusable instance
            FlashcardView.SetViewModel(flashcardViewModel);
            
            // Hide FlashcardSelection and show FlashcardView
            FlashcardSelection.Visibility = Visibility.Collapsed;
            FlashcardView.Visibility = Visibility.Visible;
            
            // Analytics: report flashcards started (paid subscribers only)
            if (EntitlementService.Instance.HasFullAccess &&
                selectedSubjectIndex >= 0 && selectedSubjectIndex < 4)
            {
                // Indices 0 to 3 map to the four subjects in this order. Any other index sends no
                // event.
                var subjectNames = new[] { "Math Skills", "Reading Comprehension", "Mechanical Comprehension", "Aviation and Nautical Information" };
                var subjectName = subjectNames[selectedSubjectIndex];
                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "flashcards_started",
                    new System.Collections.Generic.Dictionary<string, object> { ["subject"] = subjectName });
            }
        }
        
        /// <summary>
        /// Navigates back from FlashcardView to FlashcardSelectionView
        /// </summary>
        private void NavigateBackToFlashcardSelection()
        {
            // Show navigation bar when going back to flashcard selection
            ViewModel.ShowNavigationBar();
            
            // Hide FlashcardView and show FlashcardSelection
            FlashcardView.Visibility = Visibility.Collapsed;
            FlashcardSelection.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Navigates to the flashcard add/edit view; no navigation is performed.
        /// </summary>
        private void NavigateToFlashcardAddEdit()
        {
        }
        
        /// <summary>
        /// Gets the foreground color for a navigation button based on its index and current selection
        /// </summary>
        /// <param name="buttonIndex">The index of the button</param>
        /// <param name="currentIndex">The current navigation index</param>
        /// <returns>The appropriate brush for the button's foreground</returns>
        public SolidColorBrush GetButtonForeground(int buttonIndex, int currentIndex)
        {
            // Use colored brush for selected button, gray brush for unselected buttons
            return buttonIndex == currentIndex
                ? Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush
                : Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
        }

        /// <summary>
        /// Gets the column width for the navigation column based on visibility
        /// </summary>
        /// <param name="isNavigationVisible">Whether navigation is visible</param>
        /// <returns>GridLength for the navigation column</returns>
        public GridLength GetNavigationColumnWidth(bool isNavigationVisible)
        {
            // A width of 0 collapses the column, so the content column takes the full window when
            // the bar is hidden.
            return isNavigationVisible ? new GridLength(220) : new GridLength(0);
        }

        /// <summary>
        /// Gets the separator column width based on navigation visibility
        /// </summary>
        /// <param name="isNavigationVisible">Whether navigation is visible</param>
        /// <returns>GridLength for the separator column width</returns>
        public GridLength GetSeparatorColumnWidth(bool isNavigationVisible)
        {
            // The 2-pixel separator column follows the navigation column, so both appear and
            // vanish together.
            return isNavigationVisible ? new GridLength(2) : new GridLength(0);
        }

        /// <summary>
        /// Handles navigation button click events
        /// </summary>
        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            // While a global modal is active, navigation clicks are ignored entirely, including
            // Account and Help.
            if (_isGlobalModalActive)
            {
                return;
            }

            // Tags are strings in XAML and are parsed to ints. Tags 5 and 6 must equal the
            // NavigationOption values for Account and HelpSupport so those buttons open popups
            // instead of changing the current tab.
            if (sender is Button button && button.Tag is string tag && 
                int.TryParse(tag, out int navigationIndex))
            {
                // Account and Help & Support are popups, not main-content views
                if (navigationIndex == (int)NavigationOption.Account)
                {
                    // Account opens as a popup and leaves CurrentNavigationIndex unchanged.
                    ToggleAccountPopup();
                }
                else if (navigationIndex == (int)NavigationOption.HelpSupport)
                {
                    ToggleHelpSupportPopup();
                }
                else
                {
                    // Changing the index raises CurrentNavigationIndex, which
                    // ViewModel_PropertyChanged turns into UpdateViewVisibility.
                    ViewModel.NavigateToOptionCommand.Execute(navigationIndex);
                }
            }
        }

        /// <summary>
        /// Handles property changed events from MainViewModel
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentNavigationIndex))
            {
                UpdateViewVisibility();
            }
            else if (e.PropertyName == nameof(MainViewModel.IsNavigationVisible))
            {
                // Invalidate markup width cache on nav visibility change
                MarkupParser.InvalidateContentWidthCache();
                
                // Notify LessonView to refresh title dimensions
                if (LessonView.Visibility == Visibility.Visible)
                {
                    // Only a visible lesson is refreshed; hidden ones re-measure when next shown.
                    LessonView.RefreshContentForResize();
                }
            }
        }

        /// <summary>
        /// Updates view visibility based on current navigation state
        /// </summary>
        private void UpdateViewVisibility()
        {
            // Hide all views first
            SyllabusView.Visibility = Visibility.Collapsed;
            LessonSelectionView.Visibility = Visibility.Collapsed;
            LessonView.Visibility = Visibility.Collapsed;
            // Review views are handled separately in navigation methods
            FlashcardSelection.Visibility = Visibility.Collapsed;
            FlashcardView.Visibility = Visibility.Collapsed;
            TestsView.Visibility = Visibility.Collapsed;
            UserProgressView.Visibility = Visibility.Collapsed;
            
            CoachingView.Visibility = Visibility.Collapsed;
            ConsultationBookingView.Visibility = Visibility.Collapsed;
            
            // Show the selected view
            switch (ViewModel.CurrentNavigationIndex)
            {
                case 0: // Lessons
                    // Show navigation bar for syllabus
                    ViewModel.ShowNavigationBar();
                    SyllabusView.Visibility = Visibility.Visible;
                    break;
                case 1: // Flashcards
                    FlashcardSelection.Visibility = Visibility.Visible;
                    break;
                case 2: // Tests
                    // Entering the Tests tab always returns it to its selection page, discarding
                    // any review or test page it was left on.
                    TestsView.ResetToSelection();
                    TestsView.Visibility = Visibility.Visible;
                    break;
                case 3: // Progress
                    // The progress view model is created on first visit only, so its saved
                    // navigation state persists across tab switches.
                    EnsureUserProgressViewModel();
                    UserProgressView.Visibility = Visibility.Visible;
                    break;
                
                case 4: // Coaching
                    CoachingView.Visibility = Visibility.Visible;
                    // ResetView runs after the view is made visible, so every visit to Coaching
                    // starts from its initial state.
                    CoachingView.ResetView();
                    break;
                case 5: // Account
                    // Account is a popup — restore underlying view and show popup
                    SyllabusView.Visibility = Visibility.Visible;
                    // Not awaited; the popup's animation flag guards against overlapping opens.
                    ShowAccountPopup(); // fire-and-forget — animation handles its own timing
                    break;
                case 6: // HelpSupport
                    // Underlying view stays as syllabus; help/support popup overlays it
                    SyllabusView.Visibility = Visibility.Visible;
                    ShowHelpSupportPopup(); // fire-and-forget — animation handles its own timing
                    break;
            }
        }

        private void EnsureUserProgressViewModel()
        {
            if (UserProgressView.ViewModel != null)
            {
                return;
            }

            // A view model is set only when none exists; later visits keep the same instance.
            UserProgressView.SetViewModel(new ViewModels.UserProgressViewModel());
        }
        
        /// <summary>
        /// Toggles account popup: shows with animation if hidden, hides with animation if visible.
        /// </summary>
        private void ToggleAccountPopup()
        {
            // The overlay's visibility decides the toggle, so a popup that is still animating open
            // counts as shown.
            if (AccountPopupOverlay?.Visibility == Visibility.Visible)
            {
                _ = HideAccountPopupAsync();
            }
            else
            {
                // ShowAccountPopup calls AccountView.ResetNavigation() so each open starts fresh.
                ShowAccountPopup();
            }
        }

        /// <summary>
        /// Shows the account popup overlay with animation (fade + scale).
        /// </summary>
        private void ShowAccountPopup()
        {
            // A show is ignored while an open or close animation is running.
            if (AccountPopupOverlay == null || AccountPopupBackdrop == null || AccountPopupCard == null ||
                AccountPopupScale == null || _isAccountPopupAnimating)
            {
                return;
            }

            // The flag blocks both a second show and a hide until the storyboard completes. The
            // Completed handler below is the only place this path clears it.
            _isAccountPopupAnimating = true;
            // Each open starts the account view at its root page.
            AccountView.ResetNavigation();

            // Prepare popup for animation
            AccountPopupOverlay.Visibility = Visibility.Visible;
            AccountPopupBackdrop.Opacity = 0;
            AccountPopupCard.Opacity = 0;
            AccountPopupScale.ScaleX = 0.96;
            AccountPopupScale.ScaleY = 0.96;

            // The backdrop fades to 0.55 rather than 1, leaving the app faintly visible behind the
            // card.
            var backdropFade = new DoubleAnimation
            {
                From = 0,
                To = 0.55,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The card and its scale start 20 ms after the backdrop and run 260 ms, so the whole
            // open takes 280 ms.
            var cardFade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropFade, AccountPopupBackdrop);
            Storyboard.SetTargetProperty(backdropFade, "Opacity");
            Storyboard.SetTarget(cardFade, AccountPopupCard);
            Storyboard.SetTargetProperty(cardFade, "Opacity");
            Storyboard.SetTarget(scaleXAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            Storyboard.SetTarget(scaleYAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropFade);
            storyboard.Children.Add(cardFade);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            // Only a finished storyboard re-enables hiding. If Completed never fired, the popup
            // could not be closed.
            storyboard.Completed += (_, __) =>
            {
                _isAccountPopupAnimating = false;
            };
            storyboard.Begin();

            // The lock is applied right away, because the overlay is already visible even though
            // the animation is still running.
            RefreshNavigationLockState();
        }

        /// <summary>
        /// Hides the account popup overlay with animation (fade + scale out).
        /// </summary>
        private async Task HideAccountPopupAsync()
        {
            // A hide is ignored when the popup is already collapsed or an open or close is in
            // progress. A close tapped during the 280 ms open is therefore dropped.
            if (AccountPopupOverlay == null || AccountPopupOverlay.Visibility != Visibility.Visible ||
                AccountPopupBackdrop == null || AccountPopupCard == null || AccountPopupScale == null ||
                _isAccountPopupAnimating)
            {
                return;
            }

            _isAccountPopupAnimating = true;

            // From uses the current values, so the close starts from wherever the card actually
            // sits.
            var backdropFade = new DoubleAnimation
            {
                From = AccountPopupBackdrop.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var cardFade = new DoubleAnimation
            {
                From = AccountPopupCard.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = AccountPopupScale.ScaleX,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = AccountPopupScale.ScaleY,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropFade, AccountPopupBackdrop);
            Storyboard.SetTargetProperty(backdropFade, "Opacity");
            Storyboard.SetTarget(cardFade, AccountPopupCard);
            Storyboard.SetTargetProperty(cardFade, "Opacity");
            Storyboard.SetTarget(scaleXAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            Storyboard.SetTarget(scaleYAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropFade);
            storyboard.Children.Add(cardFade);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            // The hide storyboard has no Completed handler; the delay below sets the timing
            // instead.
            storyboard.Begin();

            // The 200 ms wait outlasts the 180 ms close animations. Collapsing any sooner would
            // cut the fade short.
            await Task.Delay(200);

            // The flag is cleared here instead of in a Completed handler. The overlay is collapsed
            // first, so the lock refresh sees it as hidden.
            AccountPopupOverlay.Visibility = Visibility.Collapsed;
            _isAccountPopupAnimating = false;
            RefreshNavigationLockState();
        }

        private void AccountPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            _ = HideAccountPopupAsync();
        }

        /// <summary>
        /// Handles back button click in account popup header.
        /// Delegates to AccountView.NavigateBack().
        /// </summary>
        private void AccountPopupBackButton_Click(object sender, RoutedEventArgs e)
        {
            AccountView.NavigateBack();
        }

        private void ToggleHelpSupportPopup()
        {
            if (HelpSupportPopupOverlay?.Visibility == Visibility.Visible)
            {
                _ = HideHelpSupportPopupAsync();
            }
            else
            {
                ShowHelpSupportPopup();
            }
        }

        private void ShowHelpSupportPopup()
        {
            if (HelpSupportPopupOverlay == null || HelpSupportPopupBackdrop == null || HelpSupportPopupCard == null ||
                HelpSupportPopupScale == null || _isHelpSupportPopupAnimating)
            {
                return;
            }

            // The same rules apply as for the account popup. The flag blocks overlapping show and
            // hide, and only the storyboard's Completed clears it.
            _isHelpSupportPopupAnimating = true;

            HelpSupportPopupOverlay.Visibility = Visibility.Visible;
            HelpSupportPopupBackdrop.Opacity = 0;
            HelpSupportPopupCard.Opacity = 0;
            HelpSupportPopupScale.ScaleX = 0.96;
            HelpSupportPopupScale.ScaleY = 0.96;

            var backdropFade = new DoubleAnimation
            {
                From = 0,
                To = 0.55,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var cardFade = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropFade, HelpSupportPopupBackdrop);
            Storyboard.SetTargetProperty(backdropFade, "Opacity");
            Storyboard.SetTarget(cardFade, HelpSupportPopupCard);
            Storyboard.SetTargetProperty(cardFade, "Opacity");
            Storyboard.SetTarget(scaleXAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            Storyboard.SetTarget(scaleYAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropFade);
            storyboard.Children.Add(cardFade);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Completed += (_, __) =>
            {
                _isHelpSupportPopupAnimating = false;
            };
            storyboard.Begin();

            RefreshNavigationLockState();
        }

        private async Task HideHelpSupportPopupAsync()
        {
            if (HelpSupportPopupOverlay == null || HelpSupportPopupOverlay.Visibility != Visibility.Visible ||
                HelpSupportPopupBackdrop == null || HelpSupportPopupCard == null || HelpSupportPopupScale == null ||
                _isHelpSupportPopupAnimating)
            {
                return;
            }

            _isHelpSupportPopupAnimating = true;

            var backdropFade = new DoubleAnimation
            {
                From = HelpSupportPopupBackdrop.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var cardFade = new DoubleAnimation
            {
                From = HelpSupportPopupCard.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = HelpSupportPopupScale.ScaleX,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = HelpSupportPopupScale.ScaleY,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropFade, HelpSupportPopupBackdrop);
            Storyboard.SetTargetProperty(backdropFade, "Opacity");
            Storyboard.SetTarget(cardFade, HelpSupportPopupCard);
            Storyboard.SetTargetProperty(cardFade, "Opacity");
            Storyboard.SetTarget(scaleXAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");
            Storyboard.SetTarget(scaleYAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropFade);
            storyboard.Children.Add(cardFade);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Begin();

            // The wait outlasts the 180 ms animations before the overlay is collapsed.
            await Task.Delay(200);

            HelpSupportPopupOverlay.Visibility = Visibility.Collapsed;
            _isHelpSupportPopupAnimating = false;
            RefreshNavigationLockState();
        }

        private void HelpSupportPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            _ = HideHelpSupportPopupAsync();
        }

        private void OnboardingManager_StateChanged()
        {
            if (DispatcherQueue != null)
            {
                // The onboarding manager can raise StateChanged off the UI thread, so the sync is
                // marshalled to the dispatcher. The direct call is used only when the window has
                // no dispatcher queue.
                DispatcherQueue.TryEnqueue(() => SyncGlobalOverlayFromOnboardingState());
                // The return skips the direct call when work has been queued.
                return;
            }

            SyncGlobalOverlayFromOnboardingState();
        }

        private void SyncGlobalOverlayFromOnboardingState()
        {
            // Onboarding takes precedence over the auth gate when both flags are set.
            if (_onboardingManager.IsOnboardingActive)
            {
                _authGateManager.ShowOnboarding();
                return;
            }

            if (_onboardingManager.IsAuthenticationGateActive)
            {
                _authGateManager.ShowAuthGate();
                return;
            }

            // Only onboarding and auth-gate modals are closed when the onboarding manager no
            // longer asks for them. An upgrade message stays on screen.
            var currentRoute = _authGateManager.CurrentState?.Route ?? AuthGateManager.ModalRoute.None;
            if (currentRoute == AuthGateManager.ModalRoute.Onboarding ||
                currentRoute == AuthGateManager.ModalRoute.AuthGate)
            {
                _authGateManager.Dismiss();
            }
        }

        private void AuthGateManager_ModalStateChanged(AuthGateManager.ModalState? state)
        {
            if (DispatcherQueue != null)
            {
                // Modal state is applied on the UI thread because it touches XAML elements. The
                // event may arrive from another thread.
                DispatcherQueue.TryEnqueue(() => ApplyGlobalModalState(state));
                return;
            }

            ApplyGlobalModalState(state);
        }

        private void ApplyGlobalModalState(AuthGateManager.ModalState? state)
        {
            var route = state?.Route ?? AuthGateManager.ModalRoute.None;
            // This is true only on the step into the auth gate from some other route (or from
            // none). Re-applying the gate while it is already shown leaves the prompt's inline
            // state as it is.
            var routeChanged = route == AuthGateManager.ModalRoute.AuthGate &&
                _lastAppliedGlobalModalRoute != AuthGateManager.ModalRoute.AuthGate;

            if (route == AuthGateManager.ModalRoute.None)
            {
                // Clearing the host's content and collapsing it both happen here.
                // _isGlobalModalActive going false is what lets NavigationButton_Click accept
                // clicks again.
                GlobalModalHostControl.ClearModal();
                GlobalModalHostControl.Visibility = Visibility.Collapsed;
                _isGlobalModalActive = false;
                _lastAppliedGlobalModalRoute = AuthGateManager.ModalRoute.None;
                RefreshNavigationLockState();
                return;
            }

            var content = BuildModalContentForRoute(route);
            // Dismissal is allowed only when the state says IsDismissLocked is false. A null state
            // never reaches this line, because the None route returns above.
            var isDismissible = state?.IsDismissLocked == false;

            // Auth gate only: when the gate is shown again, clear stale inline auth UI.
            if (routeChanged &&
                content is Views.OnboardingAccountPromptView reloadedAccountPromptView)
            {
                // The gate reuses one cached prompt view, so sign-in UI left over from the last
                // time the gate was shown would otherwise reappear.
                reloadedAccountPromptView.ResetTransientAuthUiState();
            }

            var onboardingState = _onboardingManager.CurrentState;
            // The auth gate, the upgrade message and every onboarding step except the user
            // agreement use the onboarding presentation. The user agreement falls to ShowModal,
            // whose title is the empty string from GetOnboardingModalTitle.
            if (route == AuthGateManager.ModalRoute.AuthGate ||
                route == AuthGateManager.ModalRoute.UpgradeMessage ||
                (route == AuthGateManager.ModalRoute.Onboarding &&
                 onboardingState != OnboardingState.ShowingUserAgreement))
            {
                // The onboarding presentation ignores route titles, so GetModalTitleForRoute is
                // used only for the other branch.
                GlobalModalHostControl.ShowOnboarding(content, isDismissible);
            }
            else
            {
                var modalTitle = GetModalTitleForRoute(route);
                GlobalModalHostControl.ShowModal(content, modalTitle, isDismissible);
            }

            // The host is made visible and the flag set only after content is placed.
            // RefreshNavigationLockState then reads the new flag to lock the navigation panel.
            GlobalModalHostControl.Visibility = Visibility.Visible;
            _isGlobalModalActive = true;
            _lastAppliedGlobalModalRoute = route;
            RefreshNavigationLockState();
        }

        private UIElement BuildModalContentForRoute(AuthGateManager.ModalRoute route)
        {
            return route switch
            {
                AuthGateManager.ModalRoute.AuthGate => BuildAuthenticationGateContent(),
                AuthGateManager.ModalRoute.UpgradeMessage => new Views.UpgradeMessageView(),
                AuthGateManager.ModalRoute.Onboarding => BuildOnboardingContent(),
                _ => BuildOnboardingContent()
            };
        }

        private UIElement BuildOnboardingContent()
        {
            switch (_onboardingManager.CurrentState)
            {
                case OnboardingState.ShowingWelcome:
                    return new Views.OnboardingWelcomeView();
                case OnboardingState.ShowingFeatureTour:
                    return new Views.OnboardingFeatureTourView();
                case OnboardingState.ShowingAccountPrompt:
                    // Onboarding's account prompt is a fresh instance each time, separate from the
                    // cached auth-gate one.
                    return new Views.OnboardingAccountPromptView
                    {
                        IsAuthenticationGateMode = false
                    };
                case OnboardingState.ShowingUserAgreement:
                    // The user agreement view is created once and reused, so its content survives
                    // moving back and forth between onboarding steps. IsReadOnly is forced back to
                    // false on every build.
                    if (_onboardingUserAgreementView == null)
                    {
                        _onboardingUserAgreementView = new Views.OnboardingUserAgreementView();
                    }

                    _onboardingUserAgreementView.IsReadOnly = false;
                    return _onboardingUserAgreementView;
                case OnboardingState.ShowingMenuTooltip:
                    return new Views.OnboardingMenuTooltipView();
                default:
                    // Any unlisted onboarding state shows placeholder text instead of failing.
                    return new TextBlock
                    {
                        Text = "Preparing onboarding...",
                        FontSize = 14,
                        Foreground = new SolidColorBrush(Color.FromArgb(255, 90, 90, 90))
                    };
            }
        }

        private UIElement BuildAuthenticationGateContent()
        {
            // One prompt instance serves every auth-gate showing. Gate mode is reasserted each
            // time because the same type is also built in onboarding mode.
            if (_authGateAccountPromptView == null)
            {
                _authGateAccountPromptView = new Views.OnboardingAccountPromptView
                {
                    IsAuthenticationGateMode = true
                };
            }
            else
            {
                _authGateAccountPromptView.IsAuthenticationGateMode = true;
            }

            return _authGateAccountPromptView;
        }

        private string GetModalTitleForRoute(AuthGateManager.ModalRoute route)
        {
            return route switch
            {
                AuthGateManager.ModalRoute.Onboarding => GetOnboardingModalTitle(),
                AuthGateManager.ModalRoute.AuthGate => "Sign In Required",
                AuthGateManager.ModalRoute.UpgradeMessage => "Unlock Full Access",
                _ => "Modal"
            };
        }

        private string GetOnboardingModalTitle()
        {
            switch (_onboardingManager.CurrentState)
            {
                case OnboardingState.ShowingWelcome:
                    return "Welcome";
                case OnboardingState.ShowingFeatureTour:
                    return "Feature Tour";
                case OnboardingState.ShowingAccountPrompt:
                    return "Account Required";
                case OnboardingState.ShowingUserAgreement:
                    // The user agreement is shown in a modal with no title.
                    return string.Empty;
                case OnboardingState.ShowingMenuTooltip:
                    return "Navigation Tip";
                default:
                    return "Onboarding";
            }
        }

        private void SetNavigationLockForGlobalOverlay(bool shouldLock)
        {
            if (NavigationPanelRoot == null)
            {
                return;
            }

            // Locking disables hit testing and dims the panel to 0.6 opacity. The panel stays
            // visible.
            NavigationPanelRoot.IsHitTestVisible = !shouldLock;
            NavigationPanelRoot.Opacity = shouldLock ? 0.6 : 1.0;
        }

        private void RefreshNavigationLockState()
        {
            // The navigation panel stays locked while any one of these is up: a global modal, the
            // global popup overlay, or either popup card.
            var shouldLock = _isGlobalModalActive
                || IsElementVisible(GlobalPopupOverlay)
                || IsElementVisible(AccountPopupOverlay)
                || IsElementVisible(HelpSupportPopupOverlay);
            SetNavigationLockForGlobalOverlay(shouldLock);
        }

        private static bool IsElementVisible(UIElement? element)
        {
            return element?.Visibility == Visibility.Visible;
        }

        private void GlobalModalHostControl_DismissRequested()
        {
            // Only dismisses when not locked (checked by the modal state)
            _authGateManager.Dismiss();
        }
        /// <summary>
        /// Handles dynamic resizing enabled/disabled changes
        /// </summary>
        private void OnWindowRestrictionsChanged(bool allowResizing)
        {
            // Update window sizing based on new resizing capability
            WindowSizeHelper.UpdateResizingCapability(this);
        }

        /// <summary>
        /// Handles window size changes for responsive lesson layouts
        /// </summary>
        private void OnWindowSizeChanged(object sender, Microsoft.UI.Xaml.WindowSizeChangedEventArgs e)
        {
            // Invalidate markup width cache — width for constrained images has changed
            MarkupParser.InvalidateContentWidthCache();

            // Refresh lesson content if lesson view is currently visible to recalculate title dimensions
            if (LessonView.Visibility == Visibility.Visible)
            {
                // Resize invalidates cached widths for constrained images before re-layout.
                LessonView.RefreshContentForResize();
            }
        }

        /// <summary>
        /// Handles window activation changes for responsive lesson layouts
        /// </summary>
        private void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
        {
            // Skip while the app is shutting down.
            if (App.IsShuttingDown) return;
            // Refresh lesson layout on any activation change so the window header can redraw on resume.
            MarkupParser.InvalidateContentWidthCache();

            if (LessonView.Visibility == Visibility.Visible)
            {
                LessonView.RefreshContentForResize();
            }

            // Deactivation is reported as minimized. Code or pointer activation is reported as
            // restored, and other states send nothing.
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                _ = Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportAppMinimizedAsync();
            }
            else if (e.WindowActivationState == WindowActivationState.CodeActivated ||
                     e.WindowActivationState == WindowActivationState.PointerActivated)
            {
                _ = Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportAppRestoredAsync();
            }
        }
        /// <summary>
        /// Enables simulator mode for the window
        /// </summary>
        public void EnableSimulatorMode()
        {
            // Simulator mode is what enables the F11 full-screen toggle.
            WindowSizeHelper.SetSimulatorMode(this);
        }

        /// <summary>
        /// Disables simulator mode and restores normal window behavior
        /// </summary>
        public void DisableSimulatorMode()
        {
            WindowSizeHelper.RestoreNormalMode(this);
        }

        /// <summary>
        /// Remove-then-add keeps the handler attached exactly once if this is called again.
        /// </summary>
        private void AttachGlobalKeyboardShortcuts()
        {
            if (this.Content is FrameworkElement root)
            {
                // Prevent duplicate subscriptions if window content is recreated
                root.PreviewKeyDown -= MainWindowRoot_PreviewKeyDown;
                root.PreviewKeyDown += MainWindowRoot_PreviewKeyDown;
            }
        }

        private void DetachGlobalKeyboardShortcuts()
        {
            if (this.Content is FrameworkElement root)
            {
                root.PreviewKeyDown -= MainWindowRoot_PreviewKeyDown;
            }
        }

        /// <summary>
        /// Preview runs before child controls see the key, so F11 is caught anywhere in the window.
        /// </summary>
        private void MainWindowRoot_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            // Toggle full screen only in simulator mode; no-op in normal mode
            if (e.Key == Windows.System.VirtualKey.F11)
            {
                // F11 does nothing outside simulator mode and is left unhandled, so other controls
                // still receive it.
                if (!WindowRestrictions.Shared.IsSimulatorMode)
                {
                    return;
                }

                WindowSizeHelper.ToggleFullScreen(this);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Gets the WindowRestrictions instance for this window
        /// </summary>
        public WindowRestrictions GetWindowRestrictions()
        {
            // Every window shares one restrictions instance.
            return WindowRestrictions.Shared;
        }

        /// <summary>
        /// Clears all local progress data when the debug database-reset flag is set
        /// </summary>
        private async Task InitializeDebugModeAsync()
        {
            try
            {
                // When true, this clears every user's local progress on every launch.
                if (DEBUG_MODE_DELETE_DATABASE)
                {
                    // DEBUG: DELETE DATABASE ONLY IF NEW TABLES OR COLS ADDED
                    UserProgressService.Instance.ClearAllProgressData();
                }
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }
        
        /// <summary>
        /// Updates SyllabusView and LessonSelectionView when a LessonView fires onLessonCompleted.
        /// MainWindow is the only place that holds references to both views simultaneously, so it owns the fan-out.
        /// </summary>
        private void NotifyLessonCompleted(string lessonTitle, Services.Subject subject)
        {
            try
            {
                // The lesson-selection update is synchronous; the syllabus update runs without
                // being awaited.
                LessonSelectionView.ViewModel?.MarkLessonCompleted(lessonTitle, subject);
                // Not awaited; later failures are not caught here.
                SyllabusView.ViewModel?.MarkLessonCompletedAsync(lessonTitle, subject);
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }

        /// <summary>
        /// Creates simulated subtest data and questions for Full-ASTB demonstration purposes
        /// </summary>
        private async Task<(List<CompletedTestData> subtests, List<TestQuestion> questions)> CreateSimulatedFullASTBData(CompletedTestData mainTestData)
        {
            try
            {
                var subtests = new List<CompletedTestData>();
                var allQuestions = new List<TestQuestion>();
                
                // Create 4 simulated subtests
                var testSubtypes = new[]
                {
                    (TestSubject.MathKnowledgeSkills, "Math Skills Test", 75),
                    (TestSubject.ReadingComprehension, "Reading Comprehension Test", 27), 
                    (TestSubject.MechanicalComprehension, "Mechanical Comprehension Test", 25),
                    (TestSubject.AviationNauticalInformation, "Aviation & Nautical Information Test", 30)
                };
                
                var questionIdCounter = 1;
                
                foreach (var (subject, testName, questionsCount) in testSubtypes)
                {
                    var subtest = new CompletedTestData
                    {
                        TestUUID = mainTestData.TestUUID,
                        Subject = subject,
                        DateTaken = mainTestData.DateTaken,
                        IsFullASTB = false, // These are individual subtests
                        IsMathTest = subject == TestSubject.MathKnowledgeSkills,
                        IsReadingTest = subject == TestSubject.ReadingComprehension,
                        IsMechanicalComp = subject == TestSubject.MechanicalComprehension,
                        IsAviationNautical = subject == TestSubject.AviationNauticalInformation,
                        
                        // Realistic score simulation (subtest contributes proportionally to main test)
                        QuestionsAnswered = questionsCount,
                        QuestionsCorrect = (mainTestData.EasyQuestionsCorrect / 4) + (mainTestData.ModerateQuestionsCorrect / 4),
                        TimeUsed = mainTestData.TimeUsed / 4,
                        EasyQuestionsCorrect = mainTestData.EasyQuestionsCorrect / 4,
                        EasyQuestionsIncorrect = mainTestData.EasyQuestionsIncorrect / 4,
                        ModerateQuestionsCorrect = mainTestData.ModerateQuestionsCorrect / 4,
                        ModerateQuestionsIncorrect = mainTestData.ModerateQuestionsIncorrect / 4,
                        HardQuestionsCorrect = mainTestData.HardQuestionsCorrect / 4,
                        HardQuestionsIncorrect = mainTestData.HardQuestionsIncorrect / 4,
                        VeryHardQuestionsCorrect = mainTestData.VeryHardQuestionsCorrect / 4,
                        VeryHardQuestionsIncorrect = mainTestData.VeryHardQuestionsIncorrect / 4
                    };
                    
                    subtests.Add(subtest);
                    
                    // Create proportional number of questions per subtest
                    var subtestQuestionCount = System.Math.Min(questionsCount, 20); // Cap at 20 per subtest for simulation
                    
                    // Create simulated questions for this subtest with balanced difficulty distribution
                    for (int i = 0; i < subtestQuestionCount; i++)
                    {
                        // Distribute evenly across difficulty levels
                        var difficulty = (QuestionDifficulty)(i < 5 ? 0 : i < 10 ? 1 : i < 15 ? 2 : 3); // Easy, Moderate, Hard, VeryHard
                        var question = new TestQuestion
                        {
                            QuestionText = $"Sample {testName} question {i + 1} - This is a {difficulty} level question for demonstration purposes.",
                            Answers = new List<string> { "Option A", "Option B", "Option C", "Option D" },
                            CorrectAnswer = CorrectAnswer.AnswerA,
                            Difficulty = difficulty,
                            Subject = new List<TestSubject> { subject },
                            Explanation = $"This is the explanation for sample question {i + 1}.",
                            Source = QuestionSource.Standard,
                            RelatedProduct = new List<ProductTests> { ProductTests.ASTB }
                        };
                        // The counter runs across all subtests, so the ids sample_1 through
                        // sample_80 stay unique.
                        question.TestQuestionID = $"sample_{questionIdCounter++}";
                        allQuestions.Add(question);
                    }
                }
                
                return (subtests, allQuestions);
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
                // On failure the caller gets empty lists and falls back to the direct review.
                return (new List<CompletedTestData>(), new List<TestQuestion>());
            }
        }
        
        /// <summary>
        /// Navigates directly to a Full ASTB review without subtests
        /// </summary>
        private async Task NavigateToDirectFullASTBReview(CompletedTestData testData)
        {
            try
            {
                var sampleQuestions = new List<TestQuestion>();
                
                // Create 20 sample questions - 5 per difficulty level
                for (int i = 1; i <= 20; i++)
                {
                    // The loop runs from 1 to 20, so 1–5 are easy, 6–10 moderate, 11–15 hard and
                    // 16–20 very hard.
                    var difficulty = (QuestionDifficulty)(i <= 5 ? 0 : i <= 10 ? 1 : i <= 15 ? 2 : 3); // Easy, Moderate, Hard, VeryHard
                    var question = new TestQuestion
                    {
                        QuestionText = $"Sample Full ASTB question {i} - This question demonstrates the {difficulty} difficulty level.",
                        Answers = new List<string> { "Sample Answer A", "Sample Answer B", "Sample Answer C", "Sample Answer D" },
                        CorrectAnswer = CorrectAnswer.AnswerA,
                        Difficulty = difficulty,
                        Subject = new List<TestSubject> { TestSubject.FullASTB },
                        Explanation = $"Explanation for sample Full ASTB question {i}.",
                        Source = QuestionSource.Standard,
                        RelatedProduct = new List<ProductTests> { ProductTests.ASTB }
                    };
                    question.TestQuestionID = $"sample_direct_{i}";
                    sampleQuestions.Add(question);
                }

                // Hide progress view and show Tests view
                UserProgressView.Visibility = Visibility.Collapsed;
                TestsView.ResetToSelection();
                TestsView.Visibility = Visibility.Visible;
                ViewModel.HideNavigationBar();

                // Push a back-capable review navigation entry into TestsView.
                TestsView.NavigateToTestReviewFromUserProgress(testData, sampleQuestions, NavigateBackToUserProgress);
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
                // On failure the Progress page is restored with its navigation bar.
                UserProgressView.Visibility = Visibility.Visible;
                ViewModel.ShowNavigationBar();
            }
        }

        /// <summary>
        /// Shows a popup in the global popup overlay
        /// </summary>
        public void ShowGlobalPopup(UIElement popupContent)
        {
            if (GlobalPopupHost != null && popupContent != null)
            {
                // Only one content popup is hosted at a time; showing another replaces it.
                GlobalPopupHost.Children.Clear();
                GlobalPopupHost.Children.Add(popupContent);

                // Center and fill the root overlay bounds so popup backdrop covers the window
                // and centers consistently regardless of window size.
                if (popupContent is FrameworkElement popupFrameworkElement)
                {
                    // The popup is stretched and sized to the overlay so its own backdrop covers
                    // the whole window.
                    popupFrameworkElement.HorizontalAlignment = HorizontalAlignment.Stretch;
                    popupFrameworkElement.VerticalAlignment = VerticalAlignment.Stretch;
                    AttachGlobalPopupSizeSync(popupFrameworkElement);
                }

                RefreshGlobalPopupOverlayState();
            }
        }

        private void RefreshGlobalPopupOverlayState()
        {
            if (GlobalPopupOverlay == null)
            {
                return;
            }

            // The overlay stays up while either a content popup or the update prompt is present.
            // Hiding one keeps it visible for the other.
            bool hasContentPopup = GlobalPopupHost != null && GlobalPopupHost.Children.Count > 0;
            bool hasAppUpdatePopup = AppUpdateNotification != null &&
                AppUpdateNotification.Visibility == Visibility.Visible;
            GlobalPopupOverlay.Visibility = ShouldShowGlobalOverlay(
                hasContentPopup,
                hasAppUpdatePopup)
                ? Visibility.Visible
                : Visibility.Collapsed;
            RefreshNavigationLockState();
        }

        /// <summary>
        /// Each call adds one SizeChanged handler, removed only when that popup unloads.
        /// </summary>
        private void AttachGlobalPopupSizeSync(FrameworkElement popupRoot)
        {
            if (GlobalPopupOverlay == null || popupRoot == null)
            {
                return;
            }

            void SyncPopupRootSize()
            {
                var width = GlobalPopupOverlay.ActualWidth;
                var height = GlobalPopupOverlay.ActualHeight;

                // Fallback to window content bounds if the overlay hasn't reported yet.
                if (width <= 0 || height <= 0)
                {
                    if (this.Content is FrameworkElement rootElement)
                    {
                        width = rootElement.ActualWidth;
                        height = rootElement.ActualHeight;
                    }
                }

                if (width > 0 && height > 0)
                {
                    popupRoot.Width = width;
                    popupRoot.Height = height;
                }
            }

            SyncPopupRootSize();

            void OnOverlaySizeChanged(object? sender, SizeChangedEventArgs e) => SyncPopupRootSize();
            // The popup follows later window resizes through the overlay's SizeChanged.
            GlobalPopupOverlay.SizeChanged += OnOverlaySizeChanged;

            // The size is synced again on Loaded, since the first sync may run before layout.
            popupRoot.Loaded += (_, __) => SyncPopupRootSize();
            // The size handler is detached when the popup leaves the tree, so replaced popups stop
            // being resized.
            popupRoot.Unloaded += (_, __) => GlobalPopupOverlay.SizeChanged -= OnOverlaySizeChanged;
        }

        /// <summary>
        /// Either a content popup or the app update prompt shows the global overlay.
        /// </summary>
        internal static bool ShouldShowGlobalOverlay(bool contentPopupPresent, bool appUpdatePresent)
        {
            // Either source alone is enough to show the overlay.
            return contentPopupPresent || appUpdatePresent;
        }

        /// <summary>The update prompt shares the global overlay with content popups, so it is deferred
        /// while a content popup is on screen or a content download is running.</summary>
        internal static bool ShouldDeferAppUpdatePrompt(bool contentPopupOnScreen, bool contentDownloadRunning)
        {
            // Either condition alone defers the prompt.
            return contentPopupOnScreen || contentDownloadRunning;
        }

        /// <summary>
        /// Hides the global popup
        /// </summary>
        public void HideGlobalPopup()
        {
            if (GlobalPopupHost != null)
            {
                GlobalPopupHost.Children.Clear();
                RefreshGlobalPopupOverlayState();
            }
        }

        /// <summary>
        /// Checks app version and shows update notification if needed
        /// </summary>
        /// <param name="delayMs">Delay before showing notification (0 for immediate)</param>
        public async Task CheckAndShowAppUpdateNotificationAsync(int delayMs = 0)
        {
            try
            {
                if (delayMs > 0)
                {
                    // A delay, when given, runs before the onboarding check, so the check sees the
                    // state at that later moment.
                    await Task.Delay(delayMs);
                }

                // Do not show the update prompt until onboarding is completed.
                if (_onboardingManager.CurrentState != OnboardingState.Completed)
                {
                    return;
                }

                // The check itself decides whether a network query is due; the displayable info is
                // then null when the version is dismissed or a reminder is active.
                await AppUpdateManager.Instance.CheckForUpdateIfNeededAsync();

                // Get displayable update info (null if dismissed/reminder active)
                var updateInfo = AppUpdateManager.Instance.GetDisplayableUpdateInfo();
                if (updateInfo != null)
                {
                    // Defer (not suppress) while a content popup or content download is active;
                    // the notification is not marked shown in that case.
                    var contentPopupOnScreen = GlobalPopupHost != null && GlobalPopupHost.Children.Count > 0;
                    // A content download running also defers the prompt.
                    var contentDownloadRunning = DownloadProgressTracker.Instance.IsDownloadActive;
                    // A deferred prompt is not marked shown, so a later check can still display
                    // it.
                    if (ShouldDeferAppUpdatePrompt(contentPopupOnScreen, contentDownloadRunning))
                    {
                        return;
                    }

                    // Remember what THIS popup is because Dismissed can fire after the singleton result
                    // changed; recording the wrong target would dismiss a newer unseen version.
                    _displayedAppUpdateInfo = updateInfo;

                    // Show the notification only if nothing went wrong showing it
                    if (!AppUpdateNotification.Show(updateInfo))
                    {
                        return;
                    }

                    // The prompt is made visible before the overlay refresh so the overlay sees
                    // it.
                    AppUpdateNotification.Visibility = Visibility.Visible;
                    RefreshGlobalPopupOverlayState();
                    // Mark as shown only once the user actually sees it
                    AppUpdateManager.Instance.MarkNotificationShown(updateInfo.LatestVersion);

                    // Track analytics (only after the notification successfully shows)
                    TelemetryService.Instance.TrackEvent("AppUpdatePromptShown", new Dictionary<string, string>
                    {
                        { "CurrentVersion", updateInfo.CurrentVersion },
                        { "LatestVersion", updateInfo.LatestVersion }
                    });

                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "update_prompt_shown",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "current_version", updateInfo.CurrentVersion ?? "unknown" },
                            { "target_version", updateInfo.LatestVersion ?? "unknown" },
                            { "provenance", AnalyticsProvenanceKey(InstallProvenanceService.Current) }
                        });
                }
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }

        private static string AnalyticsProvenanceKey(InstallProvenance provenance)
        {
            switch (provenance)
            {
                // These keys are the analytics values; anything unlisted reports "unknown".
                case InstallProvenance.Enrolled: return "enrolled";
                case InstallProvenance.BareMsix: return "bare_msix";
                case InstallProvenance.Unpackaged: return "unpackaged";
                default: return "unknown";
            }
        }
        
        /// <summary>
        /// Handles download request from update notification
        /// </summary>
        private void AppUpdateNotification_DownloadRequested(object? sender, string downloadUrl)
        {
            try
            {
                // Hide notification
                AppUpdateNotification.Visibility = Visibility.Collapsed;
                // The prompt is hidden before the version is recorded, so the overlay closes even
                // if recording fails.
                RefreshGlobalPopupOverlayState();

                // Record the displayed version as handled
                AppUpdateManager.Instance.MarkVersionDismissed(_displayedAppUpdateInfo?.LatestVersion);
                TelemetryService.Instance.TrackEvent("AppUpdateDownloadClicked", new Dictionary<string, string>
                {
                    { "CurrentVersion", _displayedAppUpdateInfo?.CurrentVersion ?? "unknown" },
                    { "LatestVersion", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" }
                });

                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "update_prompt_choice",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "choice", "download" },
                        { "target_version", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" }
                    });
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }
        
        /// <summary>
        /// Handles dismissal from update notification
        /// </summary>
        private void AppUpdateNotification_Dismissed(object? sender, EventArgs e)
        {
            try
            {
                // Hide notification
                AppUpdateNotification.Visibility = Visibility.Collapsed;
                // Hiding the prompt refreshes the overlay, which stays up if a content popup is
                // still present.
                RefreshGlobalPopupOverlayState();

                // Record dismissal and identify affected version
                AppUpdateManager.Instance.MarkVersionDismissed(_displayedAppUpdateInfo?.LatestVersion);
                TelemetryService.Instance.TrackEvent("AppUpdatePromptDismissed", new Dictionary<string, string>
                {
                    { "LatestVersion", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" },
                    { "Mode", "close" }
                });

                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "update_prompt_choice",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "choice", "close" },
                        { "target_version", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" }
                    });
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }

        /// <summary>
        /// Handles remind-later from update notification reminder screen.
        /// </summary>
        private void AppUpdateNotification_RemindLaterRequested(object? sender, EventArgs e)
        {
            try
            {
                // Hide notification - reminder timestamp was already recorded inside the control
                AppUpdateNotification.Visibility = Visibility.Collapsed;
                RefreshGlobalPopupOverlayState();

                // Track analytics
                TelemetryService.Instance.TrackEvent("AppUpdatePromptDismissed", new Dictionary<string, string>
                {
                    { "LatestVersion", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" },
                    { "Mode", "remindLater" }
                });

                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "update_prompt_choice",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "choice", "remind_later" },
                        { "target_version", _displayedAppUpdateInfo?.LatestVersion ?? "unknown" }
                    });
            }
            catch (Exception ex)
            {
                _ = ex; // Ignore
            }
        }
    }
}
