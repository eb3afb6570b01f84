using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;

using QuadeLia.Services;
using QuadeLia.Services.Analytics;
using QuadeLia.Models;
using QuadeLia.ViewModels;
using QuadeLia.WindowsAPI;
using FullTestSession = QuadeLia.Services.FullTestSession;


namespace QuadeLia.Views;

/// <summary>
/// A view that contains instructions for tests available in the Home section.
/// </summary>
public sealed partial class TestsView : UserControl
{

    private TestSelectionView _testSelectionView;
    private SecondaryTestSelectionView _secondaryTestSelectionView;
    public TestsViewModel ViewModel { get; private set; }

    private SecondaryTestSelectionViewModel _secondaryTestSelectionViewModel;
    private TestInstructionView _testInstructionView;
    private StandardTestView _standardTestView;
    private TestReviewView _testReviewView;
    private LessonReviewExplanationView _explanationView;
    private FullASTBTransitionView _fullASTBTransitionView;
    private FullASTBInstructionView _fullASTBInstructionView;
    private UAVSimulatorView _uavSimulatorView;
    private TISimulatorView _tiSimulatorView;
    private DLTSimulatorView _dltSimulatorView;
    private RCSimulatorView _rcSimulatorView;
    private ACTSimulatorView _actSimulatorView;
    private bool _isShowingUAVSimulator = false;
    private bool _isShowingTISimulator = false;
    private bool _isShowingDLTSimulator = false;
    private bool _isShowingRCSimulator = false;
    private bool _isShowingACTSimulator = false;
    private bool _isInSecondaryTestSelection = false;
    private bool _isShowingTestInstructions = false;
    private bool _isShowingStandardTest = false;
    private bool _isShowingTestReview = false;
    private bool _isShowingExplanationView = false;
    private bool _isShowingFullASTBTransition = false;
    private bool _isShowingFullASTBOverview = false;
    private bool _isInFullASTBMode = false;
    private FullRunKind _fullRunKind;
    private string _fullRunPresetKey = "acad";
    private bool _fullAstbScopePromptInFlight;
    private FullRunSimulatorContext? _fullRunSimulator;
    private bool _fullRunResumedFromUserProgress;
    private Action? _userProgressBackCallback;
    private bool _isPreparingFullRunReview;
    public event EventHandler? ReturnToUserProgressRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="TestsView"/> class.
    /// </summary>
    public TestsView()
    {
        this.InitializeComponent();
        
        // Subscribe to entitlement changes to refresh lock state UI immediately
        EntitlementService.Instance.EntitlementChanged += EntitlementService_EntitlementChanged;
        
        // Unsubscribe when view is unloaded
        this.Unloaded += TestsView_Unloaded;
    }
    
    private void TestsView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Clean up event subscription
        EntitlementService.Instance.EntitlementChanged -= EntitlementService_EntitlementChanged;
    }
    
    /// <summary>
    /// Handles entitlement changes and refreshes lock state UI immediately
    /// </summary>
    private void EntitlementService_EntitlementChanged()
    {
        // Dispatch to UI thread
        if (DispatcherQueue != null)
        {
            // Entitlement events may arrive off the UI thread, so the refresh is marshalled
            // through the dispatcher.
            DispatcherQueue.TryEnqueue(() =>
            {
                // Refresh lock state for test selection views
                ViewModel?.TestSelectionViewModel?.RefreshLockState();
                _secondaryTestSelectionViewModel?.RefreshLockState();
            });
        }
        else
        {
            // Fallback: try to update directly (may throw if not on UI thread)
            ViewModel?.TestSelectionViewModel?.RefreshLockState();
            _secondaryTestSelectionViewModel?.RefreshLockState();
        }
    }

    public void SetMainViewModel(MainViewModel mainViewModel)
    {
        ViewModel = new TestsViewModel(mainViewModel);
        DataContext = ViewModel;

        // Initialize the test selection view with the test selection view model
        _testSelectionView = new TestSelectionView(ViewModel.TestSelectionViewModel);
        // Refresh lock state for test selection buttons
        ViewModel.TestSelectionViewModel.RefreshLockState();

        // The Full-Length button opens the scope confirm sheet instead of starting a run immediately.
        ViewModel.FullAstbScopeRequested -= OnFullAstbScopeRequested;
        // Remove before adding so that calling SetMainViewModel again does not attach the handler
        // twice.
        ViewModel.FullAstbScopeRequested += OnFullAstbScopeRequested;

        // Initialize the test instruction view
        _testInstructionView = new TestInstructionView();
        _testInstructionView.NavigateToStandardTestRequested += OnNavigateToStandardTest;

        // Initialize the Full ASTB instruction view
        _fullASTBInstructionView = new FullASTBInstructionView();
        _fullASTBInstructionView.ContinueRequested += OnContinueFromFullASTBOverview;

        // Initialize the standard test view
        _standardTestView = new StandardTestView();
        _standardTestView.NavigateBackRequested += OnNavigateBackFromStandardTest;
        _standardTestView.NavigateToTestReviewRequested += OnNavigateToTestReview;
        _standardTestView.NavigateToFullASTBTransitionRequested += OnNavigateToFullASTBTransition;

        // Initialize the test review view
        _testReviewView = new TestReviewView();
        _testReviewView.NavigateBackRequested += OnNavigateBackFromTestReview;
        _testReviewView.NavigateToExplanationRequested += OnNavigateToExplanationFromTestReview;

        // Initialize the secondary test selection view model (Second Test grid)
        _secondaryTestSelectionViewModel = new SecondaryTestSelectionViewModel(
            onPbmTestSelected: (index) =>
            {
                // Indices follow the secondary grid's order: DLT, UAV, TI, RC, ACT. Any other
                // value is ignored.
                switch (index)
                {
                    case 0:
                        NavigateToDLTSimulator();
                        break;
                    case 1:
                        NavigateToUAVSimulator();
                        break;
                    case 2:
                        NavigateToTISimulator();
                        break;
                    case 3:
                        NavigateToRCSimulator();
                        break;
                    case 4:
                        NavigateToACTSimulator();
                        break;
                }
            },
            onBackRequested: () =>
            {
                // Reset selection using the same logic as TestsViewModel
                ViewModel.ClearSelectedTestCommand.Execute(null);
            }
        );

        _secondaryTestSelectionView = new SecondaryTestSelectionView(_secondaryTestSelectionViewModel);
        // Refresh lock state for secondary test selection buttons
        _secondaryTestSelectionViewModel.RefreshLockState();

        // Set up the binding for the ContentControl
        ContentPresenter.SetBinding(ContentControl.ContentProperty, new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath("SelectedTestIndex"),
            Converter = new SelectedTestIndexToViewConverter(this)
        });
    }

    /// <summary>
    /// Resets the view back to the test selection grid (used when navigating back from Home)
    /// </summary>
    public void ResetToSelection()
    {
        try
        {
            // Reset the navigation state
            _isShowingUAVSimulator = false;
            _isShowingTISimulator = false;
            _isShowingDLTSimulator = false;
            _isShowingRCSimulator = false;
            _isShowingACTSimulator = false;
            _isInSecondaryTestSelection = false;
            _isShowingTestInstructions = false;
            _isShowingStandardTest = false;
            _isShowingTestReview = false;
            _isShowingExplanationView = false;
            _isShowingFullASTBTransition = false;
            _isShowingFullASTBOverview = false;
            _fullRunResumedFromUserProgress = false;

            // Exiting a full run while a simulator leg is open must hand its lock back.
            if (_fullRunSimulator != null)
            {
                FullRunSimulatorLocks.Restore(_fullRunSimulator.Code);
                _fullRunSimulator = null;
                RestoreNormalRunWindow();
            }

            // Drop loaded simulator views with the run instead of keeping them cached.
            ReleaseFullRunSimulatorViews();
            
            // Reset Full ASTB mode if active
            if (_isInFullASTBMode)
            {
                FullASTBManager.Instance.Reset();
            }

            // Detach any full-run host held for this session.
            FullRunHost.Shared.Detach();

            _isInFullASTBMode = false;
            
            // Set to null to trigger the converter to show test selection
            // The converter will handle resetting _isInSecondaryTestSelection, _isShowingTestInstructions, and _isShowingStandardTest flags
            if (ViewModel != null)
            {
                ViewModel.SelectedTestIndex = null;
            }
        }
        catch (Exception)
        {
            // Error handling without logging
        }
    }

    /// <summary>
    /// Resumes a full run at its current step.  Restores the plan cursor from <paramref name="completedPlanCodes"/>,
    /// resets the engine onto the resumed session, then lands on the current step (instructions or a simulator leg).
    /// </summary>
    public void ResumeFullRun(FullRunKind kind, string sessionId, IReadOnlyList<string> completedPlanCodes,
        string? presetKey = null)
    {
        try
        {
            // Any host attached to a different run is dropped before the engine is moved onto this
            // session.
            FullRunHost.Shared.DetachIfOtherRun(sessionId);

            _fullRunKind = kind;
            // A blank preset falls back to "oar" for OAR runs and "acad" otherwise.
            _fullRunPresetKey = string.IsNullOrWhiteSpace(presetKey)
                ? (kind == FullRunKind.AcademicOAR ? "oar" : "acad")
                : presetKey!;

            FullASTBManager.Instance.ResumeRun(sessionId, kind, completedPlanCodes, _fullRunPresetKey);

            _fullRunResumedFromUserProgress = true;
            _isInFullASTBMode = true;
            _isShowingFullASTBOverview = false;
            _isShowingFullASTBTransition = false;
            _isShowingStandardTest = false;
            _isShowingTestReview = false;
            _isShowingExplanationView = false;
            _isInSecondaryTestSelection = false;

            string? currentPlanCode = FullASTBManager.Instance.CurrentPlanCode;
            // A resume can land directly on a simulator leg. In that case the instruction screen
            // is skipped entirely.
            if (currentPlanCode != null && AstbRunPlanLoader.IsSimulatorCode(currentPlanCode))
            {
                _isShowingTestInstructions = false;
                OpenFullRunSimulatorLeg(currentPlanCode);
                return;
            }

            _isShowingTestInstructions = true;
            int initialTestIndex = (int)FullASTBManager.Instance.CurrentComponent;
            _testInstructionView.Initialize(initialTestIndex);

            // The full-run selection maps OAR=5/ASTB=6.  Set -1 first to force the converter to re-evaluate,
            // then set the real index.
            int fullSelectionIndex = kind == FullRunKind.AcademicOAR ? 5 : 6;
            // Setting -1 before the real index makes sure the binding sees a change even when the
            // index is already 5 or 6. With no screen flag set, -1 itself renders nothing.
            ViewModel.SelectedTestIndex = -1;
            ViewModel.SelectedTestIndex = fullSelectionIndex;
        }
        catch (Exception)
        {
            // Error handling without logging
        }
    }

    private void OnNavigateToExplanationFromTestReview(object? sender, TestQuestion testQuestion)
    {
        if (testQuestion == null)
            return;
            
        // Create the ExplanationView with custom back navigation to return to TestReviewView
        _explanationView = LessonReviewExplanationView.CreateExplanationViewWithContext("TestReviewView", () =>
        {
            // Return to TestReviewView mode
            _isShowingExplanationView = false;
            _isShowingTestReview = true;
            // Bindings only fire when the value changes, so setting null and then the old index
            // forces the converter to run again and read the flags just set.
            var currentIndex = ViewModel.SelectedTestIndex;
            ViewModel.SelectedTestIndex = null;
            ViewModel.SelectedTestIndex = currentIndex;
        });
        
        // Set the question data for the explanation view
        // Preserve font size by passing current text size factor
        var currentTextSizeFactor = GetCurrentTextScaleFactor();
        // Without a report context from the review view, the question is labelled with zero
        // positions and the math subject.
        var context = _testReviewView?.GetQuestionReportContext(testQuestion)
                      ?? (0, 0, TestSubject.MathKnowledgeSkills);
        _explanationView.SetTestQuestionExplanationData(
            testQuestion,
            currentTextSizeFactor,
            context.Item1,
            context.Item2,
            context.Item3);
        
        // Set flags for explanation view mode
        _isShowingExplanationView = true;
        _isShowingTestReview = false;
        
        // Trigger UI update
        var currentSelectedIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentSelectedIndex;
    }

    /// <summary>
    /// Display Test Review View from completed test in user progress screen
    /// </summary>
    /// <param name="testData">CompletedTestData with complete test data loaded from database</param>
    /// <param name="testQuestions">Reconstructed questions with answers from database (may contain fallbacks)</param>
    /// <param name="onNavigateBack">Callback when back navigation is triggered</param>
    public void NavigateToTestReviewFromUserProgress(CompletedTestData testData, List<TestQuestion> testQuestions, Action onNavigateBack)
    {
        try
        {
            // The callback is stored in a field and cleared after it runs, so it fires at most
            // once per review.
            _userProgressBackCallback = onNavigateBack;

            // Initialize TestReviewView with completed test data
            _testReviewView.InitializeFromCompletedTestEnhanced(testData, testQuestions, () =>
            {
                _isShowingTestReview = false;
                _isShowingExplanationView = false;
                _userProgressBackCallback?.Invoke();
                _userProgressBackCallback = null;
            });
            
            // Set flags to show TestReviewView (following established patterns)
            _isShowingTestReview = true;
            _isShowingStandardTest = false;
            _isShowingTestInstructions = false;
            _isShowingExplanationView = false;
            

            // Ensure TestsView is visible
            this.Visibility = Visibility.Visible;
            
            // Force refresh using SelectedTestIndex (established pattern)
            var currentIndex = ViewModel.SelectedTestIndex;
            ViewModel.SelectedTestIndex = null;
            // Falls back to 0 when nothing is selected. The review flag outranks the index in the
            // converter, so 0 does not open instructions.
            ViewModel.SelectedTestIndex = currentIndex ?? 0;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Gets the current text scale factor from the text size slider or defaults to 1.0
    /// </summary>
    /// <returns>Text scale factor for maintaining consistent font sizing</returns>
    private double GetCurrentTextScaleFactor()
    {
        try
        {
            // Get the current slider value from the connected views text size
            double sliderValue = TextSizeSliderSyncService.Instance.ConnectedViewsTextSize;
            // Convert slider value (50-150) to scale factor (0.5-1.5)
            return Math.Clamp(sliderValue, 50, 150) / 100.0;
        }
        catch (Exception)
        {
            // Default scale factor when errors occur
            return 1.0;
        }
    }

    // UAV navigation methods
    private void NavigateToUAVSimulator()
    {
        // Every standalone simulator requires full access. Without it the attempt goes to the
        // locked-content route and nothing opens.
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        if (_uavSimulatorView == null)
        {
            _uavSimulatorView = new UAVSimulatorView(NavigateBackFromUAVSimulator, null);
        }
        _isShowingUAVSimulator = true;
        _isInSecondaryTestSelection = true;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void NavigateBackFromUAVSimulator()
    {
        _isShowingUAVSimulator = false;
        // Trigger the converter to update and show the secondary grid
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        // Falls back to 4, the secondary grid, when no index was selected, so leaving a simulator
        // lands back on that grid.
        ViewModel.SelectedTestIndex = currentIndex ?? 4; // Set to 4 to show secondary grid
    }

    // TI Simulator navigation methods
    private void NavigateToTISimulator()
    {
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        if (_tiSimulatorView == null)
        {
            _tiSimulatorView = new TISimulatorView(NavigateBackFromTISimulator, null);
        }
        _isShowingTISimulator = true;
        _isInSecondaryTestSelection = true;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void NavigateBackFromTISimulator()
    {
        _isShowingTISimulator = false;
        // Trigger the converter to update and show the secondary grid
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex ?? 4; // Set to 4 to show secondary grid
    }

    // DLT Simulator navigation methods
    private void NavigateToDLTSimulator()
    {
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        if (_dltSimulatorView == null)
        {
            _dltSimulatorView = new DLTSimulatorView(NavigateBackFromDLTSimulator, null);
        }
        _isShowingDLTSimulator = true;
        _isInSecondaryTestSelection = true;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void NavigateBackFromDLTSimulator()
    {
        _isShowingDLTSimulator = false;
        // Trigger the converter to update and show the secondary grid
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex ?? 4; // Set to 4 to show secondary grid
    }

    // RC Simulator navigation methods
    private void NavigateToRCSimulator()
    {
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        if (_rcSimulatorView == null)
        {
            _rcSimulatorView = new RCSimulatorView(NavigateBackFromRCSimulator, null);
        }
        _isShowingRCSimulator = true;
        _isInSecondaryTestSelection = true;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void NavigateBackFromRCSimulator()
    {
        _isShowingRCSimulator = false;
        // Trigger the converter to update and show the secondary grid
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex ?? 4; // Set to 4 to show secondary grid
    }

    // ACT Simulator navigation methods
    private void NavigateToACTSimulator()
    {
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            return;
        }

        if (_actSimulatorView == null)
        {
            _actSimulatorView = new ACTSimulatorView(NavigateBackFromACTSimulator, null);
        }
        _isShowingACTSimulator = true;
        _isInSecondaryTestSelection = true;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void NavigateBackFromACTSimulator()
    {
        _isShowingACTSimulator = false;
        // Trigger the converter to update and show the secondary grid
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex ?? 4; // Set to 4 to show secondary grid
    }

    // Test instructions navigation methods
    private void NavigateToTestInstructions(int testIndex)
    {
        _testInstructionView.Initialize(testIndex);
        _isShowingTestInstructions = true;
        _isInSecondaryTestSelection = false;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void OnFullAstbScopeRequested()
    {
        _ = PresentFullAstbScopeSheetAsync();
    }

    private XamlRoot? ResolveDialogXamlRoot()
    {
        if (XamlRoot != null) return XamlRoot;
        if (ContentPresenter?.XamlRoot != null) return ContentPresenter.XamlRoot;
        if (App.MainWindow?.Content is FrameworkElement root && root.XamlRoot != null) return root.XamlRoot;
        return null;
    }

    /// <summary>
    /// Shows the confirm sheet and only then starts a Full-length run.
    /// </summary>
    private async Task PresentFullAstbScopeSheetAsync()
    {
        // Prevents a second click from stacking another scope dialog while one is open. The flag
        // is reset in finally, even on cancel.
        if (_fullAstbScopePromptInFlight)
            return;
        _fullAstbScopePromptInFlight = true;
        try
        {
            XamlRoot? root = ResolveDialogXamlRoot();
            // With no XamlRoot the dialog cannot be shown, so the click does nothing.
            if (root == null) return;   // no window to host the sheet; leave the click inert

            string? chosen = await FullAstbScopeDialog.ShowAsync(root);
            // An empty or blank choice counts as declined, and no run state is touched.
            if (string.IsNullOrWhiteSpace(chosen)) return;   // declined: nothing opened, nothing started

            _fullRunPresetKey = chosen!;
            ShowFullRunOverview(FullRunKind.AcademicASTB, chosen!);
            // Force the converter to re-evaluate, then select the ASTB full-run index
            ViewModel.SelectedTestIndex = -1;
            ViewModel.SelectedTestIndex = 6;
        }
        finally
        {
            _fullAstbScopePromptInFlight = false;
        }
    }

    // Full (OAR) opens its overview directly; Full (ASTB) confirms its scope first, then lands here too.
    private void NavigateToFullOAROverview()
    {
        ShowFullRunOverview(FullRunKind.AcademicOAR, "oar");
    }

    // Show the full-run overview configured for the run just chosen, so Continue starts it.
    private void ShowFullRunOverview(FullRunKind kind, string presetKey)
    {
        _fullRunKind = kind;
        _fullRunPresetKey = presetKey;
        _fullASTBInstructionView.Initialize(kind, presetKey);
        _isShowingFullASTBOverview = true;
        _isShowingTestInstructions = false;
        _isInSecondaryTestSelection = false;
        _isInFullASTBMode = false;
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private void OnContinueFromFullASTBOverview(object? sender, EventArgs e)
    {
        _isShowingFullASTBOverview = false;
        NavigateToFullASTBInstructions();
    }

    private async void NavigateToFullASTBInstructions()
    {
        FullRunHost.Shared.Detach();

        // Mint the run's shared UUID and arm the engine before any persistence.
        string runId = FullASTBManager.Instance.StartFullRunSession(_fullRunKind, _fullRunPresetKey);
        if (FullRunHost.UsesRunRecord(_fullRunPresetKey))
        {
            // Write the run record immediately so the run can be resumed from Progress.
            bool started = await StartRunRecordWithRetryAsync(_fullRunKind, _fullRunPresetKey, runId);
            // If all start attempts fail, the learner is told and the engine is exited before any
            // screen flag changes, so the overview stays as it was.
            if (!started)
            {
                await ShowSaveFailureDialogAsync();
                FullASTBManager.Instance.Exit();
                _isInFullASTBMode = false;
                return;
            }
        }

        _isShowingFullASTBOverview = false;
        _isInFullASTBMode = true;
        _isShowingTestInstructions = true;
        _isInSecondaryTestSelection = false;

        // Configure the current leg: a simulator or the current academic section.
        string? planCode = FullASTBManager.Instance.CurrentPlanCode;
        if (planCode != null && AstbRunPlanLoader.IsSimulatorCode(planCode))
        {
            _isShowingTestInstructions = false;
            OpenFullRunSimulatorLeg(planCode);
            return;
        }

        int initialTestIndex = (int)FullASTBManager.Instance.CurrentComponent;
        _testInstructionView.Initialize(initialTestIndex);

        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private async void OnNavigateToStandardTest(object? sender, int testIndex)
    {
        var engine = FullASTBManager.Instance;

        // In a recorded full run, begin the academic leg on the run record before the test starts.
        if (engine.IsFullASTBActive && FullRunHost.UsesRunRecord(engine.PresetKey))
        {
            try
            {
                // The leg is begun on the run record only when attach succeeded and the current
                // step is academic. Any exception stops the test from opening.
                bool attached = await FullRunHost.Shared.AttachForLegAsync(engine.SharedUUID);
                
                string? startCode = engine.CurrentPlanCode;
                if (attached && startCode != null && AstbRunPlanLoader.IsAcademicCode(startCode))
                {
                    FullRunActiveLeg leg = await FullRunHost.Shared.BeginLegAsync(startCode, engine.SharedUUID);
                    engine.SetActiveAttempt(startCode, leg.AttemptId);
                }
            }
            catch (Exception ex)
            {
                _ = ex;
                await ShowSaveFailureDialogAsync();
                return;
            }
        }

        // Create the standard test view with the specified test index
        _standardTestView.Initialize(testIndex);

        // Show the standard test view
        _isShowingStandardTest = true;
        _isShowingTestInstructions = false;
        
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private async void OnNavigateBackFromStandardTest(object? sender, EventArgs e)
    {
        // Check if we should return to progress screen
        bool shouldReturnToProgress = _fullRunResumedFromUserProgress;
        
        // Clear the flag after reading it
        _fullRunResumedFromUserProgress = false;

        // Reset to test selection screen (not secondary test selection)
        _isShowingStandardTest = false;
        _isShowingTestReview = false;
        _isShowingTestInstructions = false;
        _isInSecondaryTestSelection = false;
        _isShowingUAVSimulator = false;
        _isShowingTISimulator = false;
        _isShowingDLTSimulator = false;
        _isShowingACTSimulator = false;
        _isShowingFullASTBTransition = false;
        _isShowingFullASTBOverview = false;
        
        // Exit Full ASTB mode
        if (_isInFullASTBMode)
        {
            if (FullRunHost.Shared.Current != null)
            {
                try
                {
                    await FullRunHost.Shared.ExitAsync();
                }
                catch (Exception ex)
                {
                    _ = ex;
                    await ShowSaveFailureDialogAsync();
                }
            }
            FullRunHost.Shared.Detach();
            FullASTBManager.Instance.Exit();
        }
        _isInFullASTBMode = false;
        
        // Always reset to show test selection screen
        ViewModel.SelectedTestIndex = null;
        
        // If we came from User Progress, notify parent to return to User Progress screen
        if (shouldReturnToProgress)
        {
            ReturnToUserProgressRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnNavigateToTestReview(object? sender, TestQuestionBankManager testQuestionBankManager)
    {
        if (testQuestionBankManager == null)
        {
            return;
        }

        // Save completed test to database
        _ = Task.Run(async () => await SaveCompletedTestToDatabase(testQuestionBankManager));

        // Initialize the TestReviewView with the completed test data
        _testReviewView.InitializeFromCompletedTest(testQuestionBankManager);

        // Show the TestReviewView
        _isShowingTestReview = true;
        _isShowingStandardTest = false;
        _isShowingTestInstructions = false;

        
        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private async void OnNavigateToFullASTBTransition(object? sender, (TestSubject completedComponent, TestQuestionBankManager testManager) transitionData)
    {
        var (completedComponent, testManager) = transitionData;

        var engine = FullASTBManager.Instance;
        var kind = engine.Kind;

        // Save the completed component first.  The plan index keeps a same-UUID rerun of the same academic
        // from overwriting its earlier result.
        int planIndex = engine.GetPlanIndexForAcademic(completedComponent);
        string planCode = FullRunPlan.Code(completedComponent);
        bool saved = await SaveFullRunComponentAsync(testManager, kind, engine.SharedUUID, planIndex, engine.PresetKey, planCode);
        // A failed save leaves the engine on the same component. Nothing is marked complete, and
        // the transition is not shown.
        if (!saved)
        {
            await ShowSaveFailureDialogAsync();
            return;
        }

        // Mark it complete and step the cursor to the next plan step (academic or simulator).
        engine.CompleteCurrentComponent(completedComponent, testManager);

        string? nextPlanCode = engine.CurrentPlanCode;
        if (nextPlanCode == null)
        {
            await ShowFullRunReviewAsync(kind, engine, testManager);
            return;
        }

        if (AstbRunPlanLoader.IsSimulatorCode(nextPlanCode))
        {
            // Simulator leg next: checkpoint reporting the just-finished academic.
            ShowFullRunCheckpoint(FullRunPlan.Code(completedComponent), nextPlanCode);
            return;
        }

        // Next academic leg: show the transition ("Finished: <completed>" / "Continue: <next>").
        var nextComponent = engine.GetNextAcademicAfter(completedComponent);
        // A null next academic with a non-null plan code still ends in the review rather than a
        // transition with nothing to continue to.
        if (nextComponent == null)
        {
            await ShowFullRunReviewAsync(kind, engine, testManager);
            return;
        }

        if (_fullASTBTransitionView == null)
        {
            _fullASTBTransitionView = new FullASTBTransitionView();
            _fullASTBTransitionView.ContinueToNextComponentRequested += OnContinueToNextComponent;
        }
        // The step number shown is the completed component's plan index + 1, so index 0 displays
        // as step 1.
        _fullASTBTransitionView.Initialize(completedComponent, nextComponent.Value, kind, engine.TotalComponents,
            engine.GetPlanIndexForAcademic(completedComponent) + 1, engine.PresetKey,
            engine.CompletedComponents.Count);

        _isShowingFullASTBTransition = true;
        _isShowingStandardTest = false;
        _isShowingTestInstructions = false;

        // Trigger the converter to update
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    // Show the checkpoint between two plan legs: "Finished: <just-finished>" / "Continue: <next>".
    private void ShowFullRunCheckpoint(string finishedCode, string nextCode)
    {
        var engine = FullASTBManager.Instance;

        if (_fullASTBTransitionView == null)
        {
            _fullASTBTransitionView = new FullASTBTransitionView();
            _fullASTBTransitionView.ContinueToNextComponentRequested += OnContinueToNextComponent;
        }
        _fullASTBTransitionView.InitializeForPlanStep(finishedCode, nextCode, engine.Kind, engine.TotalComponents,
            engine.PlanCursor, engine.PresetKey);

        ClearFullRunSimulatorFlags();
        _isShowingFullASTBTransition = true;
        _isShowingStandardTest = false;
        _isShowingTestInstructions = false;
        _isShowingTestReview = false;
        _isShowingFullASTBOverview = false;

        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    // Open the current simulator leg bound to the full-run flow.
    private async void OpenFullRunSimulatorLeg(string planCode)
    {
        if (!await EnterFullRunSimulatorAsync(planCode)) return;

        // Force the converter to re-evaluate, then select the run's full-run index.
        int selectionIndex = _fullRunKind == FullRunKind.AcademicOAR ? 5 : 6;
        ViewModel.SelectedTestIndex = -1;
        ViewModel.SelectedTestIndex = selectionIndex;
    }

    // Prepare a simulator only after its leg has been begun on the run record.
    private async Task<bool> EnterFullRunSimulatorAsync(string planCode)
    {
        if (!FullRunSimulators.TryFromCode(planCode, out var simKind)) return false;

        var engine = FullASTBManager.Instance;
        FullRunActiveLeg? leg = null;
        if (FullRunHost.UsesRunRecord(engine.PresetKey))
        {
            // Begin the leg on the run record so a resume can pick up the same attempt.
            try { if (await FullRunHost.Shared.AttachForLegAsync(engine.SharedUUID)) leg = await FullRunHost.Shared.BeginLegAsync(planCode, engine.SharedUUID); }
            catch (Exception ex) { _ = ex; await ShowSaveFailureDialogAsync(); return false; }
        }
        // The ACT launch token is captured only for ACT legs that actually began on the run
        // record. Other kinds, or legs with no record, pass null.
        _fullRunSimulator = new FullRunSimulatorContext(
            simKind, planCode, engine.SharedUUID, engine.PresetKey, engine.PlanCursor,
            OnFullRunSimulatorCompleted, OnFullRunSimulatorExited, leg?.AttemptId,
            // ACT legs carry a launch token bound to the leg's attempt.
            simKind == FullRunSimulatorKind.ACT && leg is not null ? FullRunHost.Shared.CaptureActLaunchToken(engine.SharedUUID, leg.AttemptId) : null);
        // The lock taken here must be handed back with FullRunSimulatorLocks.Restore on every exit
        // path: completion, exit and reset.
        FullRunSimulatorLocks.Apply(planCode);

        // Full-run simulators are always rebuilt with the run context, replacing any cached
        // standalone view of the same kind.
        switch (simKind)
        {
            case FullRunSimulatorKind.UAV:
                _uavSimulatorView = new UAVSimulatorView(OnFullRunSimulatorExited, _fullRunSimulator);
                break;
            case FullRunSimulatorKind.TI:
                _tiSimulatorView = new TISimulatorView(OnFullRunSimulatorExited, _fullRunSimulator);
                break;
            case FullRunSimulatorKind.DLT:
                _dltSimulatorView = new DLTSimulatorView(OnFullRunSimulatorExited, _fullRunSimulator);
                break;
            case FullRunSimulatorKind.RC:
                _rcSimulatorView = new RCSimulatorView(OnFullRunSimulatorExited, _fullRunSimulator);
                break;
            case FullRunSimulatorKind.ACT:
                _actSimulatorView = new ACTSimulatorView(OnFullRunSimulatorExited, _fullRunSimulator);
                break;
        }

        ClearFullRunSimulatorFlags();
        switch (simKind)
        {
            case FullRunSimulatorKind.UAV: _isShowingUAVSimulator = true; break;
            case FullRunSimulatorKind.TI: _isShowingTISimulator = true; break;
            case FullRunSimulatorKind.DLT: _isShowingDLTSimulator = true; break;
            case FullRunSimulatorKind.RC: _isShowingRCSimulator = true; break;
            case FullRunSimulatorKind.ACT: _isShowingACTSimulator = true; break;
        }
        _isInFullASTBMode = true;
        _isShowingFullASTBTransition = false;
        _isShowingTestInstructions = false;
        _isShowingStandardTest = false;
        _isShowingTestReview = false;
        _isShowingFullASTBOverview = false;

        var idx = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = idx;
        return true;
    }

    // A full-run simulator finished its leg.  Record its result on the run, mark the step complete, then
    // hold on the checkpoint until the learner taps Continue.  A failed save reopens the same leg.
    private async void OnFullRunSimulatorCompleted(FullRunSimulatorOutcome outcome)
    {
        // Capture the context before clearing it: the lock code, attempt and session are all
        // needed after the views and _fullRunSimulator are released.
        FullRunSimulatorContext? ctx = _fullRunSimulator;
        string? finishedCode = ctx?.Code;

        // Release the simulator views and the leg's lock before continuing.
        ClearFullRunSimulatorFlags();
        ReleaseFullRunSimulatorViews();
        if (!string.IsNullOrWhiteSpace(finishedCode)) FullRunSimulatorLocks.Restore(finishedCode!);
        _fullRunSimulator = null;

        var engine = FullASTBManager.Instance;
        // A failed simulator save reopens the same leg with a new context rather than advancing
        // the plan. It only falls through when the code is missing.
        if (!outcome.Saved)
        {
            await ShowSaveFailureDialogAsync();
            if (!string.IsNullOrWhiteSpace(finishedCode))
            {
                OpenFullRunSimulatorLeg(finishedCode!);
                return;
            }
        }

        // attemptId falls back to empty, so a leg with no attempt, or one not started on a run
        // record, skips the record write. It is still marked complete locally below.
        if (!string.IsNullOrWhiteSpace(finishedCode))
        {
            string? attemptId = ctx?.AttemptId ?? string.Empty;

            string? runId = FullRunHost.Shared.Current?.RunId;
            // The leg is completed on the run record only while the host still holds the same run
            // this simulator was started under.
            if (FullRunHost.Shared.Current != null && ctx != null && FullRunRecord.SameRunId(runId, ctx.SessionId)
                && !string.IsNullOrWhiteSpace(attemptId))
            {
                try
                {
                    // Capture the simulator's result and complete the leg on the run record.
                    var (payload, kind) = await FullRunResultEmbedding.CaptureSimulatorAsync(finishedCode!, attemptId!, outcome.ResultId, null, true);
                    var attempt = await FullRunHost.Shared.CompleteAsync(ctx!.SessionId, finishedCode!, attemptId!,
                        FullRunHost.ResultRefFor(finishedCode!, attemptId!, outcome.ResultId), payload, kind);
                    if (attempt != FullRunCompletionOutcome.Applied)
                    {
                        await ShowSaveFailureDialogAsync();
                        OpenFullRunSimulatorLeg(finishedCode!);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _ = ex;
                    await ShowSaveFailureDialogAsync();
                    OpenFullRunSimulatorLeg(finishedCode!);
                    return;
                }
            }

            engine.MarkPlanCodeCompleted(finishedCode!);
            await FullRunProgressStore.MarkPlanStepCompletedAsync(engine.SharedUUID, engine.Kind, engine.PresetKey, finishedCode!);
            App.NotifyUserProgressDataChanged();
        }

        // Hold on the checkpoint before whatever leg is now current, or show the review when the run is done.
        string? followingCode = engine.CurrentPlanCode;
        if (followingCode == null)
        {
            await ShowFullRunReviewAsync(engine.Kind, engine, null);
            return;
        }

        ShowFullRunCheckpoint(finishedCode!, followingCode);
    }

    private async void OnFullRunSimulatorExited()
    {
        ClearFullRunSimulatorFlags();
        // Release the current leg's simulator views and its lock before returning to test selection.
        string? legCode = _fullRunSimulator?.Code;
        // Read and clear the return flag before the awaits below, so a second exit cannot trigger
        // another return to progress.
        bool returnToUserProgress = _fullRunResumedFromUserProgress;
        _fullRunResumedFromUserProgress = false;
        ReleaseFullRunSimulatorViews();
        if (!string.IsNullOrWhiteSpace(legCode)) FullRunSimulatorLocks.Restore(legCode!);
        _fullRunSimulator = null;
        _isInFullASTBMode = false;
        _isShowingFullASTBTransition = false;
        _isShowingTestInstructions = false;
        _isShowingStandardTest = false;
        _isShowingTestReview = false;
        _isShowingFullASTBOverview = false;
        RestoreNormalRunWindow();

        // The run record is closed only while a run is held. A failure is reported but does not
        // stop the local exit that follows.
        if (FullRunHost.Shared.Current != null)
        {
            try
            {
                await FullRunHost.Shared.ExitAsync();
            }
            catch (Exception ex)
            {
                _ = ex;
                await ShowSaveFailureDialogAsync();
            }
        }
        FullRunHost.Shared.Detach();
        FullASTBManager.Instance.Exit();
        ViewModel.SelectedTestIndex = null;

        if (returnToUserProgress)
            ReturnToUserProgressRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ClearFullRunSimulatorFlags()
    {
        _isShowingUAVSimulator = false;
        _isShowingTISimulator = false;
        _isShowingDLTSimulator = false;
        _isShowingRCSimulator = false;
        _isShowingACTSimulator = false;
    }

    private void ReleaseFullRunSimulatorViews()
    {
        _uavSimulatorView = null;
        _tiSimulatorView = null;
        _dltSimulatorView = null;
        _rcSimulatorView = null;
        _actSimulatorView = null;
    }

    // Return the window from simulator mode to normal run chrome.
    private static void RestoreNormalRunWindow()
    {
        MainWindow? w = App.MainWindow;
        if (w == null) return;
        w.DisableSimulatorMode();
        WindowRestrictions.Shared.AllowResizing = true;
    }

    // Show the final review of a full run; a second request while one is being prepared is ignored.
    private async Task ShowFullRunReviewAsync(FullRunKind kind, FullASTBManager engine, TestQuestionBankManager? lastTestManager)
    {
        // Guards against both the transition path and the Continue path requesting the review at
        // once. The flag is cleared in finally so a failed build does not block later reviews.
        if (_isPreparingFullRunReview)
        {
            return;
        }

        _isPreparingFullRunReview = true;
        try
        {
            await ShowFullRunReviewCoreAsync(kind, engine, lastTestManager);
        }
        finally
        {
            _isPreparingFullRunReview = false;
        }
    }

    private async Task ShowFullRunReviewCoreAsync(FullRunKind kind, FullASTBManager engine, TestQuestionBankManager? lastTestManager)
    {
        // The review is a normal screen, whatever window shape the final component left behind.
        RestoreNormalRunWindow();
        _isShowingFullASTBTransition = false;
        _isShowingTestReview = true;
        _isShowingStandardTest = false;
        _isShowingTestInstructions = false;
        // Keep current mode after the last component; returning to test selection clears Full mode in OnNavigateBackFromTestReview.
        _isInFullASTBMode = true;
        ClearFullRunSimulatorFlags();

        // Aggregate all component data once and pass pre-computed data to TestReviewView.
        // A plan without academic components has nothing to aggregate.
        int academicsInPlan = FullRunPlan.AcademicCodesForPreset(engine.PresetKey).Count;
        // Full-Test hosts count as full runs even when the plan holds no academics.
        bool isFtv2Host = FullTestV2ExitCopy.UsesFullTestRunHost(engine.PresetKey);
        try
        {
            static IEnumerable<TestSubject> HeldSubjects(CompletedTestData? aggregated)
            {
                if (aggregated == null) yield break;
                if (aggregated.IsMathTest) yield return TestSubject.MathKnowledgeSkills;
                if (aggregated.IsReadingTest) yield return TestSubject.ReadingComprehension;
                if (aggregated.IsMechanicalComp) yield return TestSubject.MechanicalComprehension;
                if (aggregated.IsAviationNautical) yield return TestSubject.AviationNauticalInformation;
            }

            string sharedUuid = engine.SharedUUID;
            var aggregationService = new FullASTBAggregationService();
            CompletedTestData? aggregatedTestData = null;
            List<TestQuestion> allQuestions = new();
            if (academicsInPlan > 0)
            {
                aggregatedTestData = await aggregationService.AggregateFullASTBDataAsync(sharedUuid);

                var planCodes = AstbRunPlanLoader.PresetCodes(engine.PresetKey);
                // The remote pull is requested only when academic sections are missing, the
                // machine looks online, and the sync manager accepts the request. Otherwise the
                // review uses what is held locally.
                if (!FullTestSession.FullRunRemoteRowRules.AcademicSectionsInPlace(planCodes, HeldSubjects(aggregatedTestData)) &&
                    HasInternetAccess() && ProgressSyncManager.Instance.RequestFullRunPull("full_run_review"))
                {
                    // Wait briefly for missing remote sections to arrive before the review hydrates.
                    IsHitTestVisible = false;
                    try
                    {
                        // Polls at most 8 times, one second apart, so the wait is about 8 s at
                        // worst. Input is blocked meanwhile and is restored in finally even if
                        // aggregation throws.
                        for (int waited = 0; waited < 8; waited++)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            aggregatedTestData = await aggregationService.AggregateFullASTBDataAsync(sharedUuid);
                            if (FullTestSession.FullRunRemoteRowRules.AcademicSectionsInPlace(planCodes, HeldSubjects(aggregatedTestData))) break;
                        }
                    }
                    finally { IsHitTestVisible = true; }
                }

                allQuestions = await aggregationService.LoadAllFullASTBQuestionsAsync(sharedUuid);
            }

            // With no academics, or no rows found, an empty aggregate is built so the review still
            // opens. Its TestUUID reuses the shared UUID when it parses as a Guid, otherwise it is
            // a new one.
            if (aggregatedTestData == null)
            {
                // No aggregate: synthesize an empty one so the final review is still wired.
                System.Guid sharedRunId;
                aggregatedTestData = new CompletedTestData
                {
                    TestUUID = Guid.TryParse(sharedUuid, out sharedRunId) ? sharedRunId : Guid.NewGuid(),
                    SharedUUID = sharedUuid,
                    Subject = FullRunPlan.RunSubject(kind),
                    IsFullASTB = kind == FullRunKind.AcademicASTB || isFtv2Host,
                    IsFullOAR = kind == FullRunKind.AcademicOAR,
                    DateTaken = DateTime.Now
                };
            }
            else if (isFtv2Host && academicsInPlan == 0)
            {
                aggregatedTestData.IsFullASTB = true;
            }

            // Stamp the run's preset onto the aggregate.
            aggregatedTestData.FullRunPresetKey = engine.PresetKey;
            aggregatedTestData.InferredFullRunPresetKey = engine.PresetKey;

            // One completion report for the whole run.
            if (academicsInPlan > 0)
            {
                int reviewAnswered = aggregatedTestData.QuestionsAnswered;
                int reviewCorrect = aggregatedTestData.QuestionsCorrect;
                int reviewDuration = (int)Math.Max(0, aggregatedTestData.TimeUsed);
                UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("test_completed", new Dictionary<string, object?>
                {
                    ["test_type"] = "practice_full",
                    ["score_pct"] = reviewAnswered > 0 ? Math.Clamp(reviewCorrect * 100 / reviewAnswered, 0, 100) : 0,
                    ["duration_sec"] = reviewDuration,
                    ["question_count"] = reviewAnswered
                });
            }

            _testReviewView.InitializeFromCompletedTestEnhanced(aggregatedTestData, allQuestions, null);
        }
        catch (Exception ex)
        {
            _ = ex;
            // Fallback: single component only
            if (lastTestManager != null)
            {
                _testReviewView.InitializeFromCompletedTest(lastTestManager);
            }
        }

        // Trigger the converter once the review view has been wired.
        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    // Reports whether the machine has internet access; assumes it does when network info is unavailable.
    private static bool HasInternetAccess()
    {
        try
        {
            var connectionProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            return connectionProfile != null &&
                   connectionProfile.GetNetworkConnectivityLevel() == Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;
        }
        catch (Exception)
        {
            // When connectivity cannot be queried, the code assumes the machine is online, so the
            // remote wait may still be attempted.
            return true;
        }
    }

    private static async Task<bool> StartRunRecordWithRetryAsync(FullRunKind kind, string presetKey, string runId)
    {
        int[] delays = { 150, 400, 900 };
        // attempt runs from 0 to 3: four tries with waits of 150, 400 and 900 ms between them,
        // about 1.45 s at most. No wait follows the last failure.
        for (int attempt = 0; attempt <= delays.Length; attempt++)
        {
            try
            {
                await FullRunHost.Shared.StartAsync(kind, presetKey, runId);
                return true;
            }
            catch (Exception ex)
            {
                _ = ex;
                if (attempt < delays.Length)
                    await Task.Delay(delays[attempt]);
            }
        }

        return false;
    }

    // Write a full-run component as its own row: the shared UUID ties it to the run, the plan index keeps a
    // same-UUID rerun of an academic from overwriting its earlier result, and the preset and plan code tag the leg.
    // A leg with an active attempt is only saved while this run is still held.
    private async Task<bool> SaveFullRunComponentAsync(TestQuestionBankManager? testManager, FullRunKind kind, string sessionId, int componentIndex, string presetKey, string planCode)
    {
        var standardTestService = new StandardTestDataService();

        // Retry a few times before giving up; a failure is surfaced to the learner.
        int[] retryDelaysMs = { 150, 400, 900 };
        // Same schedule: four tries at most. The attempt id is re-read on every try, since the
        // engine's active attempt can change between awaits.
        for (int attempt = 0; attempt <= retryDelaysMs.Length; attempt++)
        {
            var engine = FullASTBManager.Instance;
            string? attemptId = string.Equals(engine.CurrentAttemptCode, planCode, StringComparison.OrdinalIgnoreCase)
                ? engine.CurrentAttemptId
                : null;
            // A save tied to an attempt is refused once this run is no longer held by the host, so
            // a stale leg cannot write into another run.
            if (attemptId is not null && !FullRunHost.Shared.HoldsRun(sessionId))
            {
                return false;
            }
            bool success = await standardTestService.SaveTestResultAsync(testManager, kind == FullRunKind.AcademicASTB, sessionId, kind == FullRunKind.AcademicOAR, componentIndex, presetKey, attemptId, planCode);
            
            if (success)
            {
                // The plan step is marked done and the active attempt cleared only after the row
                // is saved. A failure leaves the attempt in place for a retry.
                await FullRunProgressStore.MarkPlanStepCompletedAsync(sessionId, kind, presetKey, planCode);
                engine.ClearActiveAttempt();
                App.NotifyUserProgressDataChanged();
                return true;
            }
            
            // If failed, wait before retrying
            if (attempt < retryDelaysMs.Length)
            {
                await Task.Delay(retryDelaysMs[attempt]);
            }
        }
        
        return false;
    }

    private async Task ShowSaveFailureDialogAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Could not save",
            Content = "This section could not be saved. Sections finished before it are still saved on this device.",
            CloseButtonText = "OK"
        };
        dialog.XamlRoot = this.XamlRoot;
        await dialog.ShowAsync();
    }

    // Handler for Continue button from FullASTBTransitionView
    private async void OnContinueToNextComponent(object? sender, EventArgs e)
    {
        var engine = FullASTBManager.Instance;

        // The engine stands on the next plan step: usually the run's next academic, or a simulator leg.
        string? planCode = engine.CurrentPlanCode;
        // No current plan code means every step is done, so the review shows instead of the next
        // leg.
        if (planCode == null)
        {
            _isShowingFullASTBTransition = false;
            await ShowFullRunReviewAsync(engine.Kind, engine, null);
            return;
        }

        if (AstbRunPlanLoader.IsSimulatorCode(planCode))
        {
            // Simulator leg next: open it through the full-run flow (same as after a checkpoint).
            _isShowingFullASTBTransition = false;
            OpenFullRunSimulatorLeg(planCode);
            return;
        }

        // The completed subject is read from the transition view, so the engine advances past the
        // component that view reported.
        TestSubject completedSubject = _fullASTBTransitionView._currentCompletedComponent;

        // Advance the engine past the completed academic to the next one.
        engine.AdvanceToNextComponent(completedSubject);
        
        int nextTestIndex = (int)engine.CurrentComponent;
        _testInstructionView.Initialize(nextTestIndex);
        
        _isShowingFullASTBTransition = false;
        _isShowingTestInstructions = true;

        var currentIndex = ViewModel.SelectedTestIndex;
        ViewModel.SelectedTestIndex = null;
        ViewModel.SelectedTestIndex = currentIndex;
    }

    private async Task SaveCompletedTestToDatabase(TestQuestionBankManager testManager)
    {
        try
        {
            // Check if we're in Full ASTB mode and use shared UUID
            bool isFullASTB = FullASTBManager.Instance.IsFullASTBActive;
            string testUUID;
            
            if (isFullASTB)
            {
                // Use the shared UUID for all Full ASTB components
                testUUID = FullASTBManager.Instance.SharedUUID;
            }
            else
            {
                // Generate unique UUID for individual tests
                testUUID = Guid.NewGuid().ToString();
            }

            // Use StandardTestDataService to save test results (same pattern as other simulators)
            var standardTestService = new StandardTestDataService();

            // Save test result with retry logic; one leg row, no plan identity.
            int[] retryDelaysMs = { 150, 400, 900 };
            bool success = false;
            for (int attempt = 0; attempt <= retryDelaysMs.Length; attempt++)
            {
                // A standalone test row: not flagged OAR, component index -1, and no preset,
                // attempt or plan code. Runs on a pool thread, so failures are swallowed and never
                // reach the UI.
                success = await standardTestService.SaveTestResultAsync(testManager, isFullASTB, testUUID, false, -1, null, null, null);
                
                if (success)
                {
                    break;
                }
                
                // If failed, wait before retrying
                if (attempt < retryDelaysMs.Length)
                {
                    await Task.Delay(retryDelaysMs[attempt]);
                }
            }
            
            if (success)
            {
                App.NotifyUserProgressDataChanged();
            }
        }
        catch (Exception)
        {
        }
    }

    // Handler for back navigation from TestReviewView
    private void OnNavigateBackFromTestReview(object? sender, EventArgs e)
    {
        
        // Check if we should return to progress screen
        bool shouldReturnToProgress = _fullRunResumedFromUserProgress;
        
        // Clear the flag after reading it
        _fullRunResumedFromUserProgress = false;
        
        // Reset to test selection screen (not secondary test selection)
        _isShowingTestReview = false;
        _isShowingStandardTest = false;
        _isShowingTestInstructions = false;
        _isInSecondaryTestSelection = false;
        _isShowingUAVSimulator = false;
        _isShowingTISimulator = false;
        _isShowingDLTSimulator = false;
        _isShowingACTSimulator = false;
        _isShowingExplanationView = false;
        _isShowingFullASTBTransition = false;
        _isShowingFullASTBOverview = false;
        // Exit Full ASTB mode
        _isInFullASTBMode = false;
        // Leaving the review ends the full run for good: the engine is reset and the host
        // detached, unlike the back path from a test, which exits.
        FullASTBManager.Instance.Reset();
        FullRunHost.Shared.Detach();
        
        // Always reset to show test selection screen
        ViewModel.SelectedTestIndex = null;
        
        // If we came from User Progress, notify parent to return to User Progress screen
        if (shouldReturnToProgress)
        {
            ReturnToUserProgressRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Converter class to switch between TestSelectionView, TestInstructionView, and StandardTestView based on selected test index.
    /// </summary>
    private class SelectedTestIndexToViewConverter : IValueConverter
    {
        private readonly TestsView owner;

        public SelectedTestIndexToViewConverter(TestsView owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Views are picked by flag priority first: explanation, transition, standard test, review,
        /// instructions, overview, then the simulators. Only when no flag is set does the index
        /// itself choose. Changing this order changes which screen wins when several flags are set
        /// at once.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Check if we're explicitly showing the explanation view (highest priority)
            if (owner._isShowingExplanationView)
            {
                return owner._explanationView;
            }

            // Check if we're explicitly showing the full run transition view
            if (owner._isShowingFullASTBTransition)
            {
                return owner._fullASTBTransitionView;
            }

            // Check if we're explicitly showing the standard test view
            if (owner._isShowingStandardTest)
            {
                return owner._standardTestView;
            }

            // Check if we're explicitly showing the test review view
            if (owner._isShowingTestReview)
            {
                return owner._testReviewView;
            }

            // Check if we're explicitly showing test instructions
            if (owner._isShowingTestInstructions)
            {
                return owner._testInstructionView;
            }
            
            // Check if we're showing the Full ASTB instruction page (before instructions)
            if (owner._isShowingFullASTBOverview)
            {
                return owner._fullASTBInstructionView;
            }

            // Check if we're explicitly showing simulators
            if (owner._isShowingUAVSimulator)
            {
                return owner._uavSimulatorView;
            }

            if (owner._isShowingTISimulator)
            {
                return owner._tiSimulatorView;
            }

            if (owner._isShowingDLTSimulator)
            {
                return owner._dltSimulatorView;
            }

            if (owner._isShowingRCSimulator)
            {
                return owner._rcSimulatorView;
            }

            if (owner._isShowingACTSimulator)
            {
                return owner._actSimulatorView;
            }

            // Handle the SelectedTestIndex values
            if (value is int index)
            {
                // 4 = SecondaryTestSelectionView (Second Test button)
                if (index == 4)
                {
                    // Set the secondary test selection state when navigating via Second Test button
                    owner._isInSecondaryTestSelection = true;
                    return owner._secondaryTestSelectionView;
                }
                // 5 = Full (OAR): open its full-length overview directly.
                else if (index == 5)
                {
                    // This re-enters the converter, because the call sets the index to null and
                    // back. On that nested pass _isShowingFullASTBOverview is already true, so the
                    // flag check returns the overview before the index branch is reached again.
                    owner.NavigateToFullOAROverview();
                    return owner._fullASTBInstructionView;
                }
                // 6 = Full (ASTB): the confirm sheet is shown by OnFullAstbScopeRequested
                else if (index == 6)
                {
                    // Keep showing the overview if it is already open.
                    if (owner._isShowingFullASTBOverview)
                        return owner._fullASTBInstructionView;
                    return owner._testSelectionView;
                }
                // Indices 0-3 = standard test instructions
                else if (index >= 0 && index <= 3)
                {
                    owner.NavigateToTestInstructions(index);
                    return owner._testInstructionView;
                }
                else
                {
                    return null;
                }
            }
            
            // Default case: SelectedTestIndex is null or invalid - show main test selection
            owner._isInSecondaryTestSelection = false;
            owner._isShowingUAVSimulator = false;
            owner._isShowingTISimulator = false;
            owner._isShowingDLTSimulator = false;
            owner._isShowingRCSimulator = false;
            owner._isShowingACTSimulator = false;
            owner._isShowingTestInstructions = false;
            owner._isShowingFullASTBOverview = false;
            // Keep _isInFullASTBMode as is - user might return to Full ASTB
            return owner._testSelectionView;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            throw new NotSupportedException();
        }
    }
}
