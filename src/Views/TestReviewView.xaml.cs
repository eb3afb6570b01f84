/*
 * Shows the results of a finished test and switches between tab grids whose visibility and buttons
 * are set in code. It works from a TestQuestionBankManager that is either passed in live or
 * rebuilt from CompletedTestData: matching stored question IDs, rebuilding questions from hashes,
 * or totals only. Stats are copied into the manager with reflection. Full ASTB and OAR runs get
 * one synopsis card per subject and subject tabs that can rebuild their questions from the run's
 * stored hashes, and FTv2 presets move the tab buttons between panels and add simulator cards. The
 * static _preservedSelectedOption carries the selected tab from one instance to the next.
 * _reviewUiConfigured keeps the Loaded handler from switching tabs until an initialization has
 * finished.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuadeLia.Services;
using QuadeLia.Models;
 
 using Microsoft.UI.Xaml.Media.Animation;
 using Microsoft.UI.Xaml.Media.Imaging;
 using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using Cards = QuadeLia.Views.Tests.TestReviewView.Cards;

namespace QuadeLia.Views
{
    public sealed partial class TestReviewView : UserControl
    {
        

        // Enum to track which option is selected
        private enum ReviewOption
        {
            /// <summary>
            /// Synopsis, CorrectAnswers and IncorrectAnswers are the tabs of a single-subject
            /// review. Math, Reading, Mechanical and Aviation are the Full-run subject tabs that
            /// IsAcademicReviewOption groups together and GetSubjectFromReviewOption maps to a
            /// TestSubject. Simulators is reached only when the plan holds simulator codes.
            /// </summary>
            Synopsis,
            CorrectAnswers,
            IncorrectAnswers,
            Math,
            Reading,
            Mechanical,
            Aviation,
            Simulators
        }

        /// <summary>
        /// Picks which half of a subject's results a Full-run subject tab lists.
        /// ShowSecondaryTabs(true) resets it to Correct, so every subject switch opens on the
        /// correct answers. Only the two Full-run filter buttons change it to Incorrect.
        /// </summary>
        private enum AnswerFilter
        {
            Correct,
            Incorrect
        }

        // Test manager reference
        private TestQuestionBankManager? _testQuestionBankManager;
        /// <summary>
        /// Set only by the CompletedTestData entry points. It is null on the live-manager path,
        /// where GetFullASTBIdentifier then returns null and per-subject hash reconstruction has no
        /// run id to work with.
        /// </summary>
        private CompletedTestData? _currentTestData;
        /// <summary>
        /// Plan codes such as "MST", "RCT", "MCT" and "ANIT", plus simulator codes, that decide
        /// which subject tabs and synopsis cards are visible. While the list is empty,
        /// ApplySynopsisCardsForPlan leaves card visibility as it is.
        /// </summary>
        private IReadOnlyList<string> _reviewPlanCodes = Array.Empty<string>();
        /// <summary>
        /// Filled by LoadSimulatorReviewCardsAsync. While it is empty,
        /// PopulateSimulatorsDetailContent shows one placeholder card per simulator code instead.
        /// </summary>
        private IReadOnlyList<FullAstbSimulatorReviewCardModel> _simulatorReviewCards = Array.Empty<FullAstbSimulatorReviewCardModel>();
        /// <summary>
        /// Tiles for the synopsis simulators summary. SetupSimulatorsSynopsisMetrics uses them when
        /// the list is non-empty and otherwise builds tiles from the codes with an empty set of
        /// legs.
        /// </summary>
        private IReadOnlyList<FullAstbSimulatorSynopsisTileModel> _simulatorSynopsisTiles = Array.Empty<FullAstbSimulatorSynopsisTileModel>();

        // Static fields to preserve state across instances
        private static ReviewOption? _preservedSelectedOption = null;

        // Currently selected option (non-static since selection doesn't need to be preserved)
        private ReviewOption _selectedOption;
        /// <summary>
        /// Only the Full-run subject tabs read this. The single-subject review uses separate
        /// Correct and Incorrect tabs instead.
        /// </summary>
        private AnswerFilter _selectedAnswerFilter = AnswerFilter.Correct; // Default to showing correct answers

        // Track if we're showing a Full ASTB test
        private bool _isFullASTBTest = false;
        /// <summary>
        /// An OAR run also sets _isFullASTBTest, so this flag only adjusts the Full layout: it
        /// hides the Aviation button and card, removes ANIT from plan-driven visibility, changes
        /// the title and keeps ApplyFullAstbReviewTitle from overwriting it.
        /// </summary>
        private bool _isFullOARTest = false;

        /// <summary>
        /// True when the preset key uses the full test run host. SwitchToTab then hands row
        /// visibility to ApplyFtv2ThreeTierChrome instead of the legacy rules that show the
        /// Correct/Incorrect row for subject tabs.
        /// </summary>
        private bool _isFullTestV2Review;
        /// <summary>
        /// Preset key resolved for the run, or else taken from the FullASTBManager instance.
        /// "anit", "all", "sims" and "acad" select different tab layouts further down.
        /// </summary>
        private string? _reviewPresetKey;
        /// <summary>
        /// Set for the "sims" preset. Every tab row is hidden, simulator detail cards sit on the
        /// synopsis itself, and InitializeFromCompletedTestEnhanced lands on Synopsis whatever tab
        /// was preserved.
        /// </summary>
        private bool _ftv2HideAllTabChrome;
        /// <summary>
        /// Set for the "all" preset. The subject row appears as a third row under the main tabs,
        /// but only while one of the four subject tabs is selected.
        /// </summary>
        private bool _ftv2UsesThreeTierTabChrome;
        /// <summary>
        /// Set for the "anit" preset. The Aviation button joins the main row next to Synopsis and
        /// Simulators, and there is no Academics button. SwitchToTab sets those two buttons' states
        /// directly in this layout.
        /// </summary>
        private bool _ftv2UsesAnitTopRowLayout;
        /// <summary>
        /// Simulator codes narrowed by ResolveReviewScopeAsync. While this is null,
        /// SimulatorCodesForReview takes the simulator codes straight from the plan.
        /// </summary>
        private IReadOnlyList<string>? _reviewSimulatorCodes;

        // Navigation events
        public event EventHandler? NavigateBackRequested;
        /// <summary>
        /// Raised with the question whose card asked for an explanation. The current tab is written
        /// to the static field first, so the next instance reopens on that tab.
        /// </summary>
        public event EventHandler<TestQuestion>? NavigateToExplanationRequested;

        // Stored so a later initialization can swap the container-supplied callback.
        private EventHandler? _navigateBackFromContainer;

        // True once the review UI has been configured for this instance. The Loaded
        // handler refuses to renavigate to Synopsis until this is set, otherwise a
        // WinUI retry/double-load could clobber state delivered by a wrapper window.
        private bool _reviewUiConfigured = false;

        // Constructor
        public TestReviewView()
        {
            // Creates the named XAML elements. The Loaded handler and every method that sets
            // visibility read them, so nothing below may run before this call.
            this.InitializeComponent();

            // IMPORTANT: Restore preserved tab state BEFORE the control is first rendered
            // so it never briefly flashes Synopsis before switching to the right tab.
            _selectedOption = _preservedSelectedOption ?? ReviewOption.Synopsis;

            // Fallback handler: only responsible for restoring tab state on re-entry
            // (resume-from-background or navigating back into an already-configured
            // view). Wrapper-managed instances run this before _reviewUiConfigured
            // becomes true, so the review path stays inside a single SwitchToTab call.
            this.Loaded += (s, e) =>
            {
                // This covers a manager set before load whose subject is FullASTB but whose Full
                // flag is not yet raised: the handler raises the flag and switches to the Full
                // layout. It switches tabs only once _reviewUiConfigured is true, so a load during
                // an initialization that is still awaiting does not switch tabs over it.
                try
                {
                    if (_testQuestionBankManager != null && !_isFullASTBTest)
                    {
                        bool isFullASTB = _testQuestionBankManager.TestSubject == TestSubject.FullASTB;
                        if (isFullASTB)
                        {
                            _isFullASTBTest = true;
                            ConfigureUIForTestType(true);
                            this.UpdateLayout();
                        }
                    }

                    // Applies the current tab again on each later Loaded, such as when the control
                    // is put back into the visual tree. The task is discarded, so an exception
                    // inside SwitchToTab stays in that task and does not reach this catch.
                    if (_reviewUiConfigured)
                        _ = SwitchToTab(_selectedOption);
                }
                catch (Exception ex)
                {
                    // Logs a failure under its own tag instead of letting an exception escape the
                    // Loaded event.
                    Services.CrashLog.Write("review_loaded", ex);
                }
            };

            System.Diagnostics.Debug.WriteLine("Restored option to: " + _selectedOption.ToString());
        }

        // MARK: Preserve State Methods

        private void PreserveCurrentTabState()
        {
            // Preserve the selected TAB (not filter) to restore when we return
            _preservedSelectedOption = _selectedOption;
            System.Diagnostics.Debug.WriteLine("Preserved selected tab: " + _selectedOption.ToString());
        }

        /// <summary>
        /// Static because the stored tab belongs to the type and not to one instance. After this,
        /// the next constructor starts on Synopsis and the next initialization restores nothing.
        /// </summary>
        private static void ClearPreservedTabState()
        {
            // Clear preserved tab state to return to default
            _preservedSelectedOption = null;
            System.Diagnostics.Debug.WriteLine("Cleared preserved tab state - returning to default");
        }


        // MARK: Public Methods

        public async void InitializeFromCompletedTest(
            CompletedTestData testData,
            List<TestQuestion> testQuestions,
            Action? onNavigateBack)
        {
            // The steps run in a fixed order: the Full layout and synopsis cards are built before
            // InitializeWithoutSaving switches to Synopsis and fills the answer grids. Because the
            // method is async void, an exception rethrown here is raised on the UI synchronization
            // context and is not returned to the caller.
            try
            {
                _currentTestData = testData;
                // Clears the FTv2 and simulator state left by an earlier review in this instance
                // before the new test's flags are set.
                ResetFullRunReviewState();

                System.Diagnostics.Debug.WriteLine($"TestReviewView.InitializeFromCompletedTest started");
                System.Diagnostics.Debug.WriteLine($"Test Subject: {testData.Subject}");
                System.Diagnostics.Debug.WriteLine($"Test Title: {testData.TestTitle ?? "None"}");
                System.Diagnostics.Debug.WriteLine($"Shared UUID: {testData.SharedUUID ?? "None"}");
                System.Diagnostics.Debug.WriteLine($"TestUUID: {testData.TestUUID}");

                // Determine if this is a Full ASTB test (real Full ASTB or OAR counts as Full-ASTB UI)
                _isFullOARTest = testData.IsFullOAR;
                // OAR runs reuse the Full layout. _isFullOARTest is assigned first because
                // ConfigureUIForTestType reads it for the Aviation button and the title.
                _isFullASTBTest = testData.IsFullASTB || testData.IsFullOAR;

                // Set up Synopsis layout based on test type
                ConfigureUIForTestType(_isFullASTBTest);
                // Forces a layout pass so the visibility changes just made are measured before the
                // awaited synopsis card setup begins.
                this.UpdateLayout();

                // If this is a Full ASTB test, set up the 4 synopsis cards
                if (_isFullASTBTest)
                {
                    // The subtests of one Full run share a SharedUUID. When it is null or empty
                    // the run's own TestUUID is used instead, which is the same rule
                    // GetFullASTBIdentifier applies later.
                    string capturedSharedUUID = !string.IsNullOrEmpty(testData.SharedUUID)
                        ? testData.SharedUUID!
                        : testData.TestUUID.ToString();

                    await SetupFullASTBSynopsisCardsAsync(capturedSharedUUID);
                }

                // The stored delegate is unsubscribed before the new one is added, so calling an
                // init method again replaces the container's Back callback instead of stacking a
                // second one. With a null onNavigateBack the earlier callback stays subscribed.
                if (onNavigateBack != null)
                {
                    if (_navigateBackFromContainer != null)
                        NavigateBackRequested -= _navigateBackFromContainer;

                    _navigateBackFromContainer = (sender, args) => onNavigateBack();
                    NavigateBackRequested += _navigateBackFromContainer;
                }

                // Create a temporary TestQuestionBankManager for the review interface
                var tempManager = CreateTempManagerFromCompletedTest(testData, testQuestions);
                // This path does not save anything, because the results come from data that was
                // already stored.
                InitializeWithoutSaving(tempManager);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error initializing from completed test: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Live-manager path. No CompletedTestData is kept, so there is no stored run id, and
        /// Full-run subject tabs can use only the questions the manager holds.
        /// </summary>
        public async void InitializeFromCompletedTest(
            TestQuestionBankManager testQuestionBankManager)
        {
            try
            {
                _currentTestData = null; // No completed test data for this path
                ResetFullRunReviewState();

                // Reset test type to single-subject by default
                bool isFullASTB = testQuestionBankManager.TestSubject == TestSubject.FullASTB;
                // On this path the manager's subject alone decides whether the Full layout is
                // used.
                _isFullASTBTest = isFullASTB;

                // Set up Synopsis layout based on test type BEFORE SwitchToTab
                if (_isFullASTBTest)
                {
                    // The synopsis cards are built and awaited before InitializeWithoutSaving, so
                    // its switch to Synopsis shows cards that are already filled.
                    ConfigureUIForTestType(true);
                    this.UpdateLayout();
                    await SetupFullASTBSynopsisCardsForCurrentTest();
                }

                InitializeWithoutSaving(testQuestionBankManager);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error initializing from test manager: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Rebuilds a manager that the review UI can read like a live one. Questions are split by
        /// matching TestQuestionID against the stored ID lists, and totals, times and difficulty
        /// counts are copied in through SetPrivateProperty, which also reaches non-public setters
        /// and auto-property backing fields.
        /// </summary>
        private TestQuestionBankManager CreateTempManagerFromCompletedTest(
            CompletedTestData testData,
            List<TestQuestion> testQuestions)
        {
            try
            {
                // Categorize questions based on stored hashes
                var correctHashes = testData.CorrectlyAnsweredQuestionHashes.ToHashSet();
                // HashSets keep each membership test constant-time. On this path a question whose
                // ID is in both sets lands in both lists.
                var incorrectHashes = testData.IncorrectlyAnsweredQuestionHashes.ToHashSet();

                var correctQuestions = testQuestions.Where(q => correctHashes.Contains(q.TestQuestionID)).ToList();
                var incorrectQuestions = testQuestions.Where(q => incorrectHashes.Contains(q.TestQuestionID)).ToList();

                // If hash matching failed to find any questions, fall back to difficulty-based recreation
                if (correctQuestions.Count + incorrectQuestions.Count == 0 && testQuestions.Count > 0)
                {
                    var (fallbackCorrect, fallbackIncorrect) = ClassifyQuestionsByDifficultyStats(testData, testQuestions);
                    correctQuestions = fallbackCorrect;
                    incorrectQuestions = fallbackIncorrect;
                }

                // Create a temporary manager with the categorized questions
                var tempManager = new TestQuestionBankManager(testData.Subject);

                // Use reflection to set the private properties from TestQuestionBankManager
                var managerType = typeof(TestQuestionBankManager);
                // TimeUsed and the average are stored as seconds and turned into TimeSpan here.
                // Each name must match a member of TestQuestionBankManager exactly, because
                // SetPrivateProperty skips a name it cannot find and only logs other failures.
                SetPrivateProperty(tempManager, managerType, "QuestionsAnswered", testData.QuestionsAnswered);
                SetPrivateProperty(tempManager, managerType, "QuestionsCorrect", testData.QuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "TimeUsed", TimeSpan.FromSeconds(testData.TimeUsed));
                SetPrivateProperty(tempManager, managerType, "AverageTimePerQuestion", TimeSpan.FromSeconds(testData.AverageTimeToAnswerQuestions));

                // Set difficulty breakdowns
                SetPrivateProperty(tempManager, managerType, "EasyCorrect", testData.EasyQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "EasyIncorrect", testData.EasyQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateCorrect", testData.ModerateQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateIncorrect", testData.ModerateQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "HardCorrect", testData.HardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "HardIncorrect", testData.HardQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardCorrect", testData.VeryHardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardIncorrect", testData.VeryHardQuestionsIncorrect);

                // Set the question lists
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredCorrectly", correctQuestions);
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredIncorrectly", incorrectQuestions);

                return tempManager;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating temporary manager: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Stands in for per-question results when only counts can be used. Questions are grouped
        /// by difficulty in their given order, and each group is split by the stored correct and
        /// incorrect counts for that difficulty. The split is made by position in the group, not
        /// from any per-question record. Any exception yields two empty lists.
        /// </summary>
        private (List<TestQuestion>, List<TestQuestion>) ClassifyQuestionsByDifficultyStats(
            CompletedTestData testData, List<TestQuestion> testQuestions)
        {
            var correctQuestions = new List<TestQuestion>();
            var incorrectQuestions = new List<TestQuestion>();

            try
            {
                // Group questions by difficulty and sort them deterministically
                var questionsByDifficulty = testQuestions
                    .GroupBy(q => q.Difficulty)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // For each difficulty, assign questions based on the stored difficulty breakdown
                ClassifyQuestionsForDifficulty(QuestionDifficulty.Easy,
                    testData.EasyQuestionsCorrect, testData.EasyQuestionsIncorrect,
                    questionsByDifficulty, correctQuestions, incorrectQuestions);

                ClassifyQuestionsForDifficulty(QuestionDifficulty.Moderate,
                    testData.ModerateQuestionsCorrect, testData.ModerateQuestionsIncorrect,
                    questionsByDifficulty, correctQuestions, incorrectQuestions);

                ClassifyQuestionsForDifficulty(QuestionDifficulty.Hard,
                    testData.HardQuestionsCorrect, testData.HardQuestionsIncorrect,
                    questionsByDifficulty, correctQuestions, incorrectQuestions);

                ClassifyQuestionsForDifficulty(QuestionDifficulty.VeryHard,
                    testData.VeryHardQuestionsCorrect, testData.VeryHardQuestionsIncorrect,
                    questionsByDifficulty, correctQuestions, incorrectQuestions);

                return (correctQuestions, incorrectQuestions);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error in difficulty-based classification: {ex}");
                return (new List<TestQuestion>(), new List<TestQuestion>());
            }
        }

        /// <summary>
        /// Appends to correctList and incorrectList in place. A difficulty missing from the
        /// dictionary, or one whose two stored counts add up to zero, adds nothing.
        /// </summary>
        private void ClassifyQuestionsForDifficulty(QuestionDifficulty difficulty, int correctCount, int incorrectCount,
            Dictionary<QuestionDifficulty, List<TestQuestion>> questionsByDifficulty,
            List<TestQuestion> correctList, List<TestQuestion> incorrectList)
        {
            if (!questionsByDifficulty.ContainsKey(difficulty))
                return;

            var questionsOfDifficulty = questionsByDifficulty[difficulty];
            var totalQuestionsOfDifficulty = questionsOfDifficulty.Count;
            var questionsAnsweredOfDifficulty = correctCount + incorrectCount;

            if (questionsAnsweredOfDifficulty == 0)
                return;

            // Enough questions available for the stored counts
            if (totalQuestionsOfDifficulty >= questionsAnsweredOfDifficulty)
            {
                // Take the first X as correct, then next Y as incorrect (deterministic)
                correctList.AddRange(questionsOfDifficulty.Take(correctCount));
                incorrectList.AddRange(questionsOfDifficulty.Skip(correctCount).Take(incorrectCount));
            }
            else
            {
                // Fallback: distribute proportionally but deterministically
                var adjustedCorrectCount = totalQuestionsOfDifficulty * correctCount / questionsAnsweredOfDifficulty;
                var adjustedIncorrectCount = totalQuestionsOfDifficulty - adjustedCorrectCount;

                correctList.AddRange(questionsOfDifficulty.Take(adjustedCorrectCount));
                incorrectList.AddRange(questionsOfDifficulty.Skip(adjustedCorrectCount).Take(adjustedIncorrectCount));
            }
        }

        /// <summary>
        /// Tries a writable property first, public or not. Failing that, it tries the
        /// `&lt;Name&gt;k__BackingField` field that backs a get-only auto-property. When neither
        /// exists nothing happens. When SetValue throws, for example on a type mismatch, the error
        /// is written only to debug output and the caller carries on.
        /// </summary>
        private void SetPrivateProperty(object instance, Type type, string propertyName, object value)
        {
            try
            {
                var property = type.GetProperty(propertyName,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                if (property != null && property.CanWrite)
                {
                    property.SetValue(instance, value);
                }
                else
                {
                    // Try to set the backing field if it's an auto-property
                    var backingField = type.GetField($"<{propertyName}>k__BackingField",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    backingField?.SetValue(instance, value);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error setting {propertyName}: {ex}");
            }
        }

        /// <summary>
        /// Main entry for stored results. It takes questions from one of three sources, then adds
        /// the Full-run synopsis cards, preset refinement, FTv2 chrome, simulator cards and the
        /// title, in that order. Only after all of that does it mark the UI configured and switch
        /// to the restored tab.
        /// </summary>
        public async void InitializeFromCompletedTestEnhanced(
            CompletedTestData testData,
            List<TestQuestion>? testQuestions = null,
            Action? onNavigateBack = null)
        {
            // Logged before the try, so a crash log still shows which run was opening. The run id
            // is SharedUUID, else TestUUID.
            CrashLog.Breadcrumb("review init start run=" + (testData?.SharedUUID ?? testData?.TestUUID.ToString() ?? ""));
            try
            {
                _currentTestData = testData;
                // Reads the static tab again in case it changed after this instance was built.
                // restoredOption is taken after ResetFullRunReviewState, so a preserved Simulators
                // tab comes back as Synopsis.
                _selectedOption = _preservedSelectedOption ?? ReviewOption.Synopsis;
                ResetFullRunReviewState();
                ReviewOption restoredOption = _selectedOption;

                // Determine if this is a Full ASTB test (real Full ASTB or OAR counts as Full-ASTB UI)
                _isFullOARTest = testData.IsFullOAR;
                _isFullASTBTest = testData.IsFullASTB || testData.IsFullOAR;

                // Set up Synopsis layout based on test type
                ConfigureUIForTestType(_isFullASTBTest);
                // Cleared so that a Loaded event fired during the awaits below does not switch
                // tabs while the state is half built.
                _reviewUiConfigured = false;

                if (onNavigateBack != null)
                {
                    if (_navigateBackFromContainer != null)
                        NavigateBackRequested -= _navigateBackFromContainer;

                    _navigateBackFromContainer = (sender, args) => onNavigateBack();
                    NavigateBackRequested += _navigateBackFromContainer;
                }

                // Path 1: Use loaded questions if provided
                if (testQuestions != null && testQuestions.Any())
                {
                    var tempManager = CreateTempManagerFromLoadedQuestions(testData, testQuestions);
                    InitializeWithoutSaving(tempManager);
                }
                // Path 2: Database integration - use hash-based reconstruction
                else if (testData.CorrectlyAnsweredQuestionHashes.Any() || testData.IncorrectlyAnsweredQuestionHashes.Any())
                {
                    await InitializeFromHashesAsync(testData);
                }
                // Path 3: No question data available
                else
                {
                    // Path 3 builds a manager with totals only, so the synopsis shows numbers
                    // while both answer tabs stay empty.
                    var tempManager = CreateEmptyTempManager(testData);
                    InitializeWithoutSaving(tempManager);
                }

                // If this is a Full ASTB test, set up the synopsis cards
                if (testData.IsFullASTB || testData.IsFullOAR)
                {
                    // Use SharedUUID when present, otherwise the run's TestUUID.
                    string capturedSharedUUID = !string.IsNullOrEmpty(testData.SharedUUID)
                        ? testData.SharedUUID!
                        : testData.TestUUID.ToString();

                    await SetupFullASTBSynopsisCardsAsync(capturedSharedUUID);
                }

                // Must run before ApplyFullTestV2ReviewChrome, because it can set
                // InferredFullRunPresetKey on the test data before the chrome is chosen from that
                // same data.
                await TryRefineArchivedPresetFromSimulatorLegsAsync();
                ApplyFullTestV2ReviewChrome();
                // LoadSimulatorReviewCardsAsync returns early unless the chrome step has marked
                // this an FTv2 review with plan codes, so it has to follow that step.
                await LoadSimulatorReviewCardsAsync();
                // Runs last so that, for non-OAR FTv2 runs, it replaces the plain "Result" title
                // set by ConfigureUIForTestType.
                ApplyFullAstbReviewTitle();

               // From here on, Loaded events may switch tabs again.
               _reviewUiConfigured = true;

               // Simulators-only runs always land on the Synopsis.
               ReviewOption targetOption = _ftv2HideAllTabChrome ? ReviewOption.Synopsis : restoredOption;
               await SwitchToTab(targetOption);
               CrashLog.Breadcrumb("review init end");
            }
            catch (Exception ex)
            {
                // After a failure the UI is still marked configured, so later Loaded events work,
                // and whatever state was already built is shown on Synopsis. A second failure is
                // only logged.
                CrashLog.Breadcrumb("review init fallback");
                CrashLog.Write("review_fallback", ex);
                // On error, ensure we still show the review interface with empty state rather than crashing
                try
                {
                    _reviewUiConfigured = true;
                    await SwitchToTab(ReviewOption.Synopsis);
                }
                catch (Exception fallbackEx)
                {
                    CrashLog.Write("review_fallback_synopsis", fallbackEx);
                }
            }
        }

        /// <summary>
        /// Any failure, including one inside reconstruction, falls back to a totals-only manager so
        /// the review still opens.
        /// </summary>
        private async Task InitializeFromHashesAsync(CompletedTestData testData)
        {
            try
            {
                // Use the reconstruction service to rebuild questions from hashes
                var (correctQuestions, incorrectQuestions) = await TestQuestionReconstructionService.Instance
                    .ReconstructQuestionsFromHashesAsync(
                        testData.CorrectlyAnsweredQuestionHashes,
                        testData.IncorrectlyAnsweredQuestionHashes,
                        testData.Subject);

                // Create temporary manager with reconstructed questions
                var tempManager = CreateTempManagerFromReconstructedQuestions(testData, correctQuestions, incorrectQuestions);
                // The service cache is cleared only after the manager holds the rebuilt lists.
                // When the rebuild throws, the cache is not cleared.
                InitializeWithoutSaving(tempManager);

                // Clear cache to prevent memory buildup
                TestQuestionReconstructionService.Instance.ClearCache();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error reconstructing questions from hashes: {ex}");
                // Fallback to empty manager
                var tempManager = CreateEmptyTempManager(testData);
                InitializeWithoutSaving(tempManager);
            }
        }

        /// <summary>
        /// Shared builder used by the hash and loaded-question paths. It copies the stored totals,
        /// times and difficulty counts onto a new manager and installs the given lists with no
        /// filtering.
        /// </summary>
        private TestQuestionBankManager CreateTempManagerFromReconstructedQuestions(
            CompletedTestData testData,
            List<TestQuestion> correctQuestions,
            List<TestQuestion> incorrectQuestions)
        {
            try
            {
                var tempManager = new TestQuestionBankManager(testData.Subject);

                // Use reflection to set the private properties from TestQuestionBankManager
                var managerType = typeof(TestQuestionBankManager);
                // The totals come from testData and not from the lists, so the synopsis numbers do
                // not depend on how many questions could be rebuilt.
                SetPrivateProperty(tempManager, managerType, "QuestionsAnswered", testData.QuestionsAnswered);
                SetPrivateProperty(tempManager, managerType, "QuestionsCorrect", testData.QuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "TimeUsed", TimeSpan.FromSeconds(testData.TimeUsed));
                SetPrivateProperty(tempManager, managerType, "AverageTimePerQuestion", TimeSpan.FromSeconds(testData.AverageTimeToAnswerQuestions));

                // Set difficulty breakdowns
                SetPrivateProperty(tempManager, managerType, "EasyCorrect", testData.EasyQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "EasyIncorrect", testData.EasyQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateCorrect", testData.ModerateQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateIncorrect", testData.ModerateQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "HardCorrect", testData.HardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "HardIncorrect", testData.HardQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardCorrect", testData.VeryHardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardIncorrect", testData.VeryHardQuestionsIncorrect);

                // Set the question lists
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredCorrectly", correctQuestions);
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredIncorrectly", incorrectQuestions);

                return tempManager;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating temp manager from reconstructed questions: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Splits a supplied question list by the stored IDs. An ID recorded as both correct and
        /// incorrect is kept only under correct, so no question card appears in both tabs.
        /// </summary>
        private TestQuestionBankManager CreateTempManagerFromLoadedQuestions(
            CompletedTestData testData,
            List<TestQuestion> testQuestions)
        {
            try
            {
                // Create hash sets for efficient lookup
                var correctHashes = testData.CorrectlyAnsweredQuestionHashes.ToHashSet();
                var incorrectHashes = testData.IncorrectlyAnsweredQuestionHashes.ToHashSet();

                // Debug: Check for hash overlaps between CorrectlyAnswered and IncorrectlyAnswered
                var overlappingHashes = correctHashes.Intersect(incorrectHashes).ToList();
                if (overlappingHashes.Any())
                {
                    System.Diagnostics.Debug.WriteLine($"DEBUG: Found {overlappingHashes.Count} overlapping hashes between CorrectlyAnswered and IncorrectlyAnswered!");
                    foreach (var hash in overlappingHashes.Take(3))
                    {
                        System.Diagnostics.Debug.WriteLine($"DEBUG: Overlapping hash {hash}");
                    }
                }

                // Filter loaded questions based on stored hashes
                var correctQuestions = testQuestions.Where(q => correctHashes.Contains(q.TestQuestionID)).ToList();
                var incorrectQuestions = testQuestions.Where(q => incorrectHashes.Contains(q.TestQuestionID)).ToList();

                // Overlapping hashes are shown as correct only
                if (overlappingHashes.Any())
                {
                    incorrectQuestions = incorrectQuestions.Where(q => !correctHashes.Contains(q.TestQuestionID)).ToList();
                }

                System.Diagnostics.Debug.WriteLine($"Categorized {correctQuestions.Count} correct, {incorrectQuestions.Count} incorrect questions from loaded data");

                // Reuses the shared builder, so all the stats are copied the same way as on the
                // hash path.
                return CreateTempManagerFromReconstructedQuestions(testData, correctQuestions, incorrectQuestions);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating temp manager from loaded questions: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Totals-only manager. The synopsis can show the numbers while both answer tabs stay
        /// empty.
        /// </summary>
        private TestQuestionBankManager CreateEmptyTempManager(CompletedTestData testData)
        {
            try
            {
                var tempManager = new TestQuestionBankManager(testData.Subject);

                // Set basic stats without questions
                var managerType = typeof(TestQuestionBankManager);
                SetPrivateProperty(tempManager, managerType, "QuestionsAnswered", testData.QuestionsAnswered);
                SetPrivateProperty(tempManager, managerType, "QuestionsCorrect", testData.QuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "TimeUsed", TimeSpan.FromSeconds(testData.TimeUsed));
                SetPrivateProperty(tempManager, managerType, "AverageTimePerQuestion", TimeSpan.FromSeconds(testData.AverageTimeToAnswerQuestions));

                // Set difficulty breakdowns
                SetPrivateProperty(tempManager, managerType, "EasyCorrect", testData.EasyQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "EasyIncorrect", testData.EasyQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateCorrect", testData.ModerateQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "ModerateIncorrect", testData.ModerateQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "HardCorrect", testData.HardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "HardIncorrect", testData.HardQuestionsIncorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardCorrect", testData.VeryHardQuestionsCorrect);
                SetPrivateProperty(tempManager, managerType, "VeryHardIncorrect", testData.VeryHardQuestionsIncorrect);

                // Set empty question lists
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredCorrectly", new List<TestQuestion>());
                SetPrivateProperty(tempManager, managerType, "QuestionsAnsweredIncorrectly", new List<TestQuestion>());

                return tempManager;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error creating empty temp manager: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Live path used straight after a test. Unlike InitializeWithoutSaving, it also starts
        /// SaveTestResultsToDatabase on a thread-pool thread without awaiting it, so the review
        /// appears before the save finishes and save errors are only logged. The tab switch and
        /// card fill are started as discarded tasks.
        /// </summary>
        public void Initialize(TestQuestionBankManager testQuestionBankManager)
        {
            _testQuestionBankManager = testQuestionBankManager ?? throw new ArgumentNullException(nameof(testQuestionBankManager));

            // Default to Synopsis (test already completed)
            _ = SwitchToTab(ReviewOption.Synopsis);
            _ = PopulateQuestionCardsAsync();

            // Configure the synopsis card with test data
            SynopsisCardControl.TestManager = _testQuestionBankManager;

            // Fire-and-forget: save test results to database only (don't await to prevent delays)
            _ = Task.Run(async () => await SaveTestResultsToDatabase());
        }

        // Initialize without saving - used for hash-based loading
        private void InitializeWithoutSaving(TestQuestionBankManager testQuestionBankManager)
        {
            // The manager is stored before PopulateQuestionCardsAsync runs, because that method
            // returns at once when the manager is null. The synopsis card gets the same instance.
            _testQuestionBankManager = testQuestionBankManager ?? throw new ArgumentNullException(nameof(testQuestionBankManager));

            // Set default selection but don't save (data already exists in database)
            _ = SwitchToTab(ReviewOption.Synopsis);
            _ = PopulateQuestionCardsAsync();

            // Configure the synopsis card with test data
            SynopsisCardControl.TestManager = _testQuestionBankManager;
        }

        // MARK: Event Handlers

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            // Clear preserved tab state so a fresh review always opens on Synopsis
            ClearPreservedTabState();

            // Puts the layout back to single-subject and scrolls everything to the top before
            // raising NavigateBackRequested, so a reused instance does not show the previous run's
            // Full layout.
            _isFullASTBTest = false;
            _isFullOARTest = false;
            ConfigureUIForTestType(false);
            ShowSecondaryTabs(false);
            ResetAllScrollPositions();

            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stores the current tab first, so returning from the report sheet reopens it. Stored
        /// results are used when present. Otherwise a minimal CompletedTestData is built from the
        /// manager.
        /// </summary>
        private async void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PreserveCurrentTabState();

                var testData = GetCompletedTestDataForReport();
                if (testData == null)
                {
                    testData = new CompletedTestData
                    {
                        Subject = _testQuestionBankManager?.TestSubject ?? TestSubject.MathKnowledgeSkills,
                        QuestionsAnswered = _testQuestionBankManager?.QuestionsAnswered ?? 0,
                        QuestionsCorrect = _testQuestionBankManager?.QuestionsCorrect ?? 0,
                        TimeUsed = _testQuestionBankManager?.TimeUsed.TotalSeconds ?? 0,
                        AverageTimeToAnswerQuestions = _testQuestionBankManager?.AverageTimePerQuestion.TotalSeconds ?? 0,
                        TestUUID = Guid.NewGuid(),
                        DateTaken = DateTime.Now
                    };
                }

                await ReportSheetPresenter.ShowWholeTestAsync(
                    completedTest: testData,
                    xamlRoot: this.XamlRoot);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing report: {ex}");
            }
        }

        /// <summary>
        /// Stores the tab before raising the event, so the view built on return restores the tab
        /// the question came from.
        /// </summary>
        private void OnQuestionExplanationRequested(object sender, TestQuestion testQuestion)
        {
            // Handle explanation request from question cards
            try
            {
                PreserveCurrentTabState();

                NavigateToExplanationRequested?.Invoke(this, testQuestion);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error requesting explanation: {ex}");
            }
        }

        // MARK: Synopsis and Academics Button Click Event Handlers

        private async void OnSynopsisButtonClick(object sender, RoutedEventArgs e)
        {
            // ResetScrollPosition reads _selectedOption, so it has to follow the switch. On
            // Synopsis it scrolls the synopsis viewer to the top.
            await SwitchToTab(ReviewOption.Synopsis);

            if (_isFullASTBTest)
                ShowSecondaryTabs(false);

            ResetScrollPosition();
        }

        private async void OnAcademicsButtonClick(object sender, RoutedEventArgs e)
        {
            // Opens the first academic subject in the plan's order. It returns silently when the
            // plan has no academic code or the subject has no matching tab. The Correct/Incorrect
            // row is shown before the questions load, so the filter is already back on Correct.
            var firstSubject = FullAstbSimulatorReviewUi.FirstAcademicSubject(_reviewPlanCodes);
            if (firstSubject is null)
                return;

            var firstOption = GetReviewOptionFromSubject(firstSubject.Value);
            if (firstOption is null)
                return;

            await SwitchToTab(firstOption.Value);
            ShowSecondaryTabs(true);
            await PopulateFullASTBSubjectQuestionsAsync(firstOption.Value);
            ResetScrollPosition();
        }

        private async void OnSimulatorsButtonClick(object sender, RoutedEventArgs e)
        {
            // For FTv2 runs, SwitchToTab also rebuilds the simulator detail content when this tab
            // opens.
            await SwitchToTab(ReviewOption.Simulators);
            ResetScrollPosition();
        }

        private void OnCorrectAnswersButtonClick(object sender, RoutedEventArgs e)
        {
            // The returned task is not awaited. SwitchToTab contains no await, though, so it has
            // finished before ResetScrollPosition reads the new tab.
            SwitchToTab(ReviewOption.CorrectAnswers);
            ResetScrollPosition();
        }

        private void OnIncorrectAnswersButtonClick(object sender, RoutedEventArgs e)
        {
            SwitchToTab(ReviewOption.IncorrectAnswers);
            ResetScrollPosition();
        }

        // MARK: Switch Logic

        private async Task SwitchToTab(ReviewOption option)
        {
            // Set first, because ShowSecondaryTabs' queued refresh and ResetScrollPosition both
            // read the selected tab.
            _selectedOption = option;

            // Update visibility of content sections
            SynopsisContent.Visibility = option == ReviewOption.Synopsis ? Visibility.Visible : Visibility.Collapsed;
            // Together with the lines around it, this leaves only the grid for option visible and
            // collapses every other content grid.
            CorrectAnswersContent.Visibility = option == ReviewOption.CorrectAnswers ? Visibility.Visible : Visibility.Collapsed;
            IncorrectAnswersContent.Visibility = option == ReviewOption.IncorrectAnswers ? Visibility.Visible : Visibility.Collapsed;

            // Always update subject content visibility (for Full ASTB)
            MathContent.Visibility = option == ReviewOption.Math ? Visibility.Visible : Visibility.Collapsed;
            ReadingContent.Visibility = option == ReviewOption.Reading ? Visibility.Visible : Visibility.Collapsed;
            MechanicalContent.Visibility = option == ReviewOption.Mechanical ? Visibility.Visible : Visibility.Collapsed;
            AviationContent.Visibility = option == ReviewOption.Aviation ? Visibility.Visible : Visibility.Collapsed;
            SimulatorsContent.Visibility = option == ReviewOption.Simulators ? Visibility.Visible : Visibility.Collapsed;

            // FTv2 reviews let ApplyFtv2ThreeTierChrome decide row visibility. The legacy Full
            // layout shows the Correct/Incorrect row only for subject tabs, and only when it is
            // not already visible, because showing it resets the filter and queues a refresh.
            if (_isFullTestV2Review)
            {
                ApplyFtv2ThreeTierChrome(option);
                UpdateFtv2TopTabStates(option);
            }
            else if (_isFullASTBTest && option == ReviewOption.Synopsis)
            {
                ShowSecondaryTabs(false);
            }
            else if (_isFullASTBTest && IsAcademicReviewOption(option)
                && SecondaryTabsScrollViewer.Visibility != Visibility.Visible)
            {
                ShowSecondaryTabs(true);
            }

            // Update tab button states
            VisualStateManager.GoToState(SynopsisButton, option == ReviewOption.Synopsis ? "Selected" : "Unselected", true);

            // Visual states are set only on buttons visible in the current layout. A hidden button
            // keeps its last state until a switch made while it is visible updates it.
            if (CorrectAnswersButton.Visibility == Visibility.Visible)
            {
                VisualStateManager.GoToState(CorrectAnswersButton, option == ReviewOption.CorrectAnswers ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(IncorrectAnswersButton, option == ReviewOption.IncorrectAnswers ? "Selected" : "Unselected", true);
            }

            if (MathButton.Visibility == Visibility.Visible)
            {
                VisualStateManager.GoToState(MathButton, option == ReviewOption.Math ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(ReadingButton, option == ReviewOption.Reading ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(MechanicalButton, option == ReviewOption.Mechanical ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(AviationButton, option == ReviewOption.Aviation ? "Selected" : "Unselected", true);
            }

            // Academics counts as Selected for any of the four subject tabs. The "anit" layout has
            // no Academics button, so Aviation and Simulators get their states set directly there.
            if (AcademicsButton.Visibility == Visibility.Visible)
            {
                bool academicSelected = IsAcademicReviewOption(option);
                VisualStateManager.GoToState(AcademicsButton, academicSelected ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(SimulatorsButton, option == ReviewOption.Simulators ? "Selected" : "Unselected", true);
            }
            else if (_ftv2UsesAnitTopRowLayout)
            {
                VisualStateManager.GoToState(AviationButton, option == ReviewOption.Aviation ? "Selected" : "Unselected", true);
                VisualStateManager.GoToState(SimulatorsButton, option == ReviewOption.Simulators ? "Selected" : "Unselected", true);
            }

            // Special handling for Synopsis button in Full ASTB mode
            if (_isFullASTBTest && option == ReviewOption.Synopsis)
            {
                // Hides the Correct/Incorrect row on a Full-run Synopsis whichever branch ran
                // above, FTv2 included.
                ShowSecondaryTabs(false);
            }

            // Special handling for Simulators tab rendering
            if (_isFullTestV2Review && option == ReviewOption.Simulators)
            {
                // The simulator detail is rebuilt on every visit, from the cached cards or from
                // placeholders, after the Correct/Incorrect row is hidden.
                ShowSecondaryTabs(false);
                PopulateSimulatorsDetailContent();
            }

            // Keeps the two filter buttons in step with _selectedAnswerFilter whenever their row
            // ends up visible.
            if (SecondaryTabsScrollViewer.Visibility == Visibility.Visible)
            {
                UpdateAnswerFilterButtonStates();
            }
        }



        /// <summary>
        /// Sets the baseline tab and synopsis layout. ApplyFullTestV2ReviewChrome may rearrange it
        /// later for Full runs. The Full branch leaves the Academics and Simulators buttons as they
        /// are, while the single-subject branch collapses both along with the simulator detail
        /// host.
        /// </summary>
        private void ConfigureUIForTestType(bool isFullASTB)
        {
            if (isFullASTB)
            {
                // Full ASTB test UI
                SynopsisButton.Visibility = Visibility.Visible;
                CorrectAnswersButton.Visibility = Visibility.Collapsed; // Hide single-test correct answers tab
                IncorrectAnswersButton.Visibility = Visibility.Collapsed; // Hide single-test incorrect answers tab
                MathButton.Visibility = Visibility.Visible;
                ReadingButton.Visibility = Visibility.Visible;
                MechanicalButton.Visibility = Visibility.Visible;
                // An OAR run has no Aviation subtest tab, and its title names OAR.
                AviationButton.Visibility = _isFullOARTest ? Visibility.Collapsed : Visibility.Visible;
                NavBarTitleTextBlock.Text = _isFullOARTest ? "Result - Full OAR" : "Result";

                // Show synopsis cards for Full ASTB, hide single synopsis
                SynopsisCardControl.Visibility = Visibility.Collapsed;
                // The four subject cards replace the single synopsis card. Which of them stay
                // visible is decided later by the subtest results and the plan codes.
                FullASTBSynopsisContainer.Visibility = Visibility.Visible;
                
                // Show secondary tabs for Full ASTB subject navigation
                SecondaryTabsScrollViewer.Visibility = Visibility.Collapsed; // Initially hidden, shown when Math or Reading is selected
                SecondaryDividerLine.Visibility = Visibility.Collapsed;      // Initially hidden with secondary tabs
            }
            else
            {
                // Single ASTB subject test UI
                SynopsisButton.Visibility = Visibility.Visible;
                CorrectAnswersButton.Visibility = Visibility.Visible;
                IncorrectAnswersButton.Visibility = Visibility.Visible;
                MathButton.Visibility = Visibility.Collapsed;
                ReadingButton.Visibility = Visibility.Collapsed;
                MechanicalButton.Visibility = Visibility.Collapsed;
                AviationButton.Visibility = Visibility.Collapsed;
                AcademicsButton.Visibility = Visibility.Collapsed;
                SimulatorsButton.Visibility = Visibility.Collapsed; // Hide Simulators tab in Single ASTB test view
                SimulatorsSynopsisDetailHost.Visibility = Visibility.Collapsed;

                // Show result landing title for single ASTB subject test
                NavBarTitleTextBlock.Text = "Result";

                // Show single synopsis, hide full ASTB cards
                SynopsisCardControl.Visibility = Visibility.Visible;
                FullASTBSynopsisContainer.Visibility = Visibility.Collapsed;
                
                // Secondary tabs start hidden for single ASTB subjects
                SecondaryTabsScrollViewer.Visibility = Visibility.Collapsed;
                SecondaryDividerLine.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Showing the row resets the filter to Correct. Then, on the dispatcher, it syncs the
        /// button states and reloads the current subject's cards. The filter buttons may not be
        /// loaded yet just after the row becomes visible, so in that case the work is retried after
        /// a 16 ms delay. Hiding the row changes only visibility.
        /// </summary>
        private void ShowSecondaryTabs(bool show)
        {
            SecondaryTabsScrollViewer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            SecondaryDividerLine.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            if (show)
            {
                // Initialize filter to Correct when showing tabs
                _selectedAnswerFilter = AnswerFilter.Correct;

                // Use dispatcher queue with higher priority to ensure immediate visibility
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.High, () =>
                {
                    try
                    {
                        // First attempt: Check if controls are already visible
                        if (FullASTBCorrectAnswersButton != null &&
                            FullASTBIncorrectAnswersButton != null &&
                            FullASTBCorrectAnswersButton.IsLoaded &&
                            FullASTBIncorrectAnswersButton.IsLoaded)
                        {
                            UpdateAnswerFilterButtonStates();
                            RefreshCurrentSubtestContent();
                        }
                        else
                        {
                            // If not visible yet, wait briefly and try again
                            Task.Delay(16).ContinueWith(_ =>
                            {
                                // ContinueWith runs on a thread-pool thread, so the UI work is
                                // posted back to the dispatcher before any element is touched.
                                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, () =>
                                {
                                    try
                                    {
                                        UpdateAnswerFilterButtonStatesWithRetry();
                                        RefreshCurrentSubtestContent();
                                    }
                                    catch (Exception delayedEx)
                                    {
                                        CrashLog.Write("review_secondary_tabs_delayed", delayedEx);
                                    }
                                });
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        CrashLog.Write("review_secondary_tabs", ex);
                    }
                });
            }
        }

        /// <summary>
        /// Order matters here: SwitchToTab sets the tab, ShowSecondaryTabs resets the filter to
        /// Correct, and then the subject's correct answers load. The refresh queued by
        /// ShowSecondaryTabs loads the same content a second time later.
        /// </summary>
        private async void OnMathButtonClick(object sender, RoutedEventArgs e)
        {
            await SwitchToTab(ReviewOption.Math);
            ShowSecondaryTabs(true);
            await PopulateFullASTBSubjectQuestionsAsync(ReviewOption.Math);
            ResetScrollPosition();
        }

        private async void OnReadingButtonClick(object sender, RoutedEventArgs e)
        {
            await SwitchToTab(ReviewOption.Reading);
            ShowSecondaryTabs(true);
            await PopulateFullASTBSubjectQuestionsAsync(ReviewOption.Reading);
            ResetScrollPosition();
        }

        private async void OnMechanicalButtonClick(object sender, RoutedEventArgs e)
        {
            await SwitchToTab(ReviewOption.Mechanical);
            ShowSecondaryTabs(true);
            await PopulateFullASTBSubjectQuestionsAsync(ReviewOption.Mechanical);
            ResetScrollPosition();
        }

        private async void OnAviationButtonClick(object sender, RoutedEventArgs e)
        {
            await SwitchToTab(ReviewOption.Aviation);
            ShowSecondaryTabs(true);
            await PopulateFullASTBSubjectQuestionsAsync(ReviewOption.Aviation);
            ResetScrollPosition();
        }

        // Event handlers for Full ASTB secondary navigation buttons
        private void OnFullASTBCorrectAnswersButtonClick(object sender, RoutedEventArgs e)
        {
            // Reloads the current subject with the new filter. RefreshCurrentSubtestContent does
            // nothing outside Full runs or on Synopsis.
            _selectedAnswerFilter = AnswerFilter.Correct;
            UpdateAnswerFilterButtonStates();
            RefreshCurrentSubtestContent();
        }

        private void OnFullASTBIncorrectAnswersButtonClick(object sender, RoutedEventArgs e)
        {
            _selectedAnswerFilter = AnswerFilter.Incorrect;
            UpdateAnswerFilterButtonStates();
            RefreshCurrentSubtestContent();
        }

        /// <summary>
        /// Null checks keep this usable before the filter buttons exist. Any exception from a state
        /// change is only logged.
        /// </summary>
        private void UpdateAnswerFilterButtonStates()
        {
            try
            {
                if (FullASTBCorrectAnswersButton != null && FullASTBIncorrectAnswersButton != null)
                {
                    // Update Correct button state
                    VisualStateManager.GoToState(FullASTBCorrectAnswersButton,
                        _selectedAnswerFilter == AnswerFilter.Correct ? "Selected" : "Unselected", true);

                    // Update Incorrect button state
                    VisualStateManager.GoToState(FullASTBIncorrectAnswersButton,
                        _selectedAnswerFilter == AnswerFilter.Incorrect ? "Selected" : "Unselected", true);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error updating answer filter button states: {ex}");
            }
        }

        /// <summary>
        /// Checks up to five times, 16 ms apart through the dispatcher, whether both filter buttons
        /// are loaded. On the fifth try it applies the states anyway. Example: if the buttons load
        /// before the third check, the third call updates them and nothing more is scheduled.
        /// </summary>
        private void UpdateAnswerFilterButtonStatesWithRetry()
        {
            // Fallback retry method for edge cases
            int retryCount = 0;
            const int maxRetries = 5;

            // The local function captures retryCount, so each call scheduled later sees the count
            // already incremented.
            void TryUpdateButtonStates()
            {
                retryCount++;

                if (FullASTBCorrectAnswersButton != null && FullASTBIncorrectAnswersButton != null &&
                    FullASTBCorrectAnswersButton.IsLoaded && FullASTBIncorrectAnswersButton.IsLoaded)
                {
                    UpdateAnswerFilterButtonStates();
                }
                else if (retryCount < maxRetries)
                {
                    // Try again after a minimal delay
                    Task.Delay(16).ContinueWith(_ =>
                    {
                        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, TryUpdateButtonStates);
                    });
                }
                else
                {
                    // Last resort - just call it once more
                    UpdateAnswerFilterButtonStates();
                }
            }

            TryUpdateButtonStates();
        }

        /// <summary>
        /// Skipped when there is no manager. Otherwise it reloads the selected tab without waiting.
        /// For a non-subject tab such as Simulators the populate call finds no subject and changes
        /// nothing.
        /// </summary>
        private void RefreshCurrentSubtestContent()
        {
            try
            {
                if (!_isFullASTBTest || _selectedOption == ReviewOption.Synopsis)
                    return;

                if (_testQuestionBankManager == null)
                    return;

                _ = PopulateFullASTBSubjectQuestionsAsync(_selectedOption);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error refreshing current subtest content: {ex}");
            }
        }

        // MARK: Data Loading and UI Updates

        private async Task PopulateQuestionCardsAsync()
        {
            // Fills the single-subject Correct and Incorrect grids from the manager. In a Full run
            // with a subject tab selected, both lists are first narrowed to that subject. Both
            // grids are cleared first, so an empty list leaves an empty tab.
            if (_testQuestionBankManager == null)
                return;

            try
            {
                // Get all questions answered correctly and incorrectly
                var correctQuestions = _testQuestionBankManager.QuestionsAnsweredCorrectly;
                var incorrectQuestions = _testQuestionBankManager.QuestionsAnsweredIncorrectly;

                // For academic subdivisions in Full Test mode, filter by subject
                if (_isFullASTBTest && _selectedOption != ReviewOption.Synopsis)
                {
                    // Non-subject tabs such as Simulators map to null and keep the unfiltered
                    // lists.
                    var targetSubject = GetSubjectFromReviewOption(_selectedOption);
                    if (targetSubject.HasValue)
                    {
                        correctQuestions = FilterQuestionsBySubject(correctQuestions, targetSubject.Value);
                        incorrectQuestions = FilterQuestionsBySubject(incorrectQuestions, targetSubject.Value);
                    }
                }

                // Clear existing question cards
                ClearQuestionCards();

                System.Diagnostics.Debug.WriteLine($"PopulateQuestionCards: Found {correctQuestions.Count} correct, {incorrectQuestions.Count} incorrect questions");

                // Populate correct answers section
                if (correctQuestions.Any())
                {
                    PopulateQuestionSection(CorrectAnswersContent, correctQuestions, "correct");
                    System.Diagnostics.Debug.WriteLine($"Populated {correctQuestions.Count} correct question cards");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("No correct questions to populate, but loading state will be cleared");
                }

                // Populate incorrect answers section
                if (incorrectQuestions.Any())
                {
                    PopulateQuestionSection(IncorrectAnswersContent, incorrectQuestions, "incorrect");
                    System.Diagnostics.Debug.WriteLine($"Populated {incorrectQuestions.Count} incorrect question cards");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine("No incorrect questions to populate, but loading state will be cleared");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error populating question cards: {ex}");
            }
        }

        /// <summary>
        /// Expects the grid's first child to be a ScrollViewer whose content is a StackPanel. Any
        /// other shape adds nothing. Each card forwards its explanation request through
        /// OnQuestionExplanationRequested.
        /// </summary>
        private void PopulateQuestionSection(Grid sectionGrid, List<TestQuestion> questions, string sectionType)
        {
            // Find the StackPanel inside the ScrollViewer
            if (sectionGrid.Children.FirstOrDefault() is ScrollViewer scrollViewer &&
                scrollViewer.Content is StackPanel questionPanel)
            {
                // Clear any existing cards
                questionPanel.Children.Clear();

                // Add question cards
                foreach (var question in questions)
                {
                    // A 20 px margin above and below each card leaves 40 px between neighbouring
                    // cards.
                    var questionCard = new Cards.TestReviewQuestionCard()
                    {
                        TestQuestion = question,
                        HorizontalAlignment = HorizontalAlignment.Center, // Center the card horizontally
                        Margin = new Thickness(0, 20, 0, 20) // Add spacing between cards
                    };

                    // Subscribe to explanation request events
                    questionCard.ExplanationRequested += OnQuestionExplanationRequested;

                    questionPanel.Children.Add(questionCard);
                }

                System.Diagnostics.Debug.WriteLine($"Loading UI disabled - questions displayed instantly for {sectionType}");
            }
        }

        /// <summary>
        /// Only the two single-subject grids are cleared. The subject grids are cleared one at a
        /// time by PopulateFullASTBSubjectQuestionsAsync.
        /// </summary>
        private void ClearQuestionCards()
        {
            ClearSectionCards(CorrectAnswersContent);
            ClearSectionCards(IncorrectAnswersContent);
        }

        /// <summary>
        /// Uses the same ScrollViewer-then-StackPanel shape as PopulateQuestionSection and does
        /// nothing for any other layout.
        /// </summary>
        private void ClearSectionCards(Grid sectionGrid)
        {
            if (sectionGrid.Children.FirstOrDefault() is ScrollViewer scrollViewer &&
                scrollViewer.Content is StackPanel questionPanel)
            {
                questionPanel.Children.Clear();
            }
        }

        /// <summary>
        /// Only Synopsis and the two single-subject answer tabs map to a scroll viewer, so subject
        /// and Simulators tabs do not scroll. ChangeView with animation disabled jumps straight to
        /// the top.
        /// </summary>
        private void ResetScrollPosition()
        {
            try
            {
                // Reset scroll position for the currently selected tab
                ScrollViewer? currentScrollViewer = null;

                switch (_selectedOption)
                {
                    case ReviewOption.Synopsis:
                        currentScrollViewer = SynopsisScrollViewer;
                        break;
                    case ReviewOption.CorrectAnswers:
                        currentScrollViewer = CorrectAnswersScrollViewer;
                        break;
                    case ReviewOption.IncorrectAnswers:
                        currentScrollViewer = IncorrectAnswersScrollViewer;
                        break;
                }

                // Scroll to top (0, 0)
                currentScrollViewer?.ChangeView(null, 0, null, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error resetting scroll position: {ex}");
            }
        }

        /// <summary>
        /// Also covers the four subject viewers, unlike ResetScrollPosition. Done leaves through
        /// this, so a reused instance starts at the top on every tab.
        /// </summary>
        private void ResetAllScrollPositions()
        {
            try
            {
                // Reset all scroll viewers to top (0, 0)
                SynopsisScrollViewer?.ChangeView(null, 0, null, true);
                CorrectAnswersScrollViewer?.ChangeView(null, 0, null, true);
                IncorrectAnswersScrollViewer?.ChangeView(null, 0, null, true);
                MathScrollViewer?.ChangeView(null, 0, null, true);
                ReadingScrollViewer?.ChangeView(null, 0, null, true);
                MechanicalScrollViewer?.ChangeView(null, 0, null, true);
                AviationScrollViewer?.ChangeView(null, 0, null, true);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error resetting all scroll positions: {ex}");
            }
        }

        // MARK: Database Integration

        private async Task SaveTestResultsToDatabase()
        {
            // Runs on a thread-pool thread when started from Initialize. It asks the detection
            // service whether this subject belongs to a Full run and under which shared id, then
            // saves through StandardTestDataService. A false result means nothing was stored, and
            // that is only logged.
            try
            {
                if (_testQuestionBankManager == null)
                    return;

                // Determine if this is a Full ASTB test
                var (isFullASTB, fullASTBSharedUUID) = await FullASTBDetectionService.CheckFullASTBStatusAsync(_testQuestionBankManager.TestSubject);

                // Route every save through the unified StandardTestDataService so questions and
                // session rows get persisted together.
                var standardDataService = new StandardTestDataService();
                var didPersist = await standardDataService.SaveTestResultAsync(
                    testManager: _testQuestionBankManager,
                    isFullASTB: isFullASTB,
                    sharedUUID: fullASTBSharedUUID);

                // Only a save that succeeded notifies the app that progress data changed.
                if (didPersist)
                {
                    var savedMessage = isFullASTB
                        ? $"{_testQuestionBankManager.TestSubject} (Full ASTB)"
                        : _testQuestionBankManager.TestSubject.ToString();
                    System.Diagnostics.Debug.WriteLine($"StandardTestDataService saved test results successfully ({savedMessage})");
                    // Keep the user-level progress data in sync while the review is visible.
                    App.NotifyUserProgressDataChanged();
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine(
                        "SaveTestResultsToDatabase: StandardTestDataService did not persist " +
                        "(QuestionBankManager or subject mapping). Results may be missing from Firestore.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving test results to database: {ex}");
            }
        }

        // MARK: Full ASTB Detection

        // Reconstruct questions for a specific subject tab from the already-registered per-subtest
        // hashsets, using the subject-sliced aggregation service.
        private async Task<SubjectQuestionData?> ReconstructQuestionsForSubjectAsync(ReviewOption subjectOption)
        {
            // Returns null when the tab has no subject, when no stored run id exists (the
            // live-manager path), or when the aggregation service has no data for the subject. The
            // caller then leaves the grid as it was.
            try
            {
                var targetSubject = GetSubjectFromReviewOption(subjectOption);
                if (!targetSubject.HasValue)
                    return null;

                // Full ASTB subtests share one identifier (SharedUUID, or TestUUID when absent).
                string? fullASTBIdentifier = GetFullASTBIdentifier();
                if (string.IsNullOrEmpty(fullASTBIdentifier))
                {
                    System.Diagnostics.Debug.WriteLine($"[Reconstruct] No Full ASTB identifier - bailing out");
                    return null;
                }

                // SUBJECT-SLICED fetch: only read the subtest data whose TestSubject
                // matches the requested tab, instead of pulling the whole run and filtering
                // client-side.
                var aggregation = new FullASTBAggregationService();
                // Only this subject's hash lists are fetched for the run.
                var subjectData = await aggregation.GetSubjectDataAsync(fullASTBIdentifier, targetSubject.Value);
                if (subjectData == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[Reconstruct] No subject data for {targetSubject.Value}.");
                    return null;
                }

                // Reconstruct TestQuestion objects from the hashes for this subject only.
                var reconstructionService = TestQuestionReconstructionService.Instance;

                List<TestQuestion> correctQuestions = new();
                List<TestQuestion> incorrectQuestions = new();

                // Missing hash lists are treated as empty, so reconstruction always gets two
                // lists.
                var correctHashes = subjectData.CorrectHashes ?? new List<string>();
                var incorrectHashes = subjectData.IncorrectHashes ?? new List<string>();

                // Diagnostic: verify there's no overlap between CorrectlyAnswered and IncorrectlyAnswered hashes
                var hashOverlap = correctHashes.Intersect(incorrectHashes).ToList();
                // Overlap in the stored hashes is only logged here. Duplicates are settled after
                // reconstruction by question ID.
                if (hashOverlap.Any())
                {
                    System.Diagnostics.Debug.WriteLine($"[Reconstruct] WARNING: {hashOverlap.Count} hashes appear in both CorrectlyAnswered and IncorrectlyAnswered!");
                    foreach (var hash in hashOverlap.Take(3))
                    {
                        System.Diagnostics.Debug.WriteLine($"[Reconstruct]   Overlapping hash: {hash}");
                    }
                }
                
                System.Diagnostics.Debug.WriteLine($"[Reconstruct] Before Reconstruction: Correct Hashes({correctHashes.Count}), Incorrect Hashes({incorrectHashes.Count})");
                
                // Reconstruction is limited to the tab's subject.
                var (reconCorrect, reconIncorrect) = await reconstructionService.ReconstructQuestionsFromHashesAsync(
                    correctHashes, incorrectHashes, targetSubject.Value);

                correctQuestions = reconCorrect;
                incorrectQuestions = reconIncorrect;

                // Diagnostic: Check for overlapping question IDs between result sets
                var correctQuestionIds = correctQuestions.Select(q => q.TestQuestionID).ToHashSet();
                var incorrectQuestionIds = incorrectQuestions.Select(q => q.TestQuestionID).ToHashSet();
                var questionIdOverlap = correctQuestionIds.Intersect(incorrectQuestionIds).ToList();
                
                System.Diagnostics.Debug.WriteLine($"[Reconstruct] After Reconstruction: Correct Qs({correctQuestions.Count}), Incorrect Qs({incorrectQuestions.Count})");
                
                // A question rebuilt into both lists is kept only under correct, the same rule the
                // loaded-questions path uses.
                if (questionIdOverlap.Any())
                {
                    System.Diagnostics.Debug.WriteLine($"[Reconstruct] WARNING: {questionIdOverlap.Count} questions appear in BOTH correct and incorrect result sets after reconstruction!");
                    foreach (var qId in questionIdOverlap.Take(3))
                    {
                        System.Diagnostics.Debug.WriteLine($"[Reconstruct]   Overlapping QuestionID: {qId}");
                    }
                    
                    // Remove overlaps from incorrect list (prefer to show as correct)
                    incorrectQuestions = incorrectQuestions.Where(q => !correctQuestionIds.Contains(q.TestQuestionID)).ToList();
                    System.Diagnostics.Debug.WriteLine($"[Reconstruct] Removed overlaps. Final: Correct Qs({correctQuestions.Count}), Incorrect Qs({incorrectQuestions.Count})");
                }
                
                System.Diagnostics.Debug.WriteLine($"[Reconstruct] Reconstructed for {targetSubject.Value}: {correctQuestions.Count} correct, {incorrectQuestions.Count} incorrect");
                System.Diagnostics.Debug.WriteLine($"[Reconstruct] Local DB verified positions → Correct: [{string.Join(", ", correctQuestions.Select(q => q.TestQuestionID))}], Incorrect: [{string.Join(", ", incorrectQuestions.Select(q => q.TestQuestionID))}]");

                // Both lists are returned even when one is empty, so the caller's answer filter
                // still picks a side.
                return new SubjectQuestionData
                {
                    CorrectQuestions = correctQuestions,
                    IncorrectQuestions = incorrectQuestions
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error reconstructing questions for subject {subjectOption}: {ex}");
                return null;
            }
        }

        // Helper class for returning reconstructed subject question data
        private class SubjectQuestionData
        {
            /// <summary>
            /// Both lists start empty, so a caller that sets only one still reads an empty list for
            /// the other.
            /// </summary>
            public List<TestQuestion> CorrectQuestions { get; set; } = new();
            public List<TestQuestion> IncorrectQuestions { get; set; } = new();
        }

        // Get Full ASTB identifier from completed test data
        private string? GetFullASTBIdentifier()
        {
            // Applies the same rule as the init paths: SharedUUID unless it is null or empty, else
            // TestUUID. It returns null only when no completed test data is held.
            if (_currentTestData != null)
            {
                // Use SharedUUID if available (actual Full ASTB), otherwise use TestUUID (could be OAR run)
                return string.IsNullOrEmpty(_currentTestData.SharedUUID)
                    ? _currentTestData.TestUUID.ToString()
                    : _currentTestData.SharedUUID;
            }

            return null;
        }

        // Map review options to test subjects
        private TestSubject? GetSubjectFromReviewOption(ReviewOption option)
        {
            // The inverse of GetReviewOptionFromSubject. Non-subject tabs map to null, which
            // callers read as "do not filter by subject".
            return option switch
            {
                ReviewOption.Math => TestSubject.MathKnowledgeSkills,
                ReviewOption.Reading => TestSubject.ReadingComprehension,
                ReviewOption.Mechanical => TestSubject.MechanicalComprehension,
                ReviewOption.Aviation => TestSubject.AviationNauticalInformation,
                _ => null
            };
        }

        // Filter questions by subject
        private List<TestQuestion> FilterQuestionsBySubject(List<TestQuestion> questions, TestSubject subject)
        {
            // q.Subject is a collection, so a question tagged with several subjects appears under
            // each of them. An empty input comes back as the same list instance, not a copy.
            if (!questions.Any())
                return questions;

            return questions.Where(q => q.Subject.Contains(subject)).ToList();
        }

        // Populate questions for Full ASTB subject tests
        private async Task PopulateFullASTBSubjectQuestionsAsync(ReviewOption subjectOption)
        {
            // Prefers the manager's lists and rebuilds from this subject's stored hashes only when
            // both lists are empty. Either source is then filtered by subject, one side is picked
            // by the filter, and the subject's grid is cleared and refilled. Example: on the Math
            // tab with filter Incorrect, a manager holding 3 Math and 2 Reading incorrect
            // questions shows the 3 Math cards.
            try
            {
                // For legacy compatibility, try to get from manager first
                // Use materialized question objects (not just hashesets)
                var correctQuestions = new List<TestQuestion>();
                var incorrectQuestions = new List<TestQuestion>();
                
                // The ?? guards cover a manager whose lists were never set, for example when
                // reflection could not write them.
                if (_testQuestionBankManager != null)
                {
                    correctQuestions = _testQuestionBankManager.QuestionsAnsweredCorrectly ?? new List<TestQuestion>();
                    incorrectQuestions = _testQuestionBankManager.QuestionsAnsweredIncorrectly ?? new List<TestQuestion>();
                }

                // Reconstruct from the stored subject hashes when the manager has no questions
                if (!correctQuestions.Any() && !incorrectQuestions.Any())
                {
                    var reconstructedData = await ReconstructQuestionsForSubjectAsync(subjectOption);
                    if (reconstructedData != null)
                    {
                        // Use the subject-specific questions directly
                        // since we reconstructed only from this subject's hashes
                        correctQuestions = reconstructedData.CorrectQuestions;
                        incorrectQuestions = reconstructedData.IncorrectQuestions;
                    }
                    else
                    {
                        // With no rebuilt data the method returns before clearing, so the grid
                        // keeps its current cards.
                        return;
                    }
                }

                // Filter the reconstructed (or manager-loaded) question lists strictly by the
                // selected subject tab so every subtest result displays ONLY its own subject's questions.
                var targetSubject = GetSubjectFromReviewOption(subjectOption);
                if (targetSubject.HasValue)
                {
                    var filteredCorrectQuestions = FilterQuestionsBySubject(correctQuestions, targetSubject.Value);
                    var filteredIncorrectQuestions = FilterQuestionsBySubject(incorrectQuestions, targetSubject.Value);

                    // Full ASTB subject tabs behave like single ASTB subtest results: users browse
                    // either "Correct" or "Incorrect" questions for the selected subject.
                    var questionsToDisplay = _selectedAnswerFilter == AnswerFilter.Correct
                        ? filteredCorrectQuestions
                        : filteredIncorrectQuestions;

                    System.Diagnostics.Debug.WriteLine(
                        $"[PopulateFullASTBSubjectQuestionsAsync] Subject {targetSubject.Value}: " +
                        $"{filteredCorrectQuestions.Count} correct, {filteredIncorrectQuestions.Count} incorrect " +
                        $"(filter={_selectedAnswerFilter})");

                    // Clear existing question cards before populating the current subject/filter
                    Grid sectionGrid;
                    switch (subjectOption)
                    {
                        case ReviewOption.Math:        sectionGrid = MathContent; break;
                        case ReviewOption.Reading:     sectionGrid = ReadingContent; break;
                        case ReviewOption.Mechanical:  sectionGrid = MechanicalContent; break;
                        case ReviewOption.Aviation:    sectionGrid = AviationContent; break;
                        default: sectionGrid = null!; break;
                    }

                    if (sectionGrid != null)
                    {
                        ClearSectionCards(sectionGrid);
                        // An empty chosen side leaves the grid cleared.
                        if (questionsToDisplay.Any())
                        {
                            var filterType = _selectedAnswerFilter == AnswerFilter.Correct ? "correct" : "incorrect";
                            PopulateQuestionSection(sectionGrid, questionsToDisplay, filterType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error populating Full ASTB question cards for {subjectOption}: {ex}");
            }
        }

        // Setup synopsis cards for Full ASTB test
        private async Task SetupFullASTBSynopsisCardsAsync(string fullASTBIdentifier)
        {
            // Fetches each subtest's CompletedTestData for the run id and hands it to the card for
            // that subject. Subjects with no result keep whatever data the card already had, and
            // results for other subjects are ignored. On any failure the view falls back to the
            // single synopsis card.
            try
            {
                System.Diagnostics.Debug.WriteLine($"SetupFullASTBSynopsisCards: Starting for {fullASTBIdentifier}");

                // Get individual subtest results using aggregation service
                var aggregationService = new FullASTBAggregationService();
                var subtestResults = await aggregationService.GetIndividualSubtestsAsync(fullASTBIdentifier);

                System.Diagnostics.Debug.WriteLine($"SetupFullASTBSynopsisCards: Got {subtestResults.Count} subtest results");

                foreach (var subtest in subtestResults)
                {
                    System.Diagnostics.Debug.WriteLine($"Subtest {subtest.Subject}: {subtest.QuestionsAnswered} questions, {subtest.QuestionsCorrect} correct, {subtest.TimeUsed}s");
                }

                // Show Full ASTB synopsis container and set up all 4 cards
                SynopsisCardControl.Visibility = Visibility.Collapsed;
                FullASTBSynopsisContainer.Visibility = Visibility.Visible;

                // Set before the plan codes are applied. ApplySynopsisCardsForPlan can override it
                // once codes exist.
                AviationSynopsisCard.Visibility = _isFullOARTest ? Visibility.Collapsed : Visibility.Visible;

                // Map subtest results to the appropriate cards
                var subjectCardMap = new Dictionary<TestSubject, Cards.SynopsisCard>
                {
                    { TestSubject.MathKnowledgeSkills, MathSynopsisCard },
                    { TestSubject.ReadingComprehension, ReadingSynopsisCard },
                    { TestSubject.MechanicalComprehension, MechanicalSynopsisCard },
                    { TestSubject.AviationNauticalInformation, AviationSynopsisCard }
                };
                
                var populatedCount = 0;
                foreach (var subtestResult in subtestResults)
                {
                    // TryGetValue skips subjects with no card, and a failure on one card does not
                    // stop the others from being filled.
                    if (subjectCardMap.TryGetValue(subtestResult.Subject, out var card))
                    {
                        try
                        {
                            System.Diagnostics.Debug.WriteLine($"Setting {subtestResult.Subject} with {subtestResult.QuestionsAnswered} questions, {subtestResult.QuestionsCorrect} correct");
                            card.CompletedTestData = subtestResult;
                            System.Diagnostics.Debug.WriteLine($"Card {subtestResult.Subject} has {card.CompletedTestData?.QuestionsAnswered} questions, {card.CompletedTestData?.QuestionsCorrect} correct");
                            populatedCount++;
                        }
                        catch (Exception cardEx)
                        {
                            System.Diagnostics.Debug.WriteLine($"Error setting {subtestResult.Subject} card: {cardEx}");
                        }
                    }
                }

                System.Diagnostics.Debug.WriteLine($"SetupFullASTBSynopsisCards: Successfully populated {populatedCount}/4 cards");

                // Does nothing while _reviewPlanCodes is empty, which it is right after
                // ResetFullRunReviewState. The chrome step calls it again once the plan is loaded.
                ApplySynopsisCardsForPlan();
                this.UpdateLayout();

                System.Diagnostics.Debug.WriteLine($"SetupFullASTBSynopsisCards: Completed for {fullASTBIdentifier}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error setting up Full ASTB synopsis cards: {ex}");

                // Fallback to single synopsis
                SynopsisCardControl.Visibility = Visibility.Visible;
                FullASTBSynopsisContainer.Visibility = Visibility.Collapsed;
            }
        }

        // Setup synopsis cards for Full ASTB current test (single subject but in full mode)
        private async Task SetupFullASTBSynopsisCardsForCurrentTest()
        {
            // First looks for a Full test completed within the last hour of local time and, if one
            // exists, shows its aggregated cards. Otherwise the current manager's results go on
            // its subject's card and empty data on the other three. Any failure, including a
            // missing manager, falls back to the single synopsis card.
            try
            {
                // Try to load any existing Full ASTB test for proper statistical comparison
                try
                {
                    var dataService = new StandardTestDataService();
                    var recentCompletedTests = await dataService.LoadCompletedTestsAsync();

                    // Find most recent Full ASTB test
                    var latestFullASTBTest = recentCompletedTests
                        .Where(test => test.IsFullASTB && test.CompletedAt > DateTime.Now.AddHours(-1)) // Only recent tests
                        .OrderByDescending(test => test.CompletedAt)
                        .FirstOrDefault();

                    // The most recent qualifying test wins when several match. Its run id follows
                    // the usual SharedUUID-else-TestUUID rule.
                    if (latestFullASTBTest != null)
                    {
                        var fullASTBIdentifier = !string.IsNullOrEmpty(latestFullASTBTest.SharedUUID)
                            ? latestFullASTBTest.SharedUUID
                            : latestFullASTBTest.TestUUID.ToString();

                        // Use existing Full ASTB aggregation to get all 4 subtest results
                        await SetupFullASTBSynopsisCardsAsync(fullASTBIdentifier!);
                        return;
                    }
                }
                catch (Exception dbEx)
                {
                    // A failed load is only logged, and the manager-based fallback below runs
                    // instead.
                    System.Diagnostics.Debug.WriteLine($"Could not load Full ASTB test from database: {dbEx}");
                }

                // Fallback: Use current test manager approach
                if (_testQuestionBankManager != null)
                {
                    // Create CompletedTestData from current test manager
                    var currentTestData = CreateFullASTBCompletedTestData(_testQuestionBankManager);

                    // Show Full ASTB cards with the current subject and empty data for others
                    SynopsisCardControl.Visibility = Visibility.Collapsed;
                    FullASTBSynopsisContainer.Visibility = Visibility.Visible;

                    // Determine which card to populate based on current test subject
                    var currentSubject = _testQuestionBankManager.TestSubject;

                    // Set current test data to appropriate card, empty data to others
                    MathSynopsisCard.CompletedTestData = currentSubject == TestSubject.MathKnowledgeSkills
                        ? currentTestData : CreateEmptySubtestData(TestSubject.MathKnowledgeSkills);

                    ReadingSynopsisCard.CompletedTestData = currentSubject == TestSubject.ReadingComprehension
                        ? currentTestData : CreateEmptySubtestData(TestSubject.ReadingComprehension);

                    MechanicalSynopsisCard.CompletedTestData = currentSubject == TestSubject.MechanicalComprehension
                        ? currentTestData : CreateEmptySubtestData(TestSubject.MechanicalComprehension);

                    AviationSynopsisCard.CompletedTestData = currentSubject == TestSubject.AviationNauticalInformation
                        ? currentTestData : CreateEmptySubtestData(TestSubject.AviationNauticalInformation);

                    // Force immediate UI refresh
                    this.UpdateLayout();
                }
                else
                {
                    // Thrown on purpose so the outer catch restores the single synopsis card.
                    throw new InvalidOperationException("TestManager is null");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error setting up Full ASTB synopsis cards for current test: {ex}");

                // Fallback to single synopsis
                SynopsisCardControl.Visibility = Visibility.Visible;
                FullASTBSynopsisContainer.Visibility = Visibility.Collapsed;
            }
        }

        // Create CompletedTestData from current TestQuestionBankManager
        private CompletedTestData CreateFullASTBCompletedTestData(TestQuestionBankManager manager)
        {
            // Snapshot of the manager's totals, times and difficulty counts with IsFullASTB false
            // and the current local time as DateTaken. The report path sets IsFullASTB afterwards
            // from the layout flag.
            return new CompletedTestData
            {
                Subject = manager.TestSubject,
                IsFullASTB = false, // Current individual test, not aggregated
                QuestionsAnswered = manager.QuestionsAnswered,
                QuestionsCorrect = manager.QuestionsCorrect,
                TimeUsed = manager.TimeUsed.TotalSeconds,
                AverageTimeToAnswerQuestions = manager.AverageTimePerQuestion.TotalSeconds,
                EasyQuestionsCorrect = manager.EasyCorrect,
                EasyQuestionsIncorrect = manager.EasyIncorrect,
                ModerateQuestionsCorrect = manager.ModerateCorrect,
                ModerateQuestionsIncorrect = manager.ModerateIncorrect,
                HardQuestionsCorrect = manager.HardCorrect,
                HardQuestionsIncorrect = manager.HardIncorrect,
                VeryHardQuestionsCorrect = manager.VeryHardCorrect,
                VeryHardQuestionsIncorrect = manager.VeryHardIncorrect,
                DateTaken = DateTime.Now
            };
        }

        // Create empty subtest data for cards without data
        private CompletedTestData CreateEmptySubtestData(TestSubject subject)
        {
            // Zero totals with only the subject set, so a card for a subtest that was not taken
            // can still show its subject.
            return new CompletedTestData
            {
                Subject = subject,
                IsFullASTB = false,
                QuestionsAnswered = 0,
                QuestionsCorrect = 0,
                TimeUsed = 0,
                AverageTimeToAnswerQuestions = 0,
                DateTaken = DateTime.Now
            };
        }

        private void ResetFullRunReviewState()
        {
            // Must run before any FTv2 setup. It also collapses the simulators summary card, which
            // UpdateSynopsisSimulatorsSummaryVisibility may show again for a mixed plan.
            _isFullTestV2Review = false;
            _ftv2HideAllTabChrome = false;
            _ftv2UsesAnitTopRowLayout = false;
            _ftv2UsesThreeTierTabChrome = false;
            _reviewPresetKey = null;
            _reviewPlanCodes = Array.Empty<string>();
            _simulatorReviewCards = Array.Empty<FullAstbSimulatorReviewCardModel>();
            _simulatorSynopsisTiles = Array.Empty<FullAstbSimulatorSynopsisTileModel>();
            _reviewSimulatorCodes = null;
            SimulatorsSynopsisCard.Visibility = Visibility.Collapsed;
            // The Simulators tab exists only with the FTv2 plan state that was just cleared, so a
            // selected Simulators tab falls back to Synopsis.
            if (_selectedOption == ReviewOption.Simulators)
                _selectedOption = ReviewOption.Synopsis;
        }

        /// <summary>
        /// Picks legacy Full chrome or FTv2 chrome from the preset key: the run's own key, else the
        /// current FullASTBManager preset. FTv2 then loads the plan codes, or the preset's default
        /// order, and moves the subject buttons onto the main row ("anit") or onto a separate
        /// subject row. The "sims" preset hides every tab row and shows the simulator detail on the
        /// synopsis.
        /// </summary>
        private void ApplyFullTestV2ReviewChrome()
        {
            // Single-subject reviews keep the layout from ConfigureUIForTestType.
            if (!_isFullASTBTest)
                return;

            var sharedId = _currentTestData?.SharedUUID;
            _reviewPresetKey = FullAstbReviewPlanResolver.PresetKeyForReview(sharedId, _currentTestData)
                ?? Services.FullASTBManager.Instance.PresetKey;

            // A blank key, or a key that does not use the full test run host, gets legacy chrome
            // with the FTv2 layout flags cleared.
            if (string.IsNullOrWhiteSpace(_reviewPresetKey) || !FullTestV2ExitCopy.UsesFullTestRunHost(_reviewPresetKey))
            {
                _isFullTestV2Review = false;
                _ftv2UsesAnitTopRowLayout = false;
                _ftv2UsesThreeTierTabChrome = false;
                ApplyLegacyFullAstbReviewChrome();
                return;
            }

            _isFullTestV2Review = true;
            // Preset keys are compared case-insensitively, so "ANIT" and "anit" choose the same
            // layout.
            _ftv2UsesAnitTopRowLayout = string.Equals(_reviewPresetKey, "anit", StringComparison.OrdinalIgnoreCase);
            _ftv2UsesThreeTierTabChrome = string.Equals(_reviewPresetKey, "all", StringComparison.OrdinalIgnoreCase);

            _reviewPlanCodes = FullAstbReviewPlanResolver.PlanForReview(sharedId, _currentTestData);
            // When the run yields no plan codes, the preset's default order is used. Example: a
            // run with preset "all" and no stored plan gets AstbRunPlanLoader's code order for
            // "all".
            if (_reviewPlanCodes.Count == 0 && !string.IsNullOrWhiteSpace(_reviewPresetKey))
            {
                _reviewPlanCodes = AstbRunPlanLoader.PresetOrder(_reviewPresetKey)
                    .Select(c => c.Code).ToList();
            }

            _ftv2HideAllTabChrome = string.Equals(_reviewPresetKey, "sims", StringComparison.OrdinalIgnoreCase);
            var simsVis = FullAstbSimulatorReviewUi.PlanHasSimulators(_reviewPlanCodes)
                ? Visibility.Visible : Visibility.Collapsed;

            // Every subject button and Academics starts collapsed here. Each branch below makes
            // visible only what its layout needs.
            SimulatorsButton.Visibility = simsVis;
            MathButton.Visibility = Visibility.Collapsed;
            ReadingButton.Visibility = Visibility.Collapsed;
            MechanicalButton.Visibility = Visibility.Collapsed;
            AviationButton.Visibility = Visibility.Collapsed;
            AcademicsButton.Visibility = Visibility.Collapsed;

            if (_ftv2UsesAnitTopRowLayout)
            {
                // The label comes from the "ANIT" code, so in this layout the button shows that
                // academic's main-tab name.
                AviationButton.Content = FullAstbSimulatorReviewUi.ReviewMainTabLabelForAcademicCode("ANIT");
                AviationButton.Visibility = Visibility.Visible;
                // All four subject buttons are first moved to the end of the main row. The two
                // inserts then place Aviation after Synopsis and Simulators after Aviation, while
                // the other three subject buttons stay collapsed.
                EnsureSubjectButtonsOnMainTabs();
                InsertMainTabAfterSynopsis(AviationButton);
                InsertMainTabAfter(AviationButton, SimulatorsButton);
            }
            else
            {
                // Restores the label the "anit" layout may have changed on an earlier review in
                // this instance.
                AviationButton.Content = "Aviation & Nautical";
                AcademicsButton.Visibility = FullAstbSimulatorReviewUi.PlanHasAcademics(_reviewPlanCodes)
                    ? Visibility.Visible : Visibility.Collapsed;
                InsertMainTabAfterSynopsis(AcademicsButton);
                InsertMainTabAfter(AcademicsButton, SimulatorsButton);
                EnsureSubjectButtonsOnSubjectRow();
                // Runs after the buttons move to the subject row, so only subjects in the plan
                // remain visible there.
                UpdateFtv2PartialSubjectTabVisibility();
            }
            // The order is metrics, cards, then the summary card's visibility.
            // SetupSimulatorsSynopsisMetrics collapses the summary card for plans without
            // simulators, and UpdateSynopsisSimulatorsSummaryVisibility then settles it.
            SetupSimulatorsSynopsisMetrics();
            ApplySynopsisCardsForPlan();
            UpdateSynopsisSimulatorsSummaryVisibility();

            // The "sims" layout moves the simulator detail onto the synopsis and hides every tab
            // row, so no tab can be chosen.
            if (_ftv2HideAllTabChrome)
            {
                SimulatorsSynopsisCard.Visibility = Visibility.Collapsed;
                SimulatorsSynopsisDetailHost.Visibility = Visibility.Visible;
                SetReviewTabChromeVisible(false);
                return;
            }

            // The subject row starts hidden. ApplyFtv2ThreeTierChrome shows it for the "all"
            // preset when a subject tab is selected.
            SimulatorsSynopsisDetailHost.Visibility = Visibility.Collapsed;
            SetReviewTabChromeVisible(true);
            SubjectTabsScrollViewer.Visibility = Visibility.Collapsed;
            SubjectDividerLine.Visibility = Visibility.Collapsed;
            ShowSecondaryTabs(false);
        }

        /// <summary>
        /// Restores the four subject buttons to the main row in subject order and removes every
        /// simulator element. Aviation is still hidden for OAR runs.
        /// </summary>
        private void ApplyLegacyFullAstbReviewChrome()
        {
            AcademicsButton.Visibility = Visibility.Collapsed;
            SimulatorsButton.Visibility = Visibility.Collapsed;
            SimulatorsSynopsisDetailHost.Visibility = Visibility.Collapsed;
            SimulatorsSynopsisCard.Visibility = Visibility.Collapsed;
            EnsureSubjectButtonsOnMainTabs();
            SynopsisButton.Visibility = Visibility.Visible;
            MathButton.Visibility = Visibility.Visible;
            ReadingButton.Visibility = Visibility.Visible;
            MechanicalButton.Visibility = Visibility.Visible;
            AviationButton.Visibility = _isFullOARTest ? Visibility.Collapsed : Visibility.Visible;
            AviationButton.Content = "Aviation & Nautical";

            // The "acad" preset takes its plan from the preset order, so synopsis cards follow it
            // even though the legacy chrome is used.
            if (!string.IsNullOrWhiteSpace(_reviewPresetKey)
                && string.Equals(_reviewPresetKey, "acad", StringComparison.OrdinalIgnoreCase))
            {
                _reviewPlanCodes = AstbRunPlanLoader.PresetOrder("acad").Select(c => c.Code).ToList();
                ApplySynopsisCardsForPlan();
            }
            // The separate subject row is never used in legacy chrome. Passing true below turns
            // the Correct/Incorrect row on, and ShowSecondaryTabs(false) then hides it again,
            // which leaves only the main row showing.
            SubjectTabsScrollViewer.Visibility = Visibility.Collapsed;
            SubjectDividerLine.Visibility = Visibility.Collapsed;
            SetReviewTabChromeVisible(true);
            ShowSecondaryTabs(false);
        }

        private void InsertMainTabAfterSynopsis(Button tab)
        {
            InsertMainTabAfter(SynopsisButton, tab);
        }

        /// <summary>
        /// Moves tab into the main row if needed, then places it after anchor through MoveMainTab,
        /// which reorders inside Children instead of removing and re-adding the element.
        /// </summary>
        private void InsertMainTabAfter(Button anchor, Button tab)
        {
            ReparentSubjectButton(tab, MainTabsStackPanel);
            ReviewTabOrder.MoveAfter(MainTabsStackPanel.Children, anchor, tab, MoveMainTab);
        }

        /// <summary>
        /// Panel children are reordered by index. The casts assume ReviewTabOrder passes
        /// non-negative indices.
        /// </summary>
        private void MoveMainTab(int oldIndex, int newIndex)
        {
            MainTabsStackPanel.Children.Move((uint)oldIndex, (uint)newIndex);
        }

        /// <summary>
        /// Callers that pass true also call ShowSecondaryTabs(false), so only the main row stays
        /// visible.
        /// </summary>
        private void SetReviewTabChromeVisible(bool visible)
        {
            // Shows or hides the main and secondary tab rows together.
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            MainTabsScrollViewer.Visibility = v;
            PrimaryDividerLine.Visibility = v;
            SecondaryTabsScrollViewer.Visibility = v;
            SecondaryDividerLine.Visibility = v;
        }

        // Moves the subject buttons onto the primary row, in subject order.
        private void EnsureSubjectButtonsOnMainTabs()
        {
            // Moved in this fixed order: Math, Reading, Mechanical, Aviation. Callers then move
            // individual buttons after anchors as their layout requires.
            var all = new[] { MathButton, ReadingButton, MechanicalButton, AviationButton };
            foreach (var button in all)
                ReparentSubjectButton(button, MainTabsStackPanel);
            ReviewTabOrder.MoveToEndInOrder(MainTabsStackPanel.Children, all, MoveMainTab);
        }

        private void EnsureSubjectButtonsOnSubjectRow()
        {
            // The same order as on the main row, but on the separate subject row used by FTv2
            // academics layouts.
            var all = new[] { MathButton, ReadingButton, MechanicalButton, AviationButton };
            foreach (var button in all)
                ReparentSubjectButton(button, SubjectTabsStackPanel);
            ReviewTabOrder.MoveToEndInOrder(SubjectTabsStackPanel.Children, all, MoveSubjectTab);
        }

        private void MoveSubjectTab(int oldIndex, int newIndex)
        {
            SubjectTabsStackPanel.Children.Move((uint)oldIndex, (uint)newIndex);
        }

        /// <summary>
        /// A XAML element can have only one parent, so the button is taken out of the other panel
        /// before it is added to target. The Contains check stops it being added twice.
        /// </summary>
        private void ReparentSubjectButton(Button button, Microsoft.UI.Xaml.Controls.Panel target)
        {
            ReviewTabOrder.DetachFromOthers(
                new Microsoft.UI.Xaml.Controls.Panel[] { MainTabsStackPanel, SubjectTabsStackPanel },
                target,
                button,
                panel => panel.Children);

            if (!target.Children.Contains(button))
                target.Children.Add(button);
        }

        // FTv2 hides tabs for subjects that are not part of the run plan.
        private void UpdateFtv2PartialSubjectTabVisibility()
        {
            // Example: a plan holding "MST" and "MCT" shows only Math and Mechanical. An OAR run
            // never shows Aviation, even when the plan lists "ANIT".
            if (!_isFullTestV2Review)
                return;

            var codes = new HashSet<string>(_reviewPlanCodes, StringComparer.OrdinalIgnoreCase);
            MathButton.Visibility = codes.Contains("MST") ? Visibility.Visible : Visibility.Collapsed;
            ReadingButton.Visibility = codes.Contains("RCT") ? Visibility.Visible : Visibility.Collapsed;
            MechanicalButton.Visibility = codes.Contains("MCT") ? Visibility.Visible : Visibility.Collapsed;
            // ANIT is hidden for OAR runs
            var anitShown = codes.Contains("ANIT") && !_isFullOARTest;
            AviationButton.Visibility = anitShown ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplySynopsisCardsForPlan()
        {
            // An empty or missing plan leaves the cards as the subtest setup left them.
            if (_reviewPlanCodes == null || _reviewPlanCodes.Count == 0)
                return;

            var codes = new HashSet<string>(_reviewPlanCodes, StringComparer.OrdinalIgnoreCase);
            MathSynopsisCard.Visibility = codes.Contains("MST") ? Visibility.Visible : Visibility.Collapsed;
            ReadingSynopsisCard.Visibility = codes.Contains("RCT") ? Visibility.Visible : Visibility.Collapsed;
            MechanicalSynopsisCard.Visibility = codes.Contains("MCT") ? Visibility.Visible : Visibility.Collapsed;
            var aviationVis = codes.Contains("ANIT") && !_isFullOARTest
                ? Visibility.Visible : Visibility.Collapsed;
            AviationSynopsisCard.Visibility = aviationVis;
        }

        // The simulators summary card on the synopsis is shown only for mixed
        // academics + simulators runs.
        private void UpdateSynopsisSimulatorsSummaryVisibility()
        {
            // Shown only for FTv2 runs that are not "sims" and whose plan mixes academics and
            // simulators. Example: a plan with only simulator codes hides it, because those runs
            // either show the detail on the synopsis or have no academics to summarize.
            bool show = _isFullTestV2Review
                && !_ftv2HideAllTabChrome
                && FullAstbSimulatorReviewUi.PlanHasSimulators(_reviewPlanCodes)
                && FullAstbSimulatorReviewUi.PlanHasAcademics(_reviewPlanCodes);
            SimulatorsSynopsisCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The host is rebuilt from scratch on each call. Before legs load, the tiles come from
        /// codes alone. LoadSimulatorReviewCardsAsync calls it again once loaded tiles exist.
        /// </summary>
        private void SetupSimulatorsSynopsisMetrics()
        {
            SimulatorsSynopsisMetricsHost.Children.Clear();

            if (!FullAstbSimulatorReviewUi.PlanHasSimulators(_reviewPlanCodes))
            {
                SimulatorsSynopsisCard.Visibility = Visibility.Collapsed;
                return;
            }

            var tiles = _simulatorSynopsisTiles;
            if (tiles == null || tiles.Count == 0)
            {
                tiles = FullAstbSimulatorSynopsisMetrics.TilesForPlan(
                    SimulatorCodesForReview(),
                    Array.Empty<FullAstbSimulatorReviewLeg>());
            }

            Cards.FullAstbSimulatorSynopsisCardBuilder.Populate(
                SimulatorsSynopsisMetricsHost,
                tiles);
        }

        /// <summary>
        /// Import-backup archives often omit PresetKey and legs. Until <see cref="LoadSimulatorReviewCardsAsync"/>
        /// loads per-component rows, synopsis used academics-only chrome and missing Simulators tabs.
        /// </summary>
        private async Task TryRefineArchivedPresetFromSimulatorLegsAsync()
        {
            // Runs only for stored runs whose inferred key is still blank. It looks up simulator
            // legs for the inferred preset and stores a refined key, so the chrome step that
            // follows can offer the Simulators tab.
            if (_currentTestData == null || !string.IsNullOrWhiteSpace(_currentTestData.InferredFullRunPresetKey))
                return;

            var draftPreset = FullAstbReviewPlanResolver.InferPresetFromCompletedTest(_currentTestData);
            // Blank presets, presets that do not use the full test run host, and "acad" need no
            // refinement because they have no simulator legs to find.
            if (string.IsNullOrWhiteSpace(draftPreset)
                || !FullTestV2ExitCopy.UsesFullTestRunHost(draftPreset)
                || string.Equals(draftPreset, "acad", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var draftCodes = AstbRunPlanLoader.PresetOrder(draftPreset).Select(c => c.Code).ToList();
            if (FullAstbSimulatorReviewUi.PlanSimulatorCodes(draftCodes).Count == 0)
                return;

            // For plans with academics, legs are looked up relative to the latest academic date,
            // or to DateTaken when that is absent. Plans without academics pass null.
            var academicDone = FullAstbSimulatorReviewUi.PlanHasAcademics(draftCodes)
                ? _currentTestData.LatestAcademicDate ?? _currentTestData.DateTaken
                : (DateTime?)null;

            IReadOnlyList<FullAstbSimulatorReviewLeg> legs;
            try
            {
                legs = await FullAstbUserProgressSimulatorSnapshots.ResolveReviewLegsAsync(
                    draftCodes,
                    academicDone,
                    _currentTestData.SharedUUID);
            }
            catch
            {
                // Any failure leaves InferredFullRunPresetKey blank, and the review carries on
                // with the unrefined preset.
                return;
            }

            if (legs is null || legs.Count == 0)
                return;

            // The number of legs found is part of the refinement. With none found the method has
            // already returned.
            var refined = FullAstbUserProgressCardLayout.RefineInferredPresetKey(
                draftPreset,
                _currentTestData,
                legs.Count);

            _currentTestData.InferredFullRunPresetKey = refined;
        }

        private void ApplyFullAstbReviewTitle()
        {
            // OAR runs keep their own title from ConfigureUIForTestType.
            if (!_isFullASTBTest || _isFullOARTest)
                return;
            // A non-FTv2 chrome still gets the Full ASTB title when the run's resolved preset uses
            // the full test run host.
            if (_isFullTestV2Review || FullTestV2ExitCopy.UsesFullTestRunHost(
                    FullAstbReviewPlanResolver.PresetKeyForReview(_currentTestData?.SharedUUID, _currentTestData)))
            {
                NavBarTitleTextBlock.Text = "Result - Full ASTB";
            }
        }

        private async Task LoadSimulatorReviewCardsAsync()
        {
            // Needs an FTv2 review with plan codes that include simulators. Otherwise the
            // simulator state keeps its reset values.
            if (!_isFullTestV2Review || _reviewPlanCodes == null || _reviewPlanCodes.Count == 0)
                return;
            if (!FullAstbSimulatorReviewUi.PlanHasSimulators(_reviewPlanCodes))
                return;

            try
            {
                DateTime? academicCompleted = null;
                // The academic completion time goes into scope resolution only when the plan has
                // academics and stored data exists.
                if (FullAstbSimulatorReviewUi.PlanHasAcademics(_reviewPlanCodes) && _currentTestData != null)
                    academicCompleted = _currentTestData.LatestAcademicDate ?? _currentTestData.DateTaken;

                var (scopedCodes, legs) = await FullAstbUserProgressSimulatorSnapshots.ResolveReviewScopeAsync(
                    _reviewPlanCodes,
                    academicCompleted,
                    _currentTestData?.SharedUUID,
                    _reviewPresetKey);

                // Stored so that SimulatorCodesForReview uses the narrowed codes from here on.
                _reviewSimulatorCodes = scopedCodes;

                // Builds one leg per scoped code in code order, adding an empty leg for a code
                // with no loaded leg. When no legs loaded at all, the empty list is used. Example:
                // codes [A, B] with only B loaded gives [empty A, loaded B].
                var synopsisLegs = legs.Count > 0
                    ? scopedCodes.Select(code =>
                        legs.FirstOrDefault(l =>
                            string.Equals(l.PlanCode, code, StringComparison.OrdinalIgnoreCase))
                        ?? new FullAstbSimulatorReviewLeg { PlanCode = code }).ToList()
                    : legs;

                _simulatorReviewCards = FullAstbSimulatorReviewMetrics.CardsForLegs(synopsisLegs);
                _simulatorSynopsisTiles = FullAstbSimulatorSynopsisMetrics.TilesForPlan(scopedCodes, legs);
                SetupSimulatorsSynopsisMetrics();

                // Records a preset key only when legs were found and none was inferred before,
                // taking the inferred preset or else the review's own key.
                if (_currentTestData != null
                    && legs.Count > 0
                    && string.IsNullOrWhiteSpace(_currentTestData.InferredFullRunPresetKey))
                {
                    _currentTestData.InferredFullRunPresetKey =
                        FullAstbReviewPlanResolver.InferPresetFromCompletedTest(_currentTestData) ?? _reviewPresetKey;
                }

                // Simulators must always have detail content in the host, even when
                // persisted simulator snapshots are missing on this device.
                PopulateSimulatorsDetailContent();

                // In the "sims" layout the synopsis detail host holds the simulator cards, with
                // one placeholder per code when no cards were built.
                if (_ftv2HideAllTabChrome)
                {
                    if (_simulatorReviewCards.Count > 0)
                    {
                        Cards.FullAstbSimulatorReviewCardBuilder.Populate(
                            SimulatorsSynopsisDetailHost,
                            _simulatorReviewCards);
                    }
                    else
                    {
                        SimulatorsSynopsisDetailHost.Children.Clear();
                        foreach (var code in SimulatorCodesForReview())
                            SimulatorsSynopsisDetailHost.Children.Add(BuildSimulatorPlaceholderCard(code));
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading simulator review cards: {ex}");
            }
        }

        /// <summary>
        /// Prefers the codes narrowed by ResolveReviewScopeAsync and otherwise takes every
        /// simulator code in the plan.
        /// </summary>
        private IReadOnlyList<string> SimulatorCodesForReview()
            => _reviewSimulatorCodes ?? FullAstbSimulatorReviewUi.PlanSimulatorCodes(_reviewPlanCodes);

        private void PopulateSimulatorsDetailContent()
        {
            // With no built cards, each simulator code gets a placeholder saying its results were
            // not found on this device.
            if (_simulatorReviewCards == null || _simulatorReviewCards.Count == 0)
            {
                SimulatorsDetailHost.Children.Clear();
                foreach (var code in SimulatorCodesForReview())
                    SimulatorsDetailHost.Children.Add(BuildSimulatorPlaceholderCard(code));
                return;
            }

            Cards.FullAstbSimulatorReviewCardBuilder.Populate(SimulatorsDetailHost, _simulatorReviewCards);
        }

        /// <summary>
        /// Built in code with fixed colors, padding, font and a maximum width of 892, so a missing
        /// component takes up a card-sized slot.
        /// </summary>
        private static Border BuildSimulatorPlaceholderCard(string code)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 235, 235, 235)),
                Padding = new Thickness(16),
                MaxWidth = 892,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = new TextBlock
                {
                    Text = FullAstbSimulatorReviewUi.DisplayNameForSimulatorCode(code)
                        + " — results for this component were not found on this device.",
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Times New Roman"),
                    FontSize = 20,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    TextAlignment = TextAlignment.Left,
                    Margin = new Thickness(0, 9, 0, 0)
                }
            };
        }

        /// <summary>
        /// FTv2 landing uses slightly tighter chrome: only academic tabs when the active tab is academic.
        /// </summary>
        private void ApplyFtv2ThreeTierChrome(ReviewOption option)
        {
            // The "sims" layout has no tab rows to adjust.
            if (_ftv2HideAllTabChrome)
                return;

            var academicSelected = IsAcademicReviewOption(option);
            // The subject row shows only for the "all" preset and only while one of the four
            // subject tabs is selected.
            var showSubjectRow = _ftv2UsesThreeTierTabChrome && academicSelected;

            SubjectTabsScrollViewer.Visibility = showSubjectRow ? Visibility.Visible : Visibility.Collapsed;
            SubjectDividerLine.Visibility = showSubjectRow ? Visibility.Visible : Visibility.Collapsed;

            if (option == ReviewOption.Synopsis || option == ReviewOption.Simulators)
            {
                ShowSecondaryTabs(false);
                return;
            }

            // The Correct/Incorrect row is shown only if it is hidden, because showing it resets
            // the filter to Correct and queues a reload.
            if (academicSelected && SecondaryTabsScrollViewer.Visibility != Visibility.Visible)
                ShowSecondaryTabs(true);
        }

        private void UpdateFtv2TopTabStates(ReviewOption option)
        {
            // Only Synopsis is set here. SwitchToTab sets the other buttons' states according to
            // their visibility.
            VisualStateManager.GoToState(SynopsisButton, option == ReviewOption.Synopsis ? "Selected" : "Unselected", true);
        }

        private static bool IsAcademicReviewOption(ReviewOption option) =>
            option is ReviewOption.Math or ReviewOption.Reading or ReviewOption.Mechanical or ReviewOption.Aviation;

        /// <summary>
        /// The inverse of GetSubjectFromReviewOption. Subjects without a tab give null, and
        /// OnAcademicsButtonClick then does nothing.
        /// </summary>
        private static ReviewOption? GetReviewOptionFromSubject(TestSubject subject) => subject switch
        {
            TestSubject.MathKnowledgeSkills => ReviewOption.Math,
            TestSubject.ReadingComprehension => ReviewOption.Reading,
            TestSubject.MechanicalComprehension => ReviewOption.Mechanical,
            TestSubject.AviationNauticalInformation => ReviewOption.Aviation,
            _ => null
        };

        // MARK: Report Generation Support Methods

        public (int currentQuestionNumber, int totalQuestionsAnswered, TestSubject subject) GetQuestionReportContext(
            TestQuestion question)
        {
            // A question number comes only from a manager. Stored data gives the total and subject
            // with number 0. With neither, the subject is the question's first tag, or the default
            // TestSubject value when it has none.
            if (question == null)
                return (0, 0, TestSubject.MathKnowledgeSkills);

            if (_testQuestionBankManager != null)
            {
                return (
                    _testQuestionBankManager.GetAnsweredQuestionNumber(question),
                    _testQuestionBankManager.QuestionsAnswered,
                    _testQuestionBankManager.TestSubject
                );
            }

            if (_currentTestData != null)
            {
                return (0, _currentTestData.QuestionsAnswered, _currentTestData.Subject);
            }

            return (
                0,
                0,
                question.Subject.FirstOrDefault()
            );
        }

        private CompletedTestData? GetCompletedTestDataForReport()
        {
            if (_currentTestData != null)
            {
                return _currentTestData;
            }

            if (_testQuestionBankManager != null)
            {
                var testData = CreateFullASTBCompletedTestData(_testQuestionBankManager);
                testData.IsFullASTB = _isFullASTBTest;
                return testData;
            }

            return null;
        }

    }
}
