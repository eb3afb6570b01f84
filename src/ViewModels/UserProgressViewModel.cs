/*
 * Holds the state behind the progress screen: which upper tab and lower sub-tab is selected, the
 * per-section test lists, the full-run cards, the ACT rows and the load-error text.
 * RefreshFromDatabaseAsync, RetryDataLoad, the App.UserProgressDataChanged handler and, when a
 * DispatcherQueue exists, the constructor all run LoadRealDataWithProperThreadingAsync. That
 * method does every read on the thread pool, then applies all results in one callback queued on
 * the DispatcherQueue it was given. When the reads throw, that callback fills the lists through
 * LoadFallbackData instead. Navigation commands set a selection, raise the derived selection and
 * visibility flags by hand, and rebuild the partial-test view through UpdateCurrentContent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;
using QuadeLia.Services;
using QuadeLia.Services.FullTestSession;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;
using QuadeLia.Views.Tests.PBM.ACTSimulator.Services;

namespace QuadeLia.ViewModels
{
    public partial class UserProgressViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The three services are created once in the constructor and shared by every reload; only
        /// _dataService is disposed in Dispose.
        /// </summary>
        private readonly UserProgressDataService _dataService;
        private readonly DynamicSyllabusProgressService _syllabusService;
        private readonly FullASTBAggregationService _fullASTBAggregationService;

        /// <summary>
        /// The toolkit generates UpperBarSelectionState from this field. It starts on Syllabus, so
        /// UpdateCurrentContent does nothing until the partial-test tab is chosen. The generated
        /// setter raises only its own name, which is why each navigation path also calls
        /// NotifyNavigationPropertiesChanged for the derived flags such as IsSyllabusSelected.
        /// </summary>
        [ObservableProperty]
        private UpperBarSelectionStates upperBarSelectionState = UpperBarSelectionStates.Syllabus;

        // Navigation state preservation properties
        private UpperBarSelectionStates _savedUpperBarState = UpperBarSelectionStates.Syllabus;
        /// <summary>
        /// These snapshots are written by SaveNavigationStateForTestReview and hold the enums'
        /// default values until then. RestoreSavedNavigationState reads only the one that matches
        /// the saved upper tab.
        /// </summary>
        private LowerBarPartialTestSelectionStates _savedLowerBarPartialTestState;
        private LowerBarSimulatorTestSelectionStates _savedLowerBarSimulatorTestState;

        /// <summary>
        /// UpdateCurrentContent reads the generated LowerBarPartialTestSelectionState to pick which
        /// academic list is copied into CurrentPartialTestCollection.
        /// </summary>
        [ObservableProperty]
        private LowerBarPartialTestSelectionStates lowerBarPartialTestSelectionState;

        /// <summary>
        /// The section-visibility flags combine the generated LowerBarSimulatorTestSelectionState
        /// with the upper tab, so both notify helpers raise those flags.
        /// </summary>
        [ObservableProperty]
        private LowerBarSimulatorTestSelectionStates lowerBarSimulatorTestSelectionState;

        /// <summary>
        /// This is a fresh copy of the chosen academic list. Changes to the source list show up
        /// only after the next UpdateCurrentContent, which the load paths and the navigation
        /// commands call.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CompletedTestData> _currentPartialTestCollection;

        /// <summary>
        /// Set together with CurrentPartialTestCollection. It keeps its last value while another
        /// upper tab is shown.
        /// </summary>
        [ObservableProperty]
        private bool _isCurrentPartialTestCollectionEmpty = false;

        [ObservableProperty]
        private string _noDataMessage;

        /// <summary>
        /// HasDataLoadErrors, DataLoadErrorMessage and FailedSimulators are written together by
        /// each load path and by RetryDataLoad. FailedSimulators holds either failed names joined
        /// with ", " or a single label such as "Database Connection".
        /// </summary>
        [ObservableProperty]
        private bool _hasDataLoadErrors = false;

        [ObservableProperty]
        private string _dataLoadErrorMessage;

        [ObservableProperty]
        private string _failedSimulators;

        // Simulator empty states
        [ObservableProperty]
        private bool _isDLTTestsEmpty = false;

        [ObservableProperty]
        private bool _isUAVTestsEmpty = false;

        [ObservableProperty]
        private bool _isTITestsEmpty = false;

        [ObservableProperty]
        private bool _isRCTestsEmpty = false;

        /// <summary>
        /// Backing field for IsACTTestsEmpty. That property is written by hand below with a private
        /// setter instead of being generated.
        /// </summary>
        private bool _isACTTestsEmpty = false;

        // Academic sections empty states
        [ObservableProperty]
        private bool _isMathTestsEmpty = false;

        [ObservableProperty]
        private bool _isReadingTestsEmpty = false;

        [ObservableProperty]
        private bool _isMechanicalTestsEmpty = false;

        [ObservableProperty]
        private bool _isAviationTestsEmpty = false;

        /// <summary>
        /// Together with HasUnfinishedFullRuns this flag feeds the computed IsFullRunsEmpty, which
        /// must be raised by hand whenever either one changes.
        /// </summary>
        [ObservableProperty]
        private bool _isFullASTBTestsEmpty = false;

        [ObservableProperty]
        private bool _hasUnfinishedFullRuns = false;

        /// <summary>
        /// Guards RefreshFromDatabaseAsync against overlapping calls. Only that method checks the
        /// flag, so reloads from the constructor or the data-changed event can still run alongside
        /// a refresh.
        /// </summary>
        private bool _isRefreshing;

        /// <summary>
        /// There is one instance of each for the view model's life. ApplyLoad, ApplyFallback and
        /// ApplyWidth change their rows in place, and ACTRows and FullASTBRows read straight from
        /// them, so each change needs an explicit property-changed event.
        /// </summary>
        private readonly ACTProgressList _actList = new ACTProgressList();
        private readonly FullTestProgressList _fullTestProgressList = new FullTestProgressList();

        // Method to force sync when needed - PROPER THREADING IMPLEMENTATION
        public async Task RefreshFromDatabaseAsync(Microsoft.UI.Dispatching.DispatcherQueue mainThreadDispatcher)
        {
            // A call made while a refresh is still running returns at once and does not wait for
            // the earlier one to finish.
            if (_isRefreshing)
            {
                return;
            }
            _isRefreshing = true;
            try
            {
                // This task completes once the UI update has been queued, not when the dispatcher
                // has run it.
                await LoadRealDataWithProperThreadingAsync(mainThreadDispatcher);
            }
            catch (Exception)
            {
                // Handle refresh error silently
            }
            finally
            {
                // The flag is cleared in finally, so a failed load does not block later refreshes.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// These flags are computed from the selection enums and have no setters.
        /// NotifyNavigationPropertiesChanged and its two sibling methods raise them after each
        /// selection change.
        /// </summary>
        public bool IsSyllabusSelected => UpperBarSelectionState == UpperBarSelectionStates.Syllabus;

        public bool IsPartialTestScoresSelected => UpperBarSelectionState == UpperBarSelectionStates.PartialTestScores;

        public bool IsSimulatorTestScoresSelected => UpperBarSelectionState == UpperBarSelectionStates.SimulatorTestScores;

        public bool IsFullASTBSelected => UpperBarSelectionState == UpperBarSelectionStates.FullASTB;

        /// <summary>
        /// True from SaveNavigationStateForTestReview until the next RestoreSavedNavigationState or
        /// ResetToDefaultNavigation.
        /// </summary>
        public bool ShouldPreserveNavigationState { get; private set; }

        /// <summary>
        /// Captures both lower bars whatever the upper tab is, so RestoreSavedNavigationState can
        /// put either family back.
        /// </summary>
        public void SaveNavigationStateForTestReview()
        {
            _savedUpperBarState = UpperBarSelectionState;
            _savedLowerBarPartialTestState = LowerBarPartialTestSelectionState;
            _savedLowerBarSimulatorTestState = LowerBarSimulatorTestSelectionState;
            ShouldPreserveNavigationState = true;
        }

        public void RestoreSavedNavigationState()
        {
            // Without an earlier save this call does nothing, so an unpaired call leaves the
            // current selection alone.
            if (!ShouldPreserveNavigationState)
            {
                return;
            }

            UpperBarSelectionState = _savedUpperBarState;
            // Only the lower bar that belongs to the saved upper tab is restored. For example, a
            // saved SimulatorTestScores tab restores the simulator sub-tab and leaves
            // LowerBarPartialTestSelectionState as it is now.
            if (_savedUpperBarState == UpperBarSelectionStates.PartialTestScores)
            {
                LowerBarPartialTestSelectionState = _savedLowerBarPartialTestState;
            }
            else if (_savedUpperBarState == UpperBarSelectionStates.SimulatorTestScores)
            {
                LowerBarSimulatorTestSelectionState = _savedLowerBarSimulatorTestState;
            }

            // Generated setters raise only their own names, so the derived flags for the restored
            // tabs are raised here, before the content is rebuilt.
            NotifyNavigationPropertiesChanged();
            if (_savedUpperBarState == UpperBarSelectionStates.PartialTestScores)
            {
                NotifyPartialTestNavigationPropertiesChanged();
            }
            else if (_savedUpperBarState == UpperBarSelectionStates.SimulatorTestScores)
            {
                NotifySimulatorTestNavigationPropertiesChanged();
            }

            UpdateCurrentContent();
            // Cleared last, so a second restore with no new save does nothing.
            ShouldPreserveNavigationState = false;
        }

        public void ResetToDefaultNavigation()
        {
            // Drops any saved state, so a later RestoreSavedNavigationState cannot bring it back.
            // The lower-bar selections are kept as they are.
            ShouldPreserveNavigationState = false;
            UpperBarSelectionState = UpperBarSelectionStates.Syllabus;
            NotifyNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        /// <summary>
        /// Syllabus is the only upper tab that hides the lower bar. FullASTB shows it, although
        /// neither lower-bar family is marked visible there.
        /// </summary>
        public bool IsLowerNavigationVisible => UpperBarSelectionState != UpperBarSelectionStates.Syllabus;

        public bool IsPartialTestNavigationVisible => UpperBarSelectionState == UpperBarSelectionStates.PartialTestScores;

        public bool IsSimulatorTestNavigationVisible => UpperBarSelectionState == UpperBarSelectionStates.SimulatorTestScores;

        public bool IsMathSkillsSelected => LowerBarPartialTestSelectionState == LowerBarPartialTestSelectionStates.MathSkills;

        public bool IsReadingComprehensionSelected => LowerBarPartialTestSelectionState == LowerBarPartialTestSelectionStates.ReadingComprehension;

        public bool IsMechanicalComprehensionSelected => LowerBarPartialTestSelectionState == LowerBarPartialTestSelectionStates.MechanicalComprehension;

        public bool IsAviationNauticalInformationSelected => LowerBarPartialTestSelectionState == LowerBarPartialTestSelectionStates.AviationNauticalInformation;

        public bool IsDLTScoresSelected => LowerBarSimulatorTestSelectionState == LowerBarSimulatorTestSelectionStates.DLTScores;

        public bool IsUAVScoresSelected => LowerBarSimulatorTestSelectionState == LowerBarSimulatorTestSelectionStates.UAVScores;

        public bool IsTIScoresSelected => LowerBarSimulatorTestSelectionState == LowerBarSimulatorTestSelectionStates.TIScores;

        public bool IsRCScoresSelected => LowerBarSimulatorTestSelectionState == LowerBarSimulatorTestSelectionStates.RCScores;

        public bool IsACTScoresSelected => LowerBarSimulatorTestSelectionState == LowerBarSimulatorTestSelectionStates.ACTScores;

        /// <summary>
        /// Each section flag needs both bars. For example, DLTScores selected while the upper tab
        /// is PartialTestScores gives false, so a change to either bar must raise these flags.
        /// </summary>
        public bool IsDLTSectionVisible => IsSimulatorTestScoresSelected && IsDLTScoresSelected;

        public bool IsUAVSectionVisible => IsSimulatorTestScoresSelected && IsUAVScoresSelected;

        public bool IsTISectionVisible => IsSimulatorTestScoresSelected && IsTIScoresSelected;

        public bool IsRCSectionVisible => IsSimulatorTestScoresSelected && IsRCScoresSelected;

        public bool IsACTSectionVisible => IsSimulatorTestScoresSelected && IsACTScoresSelected;

        /// <summary>
        /// Reloads replace these collections with new instances. These auto-properties raise no
        /// event themselves, so every assignment is followed by its own OnPropertyChanged call.
        /// </summary>
        public ObservableCollection<SyllabusProgressData> SyllabusProgress { get; private set; }

        public ObservableCollection<DichoticListeningTestData> DLTTests { get; private set; }

        public ObservableCollection<UAVTestData> UAVTests { get; private set; }

        public ObservableCollection<TerrainIdentificationTestData> TITests { get; private set; }

        public ObservableCollection<RearCockpitGameData> RCTests { get; private set; }

        /// <summary>
        /// This property has no storage of its own, so the class raises ACTRows after ApplyLoad,
        /// ApplyFallback or ApplyWidth reports a change.
        /// </summary>
        public IReadOnlyList<ACTProgressRow> ACTRows => _actList.Rows;

        public ObservableCollection<CompletedTestData> MathTests { get; set; }

        public ObservableCollection<CompletedTestData> ReadingTests { get; set; }

        public ObservableCollection<CompletedTestData> MechanicalTests { get; set; }

        public ObservableCollection<CompletedTestData> AviationTests { get; set; }

        public ObservableCollection<CompletedTestData> FullASTBTests { get; set; }

        public ObservableCollection<FullRunSessionSummary> UnfinishedFullRuns { get; set; }

        public IReadOnlyList<FullTestProgressRow> FullASTBRows => _fullTestProgressList.Rows;

        public bool IsACTTestsEmpty
        {
            get => _isACTTestsEmpty;
            private set => SetProperty(ref _isACTTestsEmpty, value);
        }

        /// <summary>
        /// Fixed empty-state texts, one per section. Unlike NoDataMessage, they do not depend on
        /// the current selection.
        /// </summary>
        public string DLTNoDataMessage => "Once you complete a Dichotic Listening Test, you can review the test data here.";

        public string UAVNoDataMessage => "Once you complete a UAV Simulator test, you can review the test data here.";

        public string TINoDataMessage => "Once you complete a Terrain Identification test, you can review the test data here.";

        public string RCNoDataMessage => "Once you complete a Rear Cockpit Simulator test, you can review the test data here.";

        public string ACTNoDataMessage => "Once you complete an Attention Control Test, you can review the test data here.";

        public string MathNoDataMessage => "Once you complete a Math Skills Test (MST), you can review the test data here.";

        public string ReadingNoDataMessage => "Once you complete a Reading Comprehension Test (RCT), you can review the test data here.";

        public string MechanicalNoDataMessage => "Once you complete a Mechanical Comprehension Test (MCT), you can review the test data here.";

        public string AviationNoDataMessage => "Once you complete an Aviation & Nautical Information Test (ANIT), you can review the test data here.";

        public string FullASTBNoDataMessage => "Full tests appear here once you finish one. Full ASTB covers Math, Reading, Mechanical and Aviation. Full OAR covers Math, Reading and Mechanical.";

        /// <summary>
        /// Computed from two stored flags, so it is raised by hand in UpdateSimulatorEmptyStates,
        /// in the dispatcher apply step and in LoadFallbackData. A null FullASTBTests leaves
        /// IsFullASTBTestsEmpty false, which makes this false too.
        /// </summary>
        public bool IsFullRunsEmpty => !HasUnfinishedFullRuns && IsFullASTBTestsEmpty;

        public ObservableCollection<object> CurrentItems { get; private set; }

        public bool IsCurrentItemsEmpty => CurrentItems.Count == 0;

        /// <summary>
        /// Every collection except UnfinishedFullRuns starts null and is filled by the first load.
        /// </summary>
        public UserProgressViewModel()
        {
            _dataService = new UserProgressDataService();
            _syllabusService = new DynamicSyllabusProgressService();
            _fullASTBAggregationService = new FullASTBAggregationService();
            UnfinishedFullRuns = new ObservableCollection<FullRunSessionSummary>();

            // GetForCurrentThread returns null on a thread that has no DispatcherQueue. With a
            // queue, the load runs on the thread pool and is not awaited, so the constructor
            // returns before any data exists. Without one, LoadFallbackData fills everything
            // synchronously here.
            var constructorDispatcher = DispatcherQueue.GetForCurrentThread();
            if (constructorDispatcher != null)
            {
                Task.Run(async () => await LoadRealDataWithProperThreadingAsync(constructorDispatcher));
            }
            else
            {
                LoadFallbackData(null);
            }

            // When the background load was started, these calls run before it finishes.
            // Collections that are still null leave their empty flags false. With the upper tab on
            // Syllabus, UpdateCurrentContent changes nothing.
            UpdateSimulatorEmptyStates();
            UpdateCurrentContent();
            NotifyInitialNavigationStates();
            PropertyChanged += OnPropertyChanged;
            // The subscription goes through the App type, so it keeps this instance reachable
            // until Dispose removes it.
            App.UserProgressDataChanged += OnUserProgressDataChanged;
        }

        /// <summary>
        /// Each upper-tab command sets the tab, raises the derived flags, then rebuilds the
        /// partial-test view. Lower-bar selections are left as they were, so returning to a tab
        /// shows the sub-tab last chosen there.
        /// </summary>
        [RelayCommand]
        private void NavigateToSyllabus()
        {
            UpperBarSelectionState = UpperBarSelectionStates.Syllabus;
            NotifyNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToPartialTestScores()
        {
            UpperBarSelectionState = UpperBarSelectionStates.PartialTestScores;
            NotifyNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToSimulatorTestScores()
        {
            UpperBarSelectionState = UpperBarSelectionStates.SimulatorTestScores;
            NotifyNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToFullASTB()
        {
            UpperBarSelectionState = UpperBarSelectionStates.FullASTB;
            NotifyNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        /// <summary>
        /// Lower-bar commands raise only their own family's flags, plus the section flags for
        /// simulators, then rebuild the view. The rebuild does real work only while the upper tab
        /// is PartialTestScores.
        /// </summary>
        [RelayCommand]
        private void NavigateToMathSkills()
        {
            LowerBarPartialTestSelectionState = LowerBarPartialTestSelectionStates.MathSkills;
            NotifyPartialTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToReadingComprehension()
        {
            LowerBarPartialTestSelectionState = LowerBarPartialTestSelectionStates.ReadingComprehension;
            NotifyPartialTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToMechanicalComprehension()
        {
            LowerBarPartialTestSelectionState = LowerBarPartialTestSelectionStates.MechanicalComprehension;
            NotifyPartialTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToAviationNauticalInformation()
        {
            LowerBarPartialTestSelectionState = LowerBarPartialTestSelectionStates.AviationNauticalInformation;
            NotifyPartialTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToDLTScores()
        {
            LowerBarSimulatorTestSelectionState = LowerBarSimulatorTestSelectionStates.DLTScores;
            NotifySimulatorTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToUAVScores()
        {
            LowerBarSimulatorTestSelectionState = LowerBarSimulatorTestSelectionStates.UAVScores;
            NotifySimulatorTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToTIScores()
        {
            LowerBarSimulatorTestSelectionState = LowerBarSimulatorTestSelectionStates.TIScores;
            NotifySimulatorTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        [RelayCommand]
        private void NavigateToRCScores()
        {
            LowerBarSimulatorTestSelectionState = LowerBarSimulatorTestSelectionStates.RCScores;
            NotifySimulatorTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        /// <summary>
        /// ApplyWidth reports whether the rows changed for this width. ACTRows is raised only when
        /// it returns true, so a width that leaves the rows unchanged causes no rebind.
        /// </summary>
        public void UpdateACTContainerWidth(double width)
        {
            if (_actList.ApplyWidth(width))
            {
                OnPropertyChanged(nameof(ACTRows));
            }
        }

        /// <summary>
        /// The full-test grid follows the same pattern: FullASTBRows is raised only when ApplyWidth
        /// reports a change.
        /// </summary>
        public void UpdateFullASTBContainerWidth(double width)
        {
            if (_fullTestProgressList.ApplyWidth(width))
            {
                OnPropertyChanged(nameof(FullASTBRows));
            }
        }

        /// <summary>
        /// ACT is selected like the other simulator sub-tabs, but its rows come from _actList
        /// instead of an ObservableCollection.
        /// </summary>
        [RelayCommand]
        private void NavigateToACTScores()
        {
            LowerBarSimulatorTestSelectionState = LowerBarSimulatorTestSelectionStates.ACTScores;
            NotifySimulatorTestNavigationPropertiesChanged();
            UpdateCurrentContent();
        }

        /// <summary>
        /// Clears the error state first, so the view drops the previous failure while the retry
        /// runs. The dispatcher comes from the calling thread; if it is null, the load still runs
        /// but nothing is applied. The apply step of the load sets the final error fields.
        /// </summary>
        [RelayCommand]
        private async Task RetryDataLoad()
        {
            HasDataLoadErrors = false;
            DataLoadErrorMessage = "Retrying data load...";
            FailedSimulators = string.Empty;
            try
            {
                var dispatcher = DispatcherQueue.GetForCurrentThread();
                await LoadRealDataWithProperThreadingAsync(dispatcher);
            }
            catch (Exception)
            {
                HasDataLoadErrors = true;
                DataLoadErrorMessage = "Retry failed. Please check your database connection.";
                FailedSimulators = "Retry Operation";
            }
        }

        /// <summary>
        /// Loads and applies results on the calling thread, refilling existing collection instances
        /// instead of replacing them. The academic lists are filled from DummyDataGenerator, while
        /// the four simulator lists come from the data service's results.
        /// </summary>
        private async Task LoadRealDataAsync()
        {
            try
            {
                UserProgressLoadResult loadResult = await _dataService.LoadAllTestDataWithRetryAsync();

                MathTests = UpdateCollectionSafely(MathTests, DummyDataGenerator.AllUserProgressData.MathTests, "Math");
                OnPropertyChanged(nameof(MathTests));
                ReadingTests = UpdateCollectionSafely(ReadingTests, DummyDataGenerator.AllUserProgressData.ReadingTests, "Reading");
                OnPropertyChanged(nameof(ReadingTests));
                MechanicalTests = UpdateCollectionSafely(MechanicalTests, DummyDataGenerator.AllUserProgressData.MechanicalTests, "Mechanical");
                OnPropertyChanged(nameof(MechanicalTests));
                AviationTests = UpdateCollectionSafely(AviationTests, DummyDataGenerator.AllUserProgressData.AviationTests, "Aviation");
                OnPropertyChanged(nameof(AviationTests));

                // A simulator whose result failed keeps its previous rows, because
                // UpdateCollectionFromLoadResult refills only on success. The failure is reported
                // through FailedSimulators below.
                DLTTests = UpdateCollectionFromLoadResult(DLTTests, loadResult.DLTResult, "DLT");
                OnPropertyChanged(nameof(DLTTests));
                UAVTests = UpdateCollectionFromLoadResult(UAVTests, loadResult.UAVResult, "UAV");
                OnPropertyChanged(nameof(UAVTests));
                TITests = UpdateCollectionFromLoadResult(TITests, loadResult.TIResult, "TI");
                OnPropertyChanged(nameof(TITests));
                RCTests = UpdateCollectionFromLoadResult(RCTests, loadResult.RCResult, "RC");
                OnPropertyChanged(nameof(RCTests));

                UpdateSimulatorEmptyStates();

                try
                {
                    // The current syllabus list, or null before the first load, is passed to the
                    // generator. If generation throws, the syllabus is refilled from
                    // DummyDataGenerator instead.
                    List<SyllabusProgressData> syllabusData = await _syllabusService.GenerateDynamicSyllabusDataAsync(SyllabusProgress?.ToList());
                    SyllabusProgress = UpdateCollectionSafely(SyllabusProgress, syllabusData, "Syllabus");
                    OnPropertyChanged(nameof(SyllabusProgress));
                }
                catch (Exception)
                {
                    SyllabusProgress = UpdateCollectionSafely(SyllabusProgress, DummyDataGenerator.AllUserProgressData.SyllabusProgress, "Syllabus");
                    OnPropertyChanged(nameof(SyllabusProgress));
                }

                if (loadResult.AllSuccessful)
                {
                    HasDataLoadErrors = false;
                    DataLoadErrorMessage = string.Empty;
                    FailedSimulators = string.Empty;
                }
                else
                {
                    HasDataLoadErrors = true;
                    DataLoadErrorMessage = loadResult.GetErrorSummary();
                    FailedSimulators = string.Join(", ", loadResult.FailedSimulators);
                }

                UpdateCurrentContent();
            }
            catch (Exception)
            {
                HasDataLoadErrors = true;
                DataLoadErrorMessage = "Unable to connect to database. Existing data has been preserved.";
                FailedSimulators = "Database Connection";

                // Existing simulator rows count as data worth keeping. For example, three DLT rows
                // and nothing else give true, so only the message changes and no fallback is
                // loaded. Academic lists are not checked.
                bool hasExistingData = (DLTTests?.Count ?? 0) > 0
                    || (UAVTests?.Count ?? 0) > 0
                    || (TITests?.Count ?? 0) > 0
                    || (RCTests?.Count ?? 0) > 0;

                if (!hasExistingData)
                {
                    // Only when all four simulator lists are empty or null is everything refilled
                    // from DummyDataGenerator. If that also throws, only the message changes.
                    DataLoadErrorMessage = "Unable to connect to database. Loading sample data for demonstration.";
                    try
                    {
                        LoadFallbackData(null);
                    }
                    catch (Exception)
                    {
                        DataLoadErrorMessage = "Critical error: Unable to load any data. Please restart the application.";
                    }
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread raises App.UserProgressDataChanged. That thread's
        /// DispatcherQueue, possibly null, is captured before the switch to the thread pool,
        /// because GetForCurrentThread on a pool thread returns null.
        /// </summary>
        private void OnUserProgressDataChanged()
        {
            try
            {
                var mainThreadDispatcher = DispatcherQueue.GetForCurrentThread();
                Task.Run(async () =>
                {
                    try
                    {
                        // Waits half a second, then reloads. The handler itself returns at once,
                        // and all errors, including those from the load, are discarded.
                        await Task.Delay(500);
                        await LoadRealDataWithProperThreadingAsync(mainThreadDispatcher);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the rows whose id FullRunMembership.IsLoserResultId matches against loserIds.
        /// The four simulator lists in allData are replaced, and the filtered academic rows are
        /// returned. A null or empty loserIds returns standardTests as given and leaves allData
        /// untouched. Otherwise all four lists in allData must be non-null, since Where is called
        /// on each. Rear cockpit rows are matched by GameUUID and the rest by TestUUID, each as its
        /// Guid string.
        /// </summary>
        internal static List<CompletedTestData> DropRunLoserRows(List<CompletedTestData> standardTests, UserProgressAllData allData, HashSet<string> loserIds)
        {
            if (loserIds == null || loserIds.Count == 0)
            {
                return standardTests;
            }

            bool IsKept(string id) => !FullRunMembership.IsLoserResultId(id, loserIds);

            allData.DLTTests = allData.DLTTests.Where(t => IsKept(t.TestUUID.ToString())).ToList();
            allData.UAVTests = allData.UAVTests.Where(t => IsKept(t.TestUUID.ToString())).ToList();
            allData.TITests = allData.TITests.Where(t => IsKept(t.TestUUID.ToString())).ToList();
            allData.RCTests = allData.RCTests.Where(t => IsKept(t.GameUUID.ToString())).ToList();
            return standardTests.Where(t => IsKept(t.TestUUID.ToString())).ToList();
        }

        /// <summary>
        /// Does every read off the UI thread, then applies all results in one callback queued on
        /// mainThreadDispatcher. With a null dispatcher the results are computed but never applied.
        /// Any read that throws before the apply step sends control to the catch, which queues
        /// LoadFallbackData instead.
        /// </summary>
        private async Task LoadRealDataWithProperThreadingAsync(DispatcherQueue mainThreadDispatcher)
        {
            // Declared outside the try, so the catch can still collect ACT cards from a task that
            // had already started.
            Task<IReadOnlyList<ACTProgressCard>> actCardsTask = null;
            Task<HashSet<string>> runMemberIdsTask = null;
            CrashLog.Breadcrumb("UP reload start");

            try
            {
                // The migration is awaited before anything else starts, so the member-id read, the
                // ACT read and the test-data load all run after it. MigrateLegacyRunRowsSafeAsync
                // swallows its failures.
                await Task.Run(() => MigrateLegacyRunRowsSafeAsync());
                // Member ids and ACT cards load in parallel with the data-service read below. The
                // ACT task receives the member-id task and awaits it itself, so no ordering is
                // needed here.
                runMemberIdsTask = Task.Run(() => LoadRunMemberIdsSafeAsync());
                actCardsTask = Task.Run(() => LoadACTCardsAsync(runMemberIdsTask));

                UserProgressLoadResult loadResult = await _dataService.LoadAllTestDataWithRetryAsync();
                UserProgressAllData allData = loadResult.ToUserProgressAllData();

                List<CompletedTestData> standardTests = new List<CompletedTestData>();
                // Without a successful standard result, the academic and full-run lists are built
                // from an empty list instead of failing the whole reload.
                if (loadResult.StandardTestsResult?.IsSuccess ?? false)
                {
                    standardTests = loadResult.StandardTestsResult.Data;
                }

                // Loser removal is optional: if FullRunMembership.LoserIdsAsync throws, the
                // exception is discarded and the reload goes on.
                try
                {
                    HashSet<string> loserIds = await FullRunMembership.LoserIdsAsync();
                    standardTests = DropRunLoserRows(standardTests, allData, loserIds);
                }
                catch (Exception)
                {
                }

                // If both the membership query and its synchronous fallback threw, this await
                // rethrows and sends the reload to the catch below.
                HashSet<string> runMemberIds = await runMemberIdsTask;
                var standaloneTests = FullRunRemoteRowRules.WithoutRunMembers(standardTests, t => t.TestUUID.ToString(), runMemberIds);

                // Academic tabs get only standalone rows of each subject. Rows flagged IsFullASTB
                // or IsFullOAR are left out here and handled as full-run sections.
                var updatedMathTests = CreateCollectionSafely(standaloneTests.Where(t => t.IsMathTest && !t.IsFullASTB && !t.IsFullOAR), "Math");
                var updatedReadingTests = CreateCollectionSafely(standaloneTests.Where(t => t.IsReadingTest && !t.IsFullASTB && !t.IsFullOAR), "Reading");
                var updatedMechanicalTests = CreateCollectionSafely(standaloneTests.Where(t => t.IsMechanicalComp && !t.IsFullASTB && !t.IsFullOAR), "Mechanical");
                var updatedAviationTests = CreateCollectionSafely(standaloneTests.Where(t => t.IsAviationNautical && !t.IsFullASTB && !t.IsFullOAR), "Aviation");

                // Full-run sections are taken from standardTests, not from standaloneTests, so
                // grouping a section with its run does not depend on runMemberIds.
                List<CompletedTestData> fullASTBSections = standardTests.Where(t => t.IsFullASTB || t.IsFullOAR).ToList();

                IReadOnlyDictionary<string, FullRunProgress> runProgress = await FullRunProgressStore.LoadAllAsync();

                // Sections are grouped by FullRunSessionSummary.GroupKey ignoring case, so keys
                // that differ only in letter case form one run. The dictionary uses the same
                // comparer for the ContainsKey checks against progress records.
                Dictionary<string, List<CompletedTestData>> fullRunSectionsBySession = fullASTBSections
                    .GroupBy(FullRunSessionSummary.GroupKey, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                var remotePaused = new List<FullRunSessionSummary>();
                HashSet<string> remoteCompleted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null reader leaves these at their defaults, so it counts as zero cards with
                // sessionCardsUnavailable false. Only a failed read or an exception sets the flag.
                bool sessionCardsUnavailable = false;
                var sessionReads = new List<FullTestSessionReadCard>();

                try
                {
                    FullTestSessionReaderService reader = FullTestSessionReaderService.Current;
                    if (reader != null)
                    {
                        FullTestSessionReadModel readModel = reader.ReadCards(Array.Empty<FullRunRecord>(), null, true, null);
                        if (readModel.ReadFailed)
                        {
                            sessionCardsUnavailable = true;
                        }
                        else
                        {
                            sessionReads.AddRange(readModel.Cards);
                            remoteCompleted = FullRunRemoteRowRules.CompletedSessionRunIds(readModel.Cards);
                            // knownRunIds merges local group keys and progress-record keys,
                            // ignoring case.
                            var knownRunIds = new HashSet<string>(fullRunSectionsBySession.Keys.Concat(runProgress.Keys), StringComparer.OrdinalIgnoreCase);
                            foreach (FullTestSessionReadCard readCard in readModel.Cards)
                            {
                                // A card becomes a paused summary only if its status is exactly
                                // "inProgress", compared ordinally so case matters, and its run id
                                // matches no local group or progress record. Runs known locally
                                // are summarised from their own rows below.
                                if (string.Equals(readCard.Card.Status, "inProgress", StringComparison.Ordinal) && !knownRunIds.Contains(readCard.Card.RunId))
                                {
                                    FullRunSessionSummary pausedSummary = FullRunSessionSummary.FromRemoteCard(readCard);
                                    // FromRemoteCard may return null, and such cards are dropped.
                                    if (pausedSummary != null)
                                    {
                                        remotePaused.Add(pausedSummary);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any exception while reading cards is treated as the cards being unavailable.
                    sessionCardsUnavailable = true;
                }

                // On failure the owner run records come back as an empty array, so the abandoned
                // set and the simulators-only cards get nothing from that source.
                IReadOnlyList<FullRunRecord> ownerRunRecords = await LoadOwnerRunRecordsSafeAsync();
                HashSet<string> abandonedRunIds = FullRunRemoteRowRules.AbandonedRunIds(ownerRunRecords, sessionReads);

                // Paused cards come from three sources: local section groups with their progress
                // record if any, progress records with no rows whose preset key AstbRunPlanLoader
                // accepts, and remote in-progress cards. Each is kept only when RunCardSlot rates
                // it Paused, newest LastUpdated first. For example, a progress record with no
                // section rows whose preset key fails TryNormalizePresetKey yields no card.
                List<FullRunSessionSummary> unfinishedFullRuns = fullRunSectionsBySession
                    .Select(g => FullRunSessionSummary.FromRows(g.Value, runProgress.GetValueOrDefault(g.Key)))
                    .Concat(runProgress.Values
                        .Where(p => !fullRunSectionsBySession.ContainsKey(p.SessionId))
                        .Where(p => AstbRunPlanLoader.TryNormalizePresetKey(p.PresetKey, out _))
                        .Select(p => FullRunSessionSummary.FromRows(new List<CompletedTestData>(), p)))
                    .Concat(remotePaused)
                    .Where(s => RunCardSlot(s, remoteCompleted, sessionCardsUnavailable, abandonedRunIds) == FullRunCardSlot.Paused)
                    .OrderByDescending(s => s.LastUpdated)
                    .ToList();

                // Completed cards come from section groups that RunCardSlot rates Completed.
                // Simulators-only runs are derived from owner records and session reads, given the
                // local group keys and abandoned ids. WithSimulatorsOnlyCards then skips any run
                // that already has a card.
                List<CompletedTestData> aggregatedFullASTBTests = await AggregateFullASTBTestsAsync(fullASTBSections, runProgress, remoteCompleted, sessionCardsUnavailable, abandonedRunIds);
                IReadOnlyList<FullRunSimulatorsOnlyCard> simulatorsOnlyRuns = FullRunRemoteRowRules.SimulatorsOnlyCompletedRuns(
                    ownerRunRecords,
                    sessionReads,
                    new HashSet<string>(fullRunSectionsBySession.Keys, StringComparer.OrdinalIgnoreCase),
                    abandonedRunIds);
                aggregatedFullASTBTests = WithSimulatorsOnlyCards(aggregatedFullASTBTests, simulatorsOnlyRuns);

                // The simulator lists passed here are the ones in allData after loser removal,
                // before the run-member rule is applied.
                var simulatorSnapshotInput = new FullAstbUserProgressSimulatorSnapshotInput
                {
                    Dlt = allData.DLTTests,
                    Uav = allData.UAVTests,
                    Ti = allData.TITests,
                    Rc = allData.RCTests
                };
                // This call receives the list itself and returns no value. The same list then
                // feeds the collection and the grid items, so it must run first.
                await FullAstbUserProgressSimulatorSnapshots.AttachSimulatorLinesAsync(aggregatedFullASTBTests, simulatorSnapshotInput);

                var updatedFullASTBTests = CreateCollectionSafely(aggregatedFullASTBTests, "FullASTB");
                // The grid lists unfinished runs first and completed ones after them; see
                // BuildFullASTBGridItems.
                List<FullTestProgressGridItem> fullAstbGridItems = BuildFullASTBGridItems(unfinishedFullRuns, aggregatedFullASTBTests);

                // Simulator tabs use allData after loser removal and then the run-member rule,
                // again keyed by GameUUID for rear cockpit rows.
                var updatedDLTTests = CreateCollectionSafely(FullRunRemoteRowRules.WithoutRunMembers(allData.DLTTests, t => t.TestUUID.ToString(), runMemberIds), "DLT");
                var updatedUAVTests = CreateCollectionSafely(FullRunRemoteRowRules.WithoutRunMembers(allData.UAVTests, t => t.TestUUID.ToString(), runMemberIds), "UAV");
                var updatedTITests = CreateCollectionSafely(FullRunRemoteRowRules.WithoutRunMembers(allData.TITests, t => t.TestUUID.ToString(), runMemberIds), "TI");
                var updatedRCTests = CreateCollectionSafely(FullRunRemoteRowRules.WithoutRunMembers(allData.RCTests, t => t.GameUUID.ToString(), runMemberIds), "RC");

                ObservableCollection<SyllabusProgressData> updatedSyllabusProgress;
                try
                {
                    // The syllabus is generated fresh with no previous list. If generation throws,
                    // it falls back to DummyDataGenerator's syllabus.
                    List<SyllabusProgressData> syllabusData = await _syllabusService.GenerateDynamicSyllabusDataAsync(null);
                    updatedSyllabusProgress = CreateCollectionSafely(syllabusData, "Syllabus");
                }
                catch (Exception)
                {
                    updatedSyllabusProgress = CreateCollectionSafely(DummyDataGenerator.AllUserProgressData.SyllabusProgress, "Syllabus");
                }

                // LoadACTCardsAsync catches its own errors, so this await yields cards or null
                // instead of throwing.
                IReadOnlyList<ACTProgressCard> updatedACTCards = await actCardsTask;

                // With no dispatcher, the computed results are discarded.
                if (mainThreadDispatcher != null)
                {
                    // Everything in this callback runs on the dispatcher's thread. Order matters:
                    // UnfinishedFullRuns is set before HasUnfinishedFullRuns reads its Count, and
                    // UpdateSimulatorEmptyStates runs only after all lists and the ACT rows are
                    // replaced, since it reads them. An exception stops the remaining assignments
                    // and is discarded; assignments made before it stay in place.
                    mainThreadDispatcher.TryEnqueue(() =>
                    {
                        try
                        {
                            MathTests = updatedMathTests;
                            OnPropertyChanged(nameof(MathTests));
                            ReadingTests = updatedReadingTests;
                            OnPropertyChanged(nameof(ReadingTests));
                            MechanicalTests = updatedMechanicalTests;
                            OnPropertyChanged(nameof(MechanicalTests));
                            AviationTests = updatedAviationTests;
                            OnPropertyChanged(nameof(AviationTests));
                            FullASTBTests = updatedFullASTBTests;
                            OnPropertyChanged(nameof(FullASTBTests));

                            UnfinishedFullRuns = CreateCollectionSafely(unfinishedFullRuns, "UnfinishedFullRuns");
                            OnPropertyChanged(nameof(UnfinishedFullRuns));
                            HasUnfinishedFullRuns = UnfinishedFullRuns.Count > 0;
                            _fullTestProgressList.ApplyLoad(fullAstbGridItems);
                            OnPropertyChanged(nameof(FullASTBRows));
                            OnPropertyChanged(nameof(IsFullRunsEmpty));
                            CrashLog.Breadcrumb($"UP reload applied fullRows={FullASTBRows?.Count ?? 0}");

                            DLTTests = updatedDLTTests;
                            OnPropertyChanged(nameof(DLTTests));
                            UAVTests = updatedUAVTests;
                            OnPropertyChanged(nameof(UAVTests));
                            TITests = updatedTITests;
                            OnPropertyChanged(nameof(TITests));
                            RCTests = updatedRCTests;
                            OnPropertyChanged(nameof(RCTests));

                            // ApplyLoad reports whether the rows changed. A null card list from a
                            // failed ACT load is passed through unchanged.
                            if (_actList.ApplyLoad(updatedACTCards))
                            {
                                OnPropertyChanged(nameof(ACTRows));
                            }

                            UpdateSimulatorEmptyStates();
                            SyllabusProgress = updatedSyllabusProgress;
                            OnPropertyChanged(nameof(SyllabusProgress));
                            // The error state follows the load result. A clean load sets
                            // HasDataLoadErrors to false. Otherwise it is true, and
                            // FailedSimulators is the result's failed names joined with ", ".
                            HasDataLoadErrors = !loadResult.AllSuccessful;
                            DataLoadErrorMessage = loadResult.GetErrorSummary();
                            FailedSimulators = string.Join(", ", loadResult.FailedSimulators);
                            UpdateCurrentContent();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Reaching this point means a read before the apply step threw. ACT cards are
                // still collected if their task had started, because awaiting it does not throw.
                CrashLog.Breadcrumb("UP reload failed " + ex.GetType().Name);
                IReadOnlyList<ACTProgressCard> fallbackACTCards = null;
                if (actCardsTask != null)
                {
                    fallbackACTCards = await actCardsTask;
                }

                if (mainThreadDispatcher != null)
                {
                    // The fallback replaces every collection, including any that a previous load
                    // had filled successfully.
                    mainThreadDispatcher.TryEnqueue(() =>
                    {
                        try
                        {
                            HasDataLoadErrors = true;
                            DataLoadErrorMessage = "Unable to connect to database. Loading sample data for demonstration.";
                            FailedSimulators = "Database Connection";
                            LoadFallbackData(fallbackACTCards);
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sessions load first, then member ids from the shared task; a null task passes no member
        /// ids on. Any failure returns null instead of throwing, and callers hand that null
        /// straight to _actList.
        /// </summary>
        private static async Task<IReadOnlyList<ACTProgressCard>> LoadACTCardsAsync(Task<HashSet<string>> runMemberIds)
        {
            try
            {
                List<ACTSessionRecord> sessions = await ACTSaving.LoadSessionsAsync();
                HashSet<string> memberIds = runMemberIds == null ? null : await runMemberIds;
                return ACTProgressCards.Cards(FullRunRemoteRowRules.WithoutRunMembers(sessions, session => session.Id, memberIds));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// When the async query throws, this falls back to the synchronous
        /// SessionReferenceMemberIds. An exception from that fallback is not caught and faults the
        /// returned task.
        /// </summary>
        private static async Task<HashSet<string>> LoadRunMemberIdsSafeAsync()
        {
            try
            {
                return await FullRunMembership.MemberIdsWithSessionReferencesAsync();
            }
            catch (Exception)
            {
                return FullRunMembership.SessionReferenceMemberIds();
            }
        }

        /// <summary>
        /// Loads run records for FullRunHost.CurrentOwnerUid(). Any failure yields an empty list,
        /// so the reload continues.
        /// </summary>
        private static async Task<IReadOnlyList<FullRunRecord>> LoadOwnerRunRecordsSafeAsync()
        {
            try
            {
                return await FullRunRecordStore.Shared.LoadOwnerAsync(FullRunHost.CurrentOwnerUid());
            }
            catch (Exception)
            {
                return Array.Empty<FullRunRecord>();
            }
        }

        /// <summary>
        /// Errors are discarded, so a failed migration does not stop the reload that follows it.
        /// </summary>
        private static async Task MigrateLegacyRunRowsSafeAsync()
        {
            try
            {
                await FullRunHost.Shared.MigrateLegacyRecordsAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces every collection with a new instance. The academic, simulator and syllabus
        /// lists are copied from DummyDataGenerator.AllUserProgressData, and the full-run lists
        /// start empty. actCards, which may be null, goes to the ACT list's ApplyFallback. Each
        /// replaced property is raised, then the empty flags and the partial-test view are rebuilt.
        /// </summary>
        private void LoadFallbackData(IReadOnlyList<ACTProgressCard> actCards = null)
        {
            MathTests = new ObservableCollection<CompletedTestData>(DummyDataGenerator.AllUserProgressData.MathTests);
            ReadingTests = new ObservableCollection<CompletedTestData>(DummyDataGenerator.AllUserProgressData.ReadingTests);
            MechanicalTests = new ObservableCollection<CompletedTestData>(DummyDataGenerator.AllUserProgressData.MechanicalTests);
            AviationTests = new ObservableCollection<CompletedTestData>(DummyDataGenerator.AllUserProgressData.AviationTests);
            FullASTBTests = new ObservableCollection<CompletedTestData>();
            OnPropertyChanged(nameof(MathTests));
            OnPropertyChanged(nameof(ReadingTests));
            OnPropertyChanged(nameof(MechanicalTests));
            OnPropertyChanged(nameof(AviationTests));
            OnPropertyChanged(nameof(FullASTBTests));
            UnfinishedFullRuns = new ObservableCollection<FullRunSessionSummary>();
            // The full-test grid and the unfinished-run list are reset together. IsFullRunsEmpty
            // is raised afterwards because it depends on both.
            _fullTestProgressList.ApplyFallback();
            HasUnfinishedFullRuns = false;
            OnPropertyChanged(nameof(UnfinishedFullRuns));
            OnPropertyChanged(nameof(FullASTBRows));
            OnPropertyChanged(nameof(IsFullRunsEmpty));

            DLTTests = new ObservableCollection<DichoticListeningTestData>(DummyDataGenerator.AllUserProgressData.DLTTests);
            UAVTests = new ObservableCollection<UAVTestData>(DummyDataGenerator.AllUserProgressData.UAVTests);
            TITests = new ObservableCollection<TerrainIdentificationTestData>(DummyDataGenerator.AllUserProgressData.TITests);
            RCTests = new ObservableCollection<RearCockpitGameData>(DummyDataGenerator.AllUserProgressData.RCTests);
            OnPropertyChanged(nameof(DLTTests));
            OnPropertyChanged(nameof(UAVTests));
            OnPropertyChanged(nameof(TITests));
            OnPropertyChanged(nameof(RCTests));
            _actList.ApplyFallback(actCards);
            OnPropertyChanged(nameof(ACTRows));
            // Runs after the academic lists, the simulator lists and the ACT rows are all
            // replaced, because it reads every one of them.
            UpdateSimulatorEmptyStates();

            SyllabusProgress = new ObservableCollection<SyllabusProgressData>(DummyDataGenerator.AllUserProgressData.SyllabusProgress);
            OnPropertyChanged(nameof(SyllabusProgress));
            UpdateCurrentContent();
        }

        /// <summary>
        /// Builds one hard-coded full-run record dated three days ago with fixed counts. It then
        /// adds one correct label per correct question and one incorrect label per missed question.
        /// </summary>
        private List<CompletedTestData> GenerateHardcodedFullASTBData()
        {
            var fullTests = new List<CompletedTestData>();

            var fullTest = new CompletedTestData
            {
                TestUUID = Guid.NewGuid(),
                Subject = TestSubject.FullASTB,
                DateTaken = DateTime.Now.AddDays(-3),
                IsMathTest = false,
                IsReadingTest = false,
                IsMechanicalComp = false,
                IsAviationNautical = false,
                IsFullASTB = true,
                TimeUsed = 11700,
                QuestionsAnswered = 285,
                QuestionsCorrect = 218,
                AverageTimeToAnswerQuestions = 41,
                EasyQuestionsCorrect = 65,
                EasyQuestionsIncorrect = 18,
                ModerateQuestionsCorrect = 55,
                ModerateQuestionsIncorrect = 14,
                HardQuestionsCorrect = 52,
                HardQuestionsIncorrect = 18,
                VeryHardQuestionsCorrect = 46,
                VeryHardQuestionsIncorrect = 17
            };

            // Correct labels are split by index at fixed thresholds: i from 0 to 75 gives MST, 76
            // to 90 gives RCT, 91 to 153 gives MCT, and the rest give ANIT. For example, i = 100
            // yields "FULLASTB_MCT_CORRECT_101". With 218 correct, this makes 218 labels.
            for (int i = 0; i < fullTest.QuestionsCorrect; i++)
            {
                string section = i < 76 ? "MST" : i < 91 ? "RCT" : i < 154 ? "MCT" : "ANIT";
                fullTest.CorrectlyAnsweredQuestionHashes.Add($"FULLASTB_{section}_CORRECT_{i + 1}");
            }

            // The missed count is 285 − 218 = 67, split the same way at thresholds 25, 28 and 48.
            // For example, i = 26 gives "FULLASTB_RCT_INCORRECT_27".
            for (int i = 0; i < fullTest.QuestionsAnswered - fullTest.QuestionsCorrect; i++)
            {
                string section = i < 25 ? "MST" : i < 28 ? "RCT" : i < 48 ? "MCT" : "ANIT";
                fullTest.IncorrectlyAnsweredQuestionHashes.Add($"FULLASTB_{section}_INCORRECT_{i + 1}");
            }

            fullTests.Add(fullTest);
            return fullTests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Adds one card per simulators-only run, treating null inputs as empty. A run is skipped
        /// when it is null, has a blank RunId, or already has a card whose SharedUUID
        /// FullRunRecord.SameRunId matches, so a run with an aggregated card is not listed twice.
        /// </summary>
        internal static List<CompletedTestData> WithSimulatorsOnlyCards(IEnumerable<CompletedTestData> completedRuns, IEnumerable<FullRunSimulatorsOnlyCard> simulatorsOnlyRuns)
        {
            List<CompletedTestData> result = (completedRuns ?? Enumerable.Empty<CompletedTestData>()).ToList();

            foreach (FullRunSimulatorsOnlyCard run in simulatorsOnlyRuns ?? Enumerable.Empty<FullRunSimulatorsOnlyCard>())
            {
                if (run == null
                    || string.IsNullOrWhiteSpace(run.RunId)
                    || result.Any(c => FullRunRecord.SameRunId(c.SharedUUID, run.RunId)))
                {
                    continue;
                }

                // A RunId that parses as a Guid becomes the TestUUID; any other RunId gets a new
                // random Guid, which differs on every reload. FinishedUtc is taken as UTC whatever
                // its Kind and converted to local time. DateTime.MinValue is kept as it is, so
                // such a card sorts after every dated card below.
                Guid runGuid;
                result.Add(new CompletedTestData
                {
                    TestUUID = Guid.TryParse(run.RunId, out runGuid) ? runGuid : Guid.NewGuid(),
                    SharedUUID = run.RunId,
                    Subject = TestSubject.FullASTB,
                    IsFullASTB = true,
                    FullRunPresetKey = run.PresetKey,
                    InferredFullRunPresetKey = run.PresetKey,
                    DateTaken = run.FinishedUtc == DateTime.MinValue
                        ? DateTime.MinValue
                        : DateTime.SpecifyKind(run.FinishedUtc, DateTimeKind.Utc).ToLocalTime()
                });
            }

            return result.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Unfinished runs come first, newest LastUpdated first, followed by completed runs, newest
        /// DateTaken first. The two groups are never interleaved, so an older paused run still sits
        /// above a newer completed one. Both arguments must be non-null.
        /// </summary>
        internal static List<FullTestProgressGridItem> BuildFullASTBGridItems(IEnumerable<FullRunSessionSummary> unfinishedRuns, IEnumerable<CompletedTestData> completedRuns)
        {
            var items = new List<FullTestProgressGridItem>();

            foreach (FullRunSessionSummary run in unfinishedRuns.OrderByDescending(r => r.LastUpdated))
            {
                items.Add(FullTestProgressGridItem.FromUnfinished(run));
            }

            foreach (CompletedTestData test in completedRuns.OrderByDescending(t => t.DateTaken))
            {
                items.Add(FullTestProgressGridItem.FromCompleted(test));
            }

            return items;
        }

        /// <summary>
        /// Returns Hidden for a null summary. Otherwise it passes the summary's session id,
        /// completion flag, progress-record flag, plan codes and component subjects to
        /// FullRunRemoteRowRules.CardSlot, together with the remote sets. The paused-card filter
        /// keeps the runs rated Paused, and AggregateFullASTBTestsAsync keeps those rated
        /// Completed.
        /// </summary>
        private static FullRunCardSlot RunCardSlot(FullRunSessionSummary summary, ISet<string> remoteCompleted, bool sessionCardsUnavailable, ISet<string> abandonedRunIds)
        {
            if (summary == null)
            {
                return FullRunCardSlot.Hidden;
            }

            // Null components count as an empty list. Preset rows are built only from non-null
            // components, as (TestUUID string, FullRunPresetKey) pairs.
            List<CompletedTestData> components = summary.Components ?? new List<CompletedTestData>();
            return FullRunRemoteRowRules.CardSlot(
                summary.SessionId,
                summary.IsComplete,
                summary.HasProgressRecord,
                FullRunRemoteRowRules.ServerOnlyPresetRows(
                    summary.SessionId,
                    components.Where(r => r != null).Select(r => (r.TestUUID.ToString(), r.FullRunPresetKey))),
                summary.PlanCodes,
                components.Select(r => r.Subject),
                remoteCompleted,
                sessionCardsUnavailable,
                abandonedRunIds);
        }

        /// <summary>
        /// Builds one aggregated card per session group that RunCardSlot rates Completed and skips
        /// every other slot. It groups by the same case-insensitive GroupKey as the paused-card
        /// path.
        /// </summary>
        private async Task<List<CompletedTestData>> AggregateFullASTBTestsAsync(
            IEnumerable<CompletedTestData> fullASTBSections,
            IReadOnlyDictionary<string, FullRunProgress> runProgress,
            ISet<string> remoteCompleted,
            bool sessionCardsUnavailable,
            ISet<string> abandonedRunIds)
        {
            var aggregatedTests = new List<CompletedTestData>();

            try
            {
                var sessionGroups = fullASTBSections.GroupBy(FullRunSessionSummary.GroupKey, StringComparer.OrdinalIgnoreCase).ToList();

                foreach (var sessionGroup in sessionGroups)
                {
                    // With a try per group, a failing run is dropped while the others are still
                    // aggregated. The outer catch returns whatever was gathered before a failure.
                    try
                    {
                        string sessionId = sessionGroup.Key;
                        List<CompletedTestData> sections = sessionGroup.ToList();
                        FullRunSessionSummary runSummary = FullRunSessionSummary.FromRows(sections, runProgress.GetValueOrDefault(sessionId));

                        if (RunCardSlot(runSummary, remoteCompleted, sessionCardsUnavailable, abandonedRunIds) != FullRunCardSlot.Completed)
                        {
                            continue;
                        }

                        // The aggregation service works from the session id alone. A null result
                        // drops the run without raising an error.
                        CompletedTestData aggregated = await _fullASTBAggregationService.AggregateFullASTBDataAsync(sessionId);
                        if (aggregated != null)
                        {
                            // Dates come from the section rows, not from the aggregated record:
                            // DateTaken through FullRunPlan.UserProgressCardDate, and
                            // LatestAcademicDate through FullRunPlan.LatestAcademicDate.
                            aggregated.DateTaken = FullRunPlan.UserProgressCardDate(sections.Select(s => s.DateTaken));
                            aggregated.LatestAcademicDate = FullRunPlan.LatestAcademicDate(sections.Select(s => s.DateTaken));
                            // The summary's preset key is used only when a progress record exists
                            // or some section carries a preset key; otherwise
                            // InferredFullRunPresetKey is set to empty. For example, two sections
                            // with blank keys and no progress record give an empty key.
                            bool hasPresetInfo = runSummary.HasProgressRecord || sections.Any(s => !string.IsNullOrWhiteSpace(s.FullRunPresetKey));
                            aggregated.InferredFullRunPresetKey = hasPresetInfo ? runSummary.PresetKey : string.Empty;
                            aggregatedTests.Add(aggregated);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Newest DateTaken first.
            return aggregatedTests.OrderByDescending(t => t.DateTaken).ToList();
        }

        /// <summary>
        /// Only the partial-test tab uses CurrentPartialTestCollection, so other tabs leave it and
        /// NoDataMessage untouched. The chosen list is copied into a new collection. A null list or
        /// an unmatched sub-tab gives an empty one, which sets IsCurrentPartialTestCollectionEmpty
        /// to true.
        /// </summary>
        private void UpdateCurrentContent()
        {
            if (UpperBarSelectionState == UpperBarSelectionStates.PartialTestScores)
            {
                ObservableCollection<CompletedTestData> selectedTests = LowerBarPartialTestSelectionState switch
                {
                    LowerBarPartialTestSelectionStates.MathSkills => MathTests,
                    LowerBarPartialTestSelectionStates.ReadingComprehension => ReadingTests,
                    LowerBarPartialTestSelectionStates.MechanicalComprehension => MechanicalTests,
                    LowerBarPartialTestSelectionStates.AviationNauticalInformation => AviationTests,
                    _ => new ObservableCollection<CompletedTestData>()
                };

                CurrentPartialTestCollection = new ObservableCollection<CompletedTestData>(selectedTests ?? new ObservableCollection<CompletedTestData>());
                IsCurrentPartialTestCollectionEmpty = !CurrentPartialTestCollection.Any();
                UpdateNoDataMessage();
            }
        }

        /// <summary>
        /// The message depends only on the partial-test sub-tab. Any other value falls through to
        /// "No data available."
        /// </summary>
        private void UpdateNoDataMessage()
        {
            NoDataMessage = LowerBarPartialTestSelectionState switch
            {
                LowerBarPartialTestSelectionStates.MathSkills => "Once you complete a Math Skills test, you can review the test data here.",
                LowerBarPartialTestSelectionStates.ReadingComprehension => "Once you complete any Reading Comprehension test, you can review the test data here.",
                LowerBarPartialTestSelectionStates.MechanicalComprehension => "Once you complete a Mechanical Comprehension Test, you can review the test data here.",
                LowerBarPartialTestSelectionStates.AviationNauticalInformation => "Once you complete an Aviation & Nautical Information Test, you can review the test data here.",
                _ => "No data available."
            };
        }

        /// <summary>
        /// A null collection does not compare equal to zero, so its flag is false; only a loaded,
        /// empty list shows the empty state. For example, a null FullASTBTests gives false and a
        /// Count of 0 gives true. IsFullRunsEmpty is raised last because it is computed from these
        /// flags.
        /// </summary>
        private void UpdateSimulatorEmptyStates()
        {
            IsDLTTestsEmpty = DLTTests?.Count == 0;
            IsUAVTestsEmpty = UAVTests?.Count == 0;
            IsTITestsEmpty = TITests?.Count == 0;
            IsRCTestsEmpty = RCTests?.Count == 0;
            IsACTTestsEmpty = ACTRows?.Count == 0;
            IsMathTestsEmpty = MathTests?.Count == 0;
            IsReadingTestsEmpty = ReadingTests?.Count == 0;
            IsMechanicalTestsEmpty = MechanicalTests?.Count == 0;
            IsAviationTestsEmpty = AviationTests?.Count == 0;
            IsFullASTBTestsEmpty = FullASTBTests?.Count == 0;
            OnPropertyChanged(nameof(IsFullRunsEmpty));
        }

        /// <summary>
        /// Raised after any upper-tab change. The five section flags appear here as well as in the
        /// simulator helper because they depend on both bars.
        /// </summary>
        private void NotifyNavigationPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsSyllabusSelected));
            OnPropertyChanged(nameof(IsPartialTestScoresSelected));
            OnPropertyChanged(nameof(IsSimulatorTestScoresSelected));
            OnPropertyChanged(nameof(IsFullASTBSelected));
            OnPropertyChanged(nameof(IsLowerNavigationVisible));
            OnPropertyChanged(nameof(IsPartialTestNavigationVisible));
            OnPropertyChanged(nameof(IsSimulatorTestNavigationVisible));
            OnPropertyChanged(nameof(IsDLTSectionVisible));
            OnPropertyChanged(nameof(IsUAVSectionVisible));
            OnPropertyChanged(nameof(IsTISectionVisible));
            OnPropertyChanged(nameof(IsRCSectionVisible));
            OnPropertyChanged(nameof(IsACTSectionVisible));
        }

        private void NotifyPartialTestNavigationPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsMathSkillsSelected));
            OnPropertyChanged(nameof(IsReadingComprehensionSelected));
            OnPropertyChanged(nameof(IsMechanicalComprehensionSelected));
            OnPropertyChanged(nameof(IsAviationNauticalInformationSelected));
        }

        private void NotifySimulatorTestNavigationPropertiesChanged()
        {
            OnPropertyChanged(nameof(IsDLTScoresSelected));
            OnPropertyChanged(nameof(IsUAVScoresSelected));
            OnPropertyChanged(nameof(IsTIScoresSelected));
            OnPropertyChanged(nameof(IsRCScoresSelected));
            OnPropertyChanged(nameof(IsACTScoresSelected));
            OnPropertyChanged(nameof(IsDLTSectionVisible));
            OnPropertyChanged(nameof(IsUAVSectionVisible));
            OnPropertyChanged(nameof(IsTISectionVisible));
            OnPropertyChanged(nameof(IsRCSectionVisible));
            OnPropertyChanged(nameof(IsACTSectionVisible));
        }

        /// <summary>
        /// Called once from the constructor to raise the flags for the starting tab. With the
        /// default Syllabus, only the upper-bar set is raised.
        /// </summary>
        private void NotifyInitialNavigationStates()
        {
            NotifyNavigationPropertiesChanged();
            if (UpperBarSelectionState == UpperBarSelectionStates.PartialTestScores)
            {
                NotifyPartialTestNavigationPropertiesChanged();
                return;
            }
            if (UpperBarSelectionState == UpperBarSelectionStates.SimulatorTestScores)
            {
                NotifySimulatorTestNavigationPropertiesChanged();
            }
        }

        /// <summary>
        /// Attached to PropertyChanged in the constructor. Its two parameters keep it separate from
        /// the inherited OnPropertyChanged(string) calls used throughout the class.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Removes the App.UserProgressDataChanged subscription and disposes the data service,
        /// discarding any exception. Loads that have already started still run, and may queue their
        /// results on the dispatcher afterwards.
        /// </summary>
        public void Dispose()
        {
            try
            {
                App.UserProgressDataChanged -= OnUserProgressDataChanged;
                _dataService?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reuses the existing instance, or creates one when it is null, so bindings already
        /// attached see Clear and Add events. A failed load result returns the collection with its
        /// old items; only a success replaces them. Any exception returns the existing collection,
        /// or a new empty one.
        /// </summary>
        internal static ObservableCollection<T> UpdateCollectionFromLoadResult<T>(ObservableCollection<T> existingCollection, SimulatorLoadResult<T> loadResult, string collectionName)
        {
            try
            {
                ObservableCollection<T> collection = existingCollection ?? new ObservableCollection<T>();
                if (loadResult.IsSuccess)
                {
                    collection.Clear();
                    foreach (T item in loadResult.Data)
                    {
                        collection.Add(item);
                    }
                }
                return collection;
            }
            catch (Exception)
            {
                return existingCollection ?? new ObservableCollection<T>();
            }
        }

        /// <summary>
        /// Clears and refills the same instance without checking any success flag. A null newData
        /// throws after the Clear, so the result is an empty collection.
        /// </summary>
        internal static ObservableCollection<T> UpdateCollectionSafely<T>(ObservableCollection<T> collection, IEnumerable<T> newData, string collectionName)
        {
            try
            {
                ObservableCollection<T> target = collection ?? new ObservableCollection<T>();
                target.Clear();
                foreach (T item in newData)
                {
                    target.Add(item);
                }
                return target;
            }
            catch (Exception)
            {
                return collection ?? new ObservableCollection<T>();
            }
        }

        /// <summary>
        /// Builds a new instance by copying newData. A null sequence makes the constructor throw,
        /// and an empty collection is returned instead.
        /// </summary>
        internal static ObservableCollection<T> CreateCollectionSafely<T>(IEnumerable<T> newData, string collectionName)
        {
            try
            {
                return new ObservableCollection<T>(newData);
            }
            catch (Exception)
            {
                return new ObservableCollection<T>();
            }
        }
    }
}
