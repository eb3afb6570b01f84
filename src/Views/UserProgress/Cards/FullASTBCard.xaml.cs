/*
 * Shows one completed full ASTB or OAR run as a card with a title, a date, percent labels for each
 * subject, stacked difficulty bars and an optional simulator section. Setting TestData, or loading
 * the control, calls UpdateCardData. That method sets the title, section visibility and grid
 * layout, then either zeroes every bar for the "sims" preset or awaits the run's individual
 * subtests and fills the DifficultyProgressData objects that the XAML binds to. Each update takes
 * a new value of _cardVersion, so an update that finishes after a newer one started is dropped
 * before Bindings.Update refreshes the compiled bindings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views.UserProgress.Cards
{
    /// <summary>
    /// Full ASTB / OAR test card control that shows up to 4 subject sections (Math, Reading, Mechanical, Aviation),
    /// each with difficulty breakdown bars, plus an optional simulator section.
    /// </summary>
    public sealed partial class FullASTBCard : UserControl
    {
        /// <summary>
        /// Height of a bar whose count equals the full denominator; every bar height is a fraction
        /// of the denominator scaled by this value.
        /// </summary>
        const double BAR_TOTAL_HEIGHT = 80;
        /// <summary>
        /// Incremented at the start of each UpdateCardData call; async work captures its value and
        /// abandons its results once a later call has raised it.
        /// </summary>
        int _cardVersion;

        /// <summary>
        /// Defaults to null and routes every change through OnTestDataChanged, so assigning a new
        /// run redraws the card.
        /// </summary>
        public static readonly DependencyProperty TestDataProperty =
            DependencyProperty.Register(nameof(TestData), typeof(CompletedTestData), typeof(FullASTBCard), 
                new PropertyMetadata(null, OnTestDataChanged));

        public CompletedTestData TestData { 
            get => (CompletedTestData)GetValue(TestDataProperty);
            set => SetValue(TestDataProperty, value);
        }

        /// <summary>
        /// Has no change notification of its own; it reaches the UI through the Bindings.Update
        /// call at the end of UpdateCardData.
        /// </summary>
        public string DateTaken { get; private set; }

        // Difficulty progress data for each subject (Easy/Moderate/Hard/Very Hard)
        public DifficultyProgressData MathEasy { get; set; } = new();
        /// <summary>
        /// Each subject's bars are separate notifying objects, so reassigning a height updates its
        /// bar without rebinding the card.
        /// </summary>
        public DifficultyProgressData MathModerate { get; set; } = new();
        public DifficultyProgressData MathHard { get; set; } = new();
        public DifficultyProgressData MathVeryHard { get; set; } = new();
        
        /// <summary>
        /// Reading has a single bar sized against the subject's maximum question count rather than
        /// per-difficulty bars.
        /// </summary>
        public DifficultyProgressData ReadingAll { get; set; } = new();
        
        public DifficultyProgressData MechEasy { get; set; } = new();
        public DifficultyProgressData MechModerate { get; set; } = new();
        public DifficultyProgressData MechHard { get; set; } = new();
        public DifficultyProgressData MechVeryHard { get; set; } = new();
        
        public DifficultyProgressData AviaEasy { get; set; } = new();
        public DifficultyProgressData AviaModerate { get; set; } = new();
        public DifficultyProgressData AviaHard { get; set; } = new();
        public DifficultyProgressData AviaVeryHard { get; set; } = new();

        /// <summary>
        /// InitializeComponent must run first so the named XAML elements exist before any update
        /// touches them.
        /// </summary>
        public FullASTBCard()
        {
            InitializeComponent();
            InitializeDefaultValues();

            this.Loaded += FullASTBCard_Loaded;
        }

        /// <summary>
        /// Rebuilds the card when it loads with data already set. If the property callback already
        /// ran, the version counter lets the later update win.
        /// </summary>
        private void FullASTBCard_Loaded(object sender, RoutedEventArgs e)
        {
            if (TestData != null)
            {
                UpdateCardData(TestData);
            }
        }

        /// <summary>
        /// A change to null is ignored, so clearing TestData leaves the previous contents on
        /// screen.
        /// </summary>
        private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FullASTBCard card)
            {
                if (e.NewValue is CompletedTestData testData)
                {
                    card.UpdateCardData(testData);
                }
            }
        }

        /// <summary>
        /// Shows a placeholder date until UpdateCardData replaces it with the formatted date.
        /// </summary>
        private void InitializeDefaultValues()
        {
            // Set default loading state
            DateTaken = "Loading...";
        }

        /// <summary>
        /// OAR uses three columns in one row (three slots); Full-length ASTB uses a two-by-two grid (four slots).
        /// Presets that show only Aviation center it in a single column.
        /// </summary>
        private void ApplySubjectsLayout(bool isFullOar, string? presetKey)
        {
            // Without the grid there is nothing to arrange, so the layout is left unchanged.
            if (SubjectsGrid == null)
                return;

            // The definitions are cleared because the card can be updated more than once and each
            // layout adds its own rows and columns.
            SubjectsGrid.RowDefinitions.Clear();
            SubjectsGrid.ColumnDefinitions.Clear();

            // For the centered aviation presets only AviationSection is placed, in a single star
            // column and an auto-height row, with no margin.
            if (FullAstbUserProgressCardLayout.UsesCenteredAviationLayout(presetKey))
            {
                SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
                SubjectsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(AviationSection, 0);
                Grid.SetColumn(AviationSection, 0);
                AviationSection.Margin = new Thickness(0);
                AviationSection.HorizontalAlignment = HorizontalAlignment.Center;
                return;
            }

            // Both non-centered layouts keep Aviation centered horizontally inside its cell.
            AviationSection.HorizontalAlignment = HorizontalAlignment.Center;

            // OAR layout: Math, Reading and Mechanical in columns 0, 1 and 2 of one row. Aviation
            // is not placed here.
            if (isFullOar)
            {
                SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                SubjectsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(MathSection, 0);
                Grid.SetColumn(MathSection, 0);
                MathSection.Margin = new Thickness(0);

                Grid.SetRow(ReadingSection, 0);
                Grid.SetColumn(ReadingSection, 1);
                ReadingSection.Margin = new Thickness(0);

                Grid.SetRow(MechanicalSection, 0);
                Grid.SetColumn(MechanicalSection, 2);
                MechanicalSection.Margin = new Thickness(0);

                return;
            }

            // ASTB layout: a two-by-two grid of equal star rows and columns, Math and Reading on
            // top and Mechanical and Aviation below.
            SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SubjectsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            SubjectsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            SubjectsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid.SetRow(MathSection, 0);
            Grid.SetColumn(MathSection, 0);
            MathSection.Margin = new Thickness(0);

            Grid.SetRow(ReadingSection, 0);
            Grid.SetColumn(ReadingSection, 1);
            ReadingSection.Margin = new Thickness(0);

            Grid.SetRow(MechanicalSection, 1);
            Grid.SetColumn(MechanicalSection, 0);
            // The second row gets a 15-unit top margin to separate it from the first; the first
            // row has none.
            MechanicalSection.Margin = new Thickness(0, 15, 0, 0);

            Grid.SetRow(AviationSection, 1);
            Grid.SetColumn(AviationSection, 1);
            AviationSection.Margin = new Thickness(0, 15, 0, 0);
        }

        /// <summary>
        /// Chooses between the academic grid and the simulator panel from the preset. The simulator
        /// panel also needs at least one simulator line, so a null or empty list hides it even when
        /// the preset allows it.
        /// </summary>
        private void ApplyCardBodyLayout(CompletedTestData testData, string? presetKey)
        {
            bool showAcademic = FullAstbUserProgressCardLayout.ShowsAcademicGrid(presetKey);
            bool showSimulators = FullAstbUserProgressCardLayout.ShowsSimulatorSection(presetKey)
                && testData.FullAstbSimulatorLines != null
                && testData.FullAstbSimulatorLines.Count > 0;

            if (SubjectsGrid != null)
                SubjectsGrid.Visibility = showAcademic ? Visibility.Visible : Visibility.Collapsed;
            if (SimulatorsPanel != null)
                SimulatorsPanel.Visibility = showSimulators ? Visibility.Visible : Visibility.Collapsed;

            if (showSimulators && SimulatorsPanel != null)
            {
                // When the section is shown the builder receives the run's lines; when it is
                // hidden it is given null instead.
                FullAstbUserProgressSimulatorSectionBuilder.Populate(SimulatorsPanel, testData.FullAstbSimulatorLines);
            }
            else if (SimulatorsPanel != null)
                FullAstbUserProgressSimulatorSectionBuilder.Populate(SimulatorsPanel, null);
        }

        /// <summary>
        /// async void, so every failure is caught below and written to the crash log rather than
        /// reaching the caller.
        /// </summary>
        private async void UpdateCardData(CompletedTestData testData)
        {
            if (testData == null) return;

            // Taken before any await; the checks after each await compare against this captured
            // value.
            int version = ++_cardVersion;

            try
            {
                DateTaken = FullRunPlan.FormatUserProgressCardDate(testData.DateTaken);

                FullRunKind runKind = testData.IsFullOAR ? FullRunKind.AcademicOAR : FullRunKind.AcademicASTB;
                // A missing preset key becomes empty. Full OAR runs with no key fall back to "oar"
                // so the title and layout helpers get an OAR preset.
                string? presetKeyForTitle = testData.InferredFullRunPresetKey ?? string.Empty;
                if (string.IsNullOrWhiteSpace(presetKeyForTitle) && testData.IsFullOAR)
                    presetKeyForTitle = "oar";

                FullRunUserProgressCardTitle.Apply(TestTitleTextBlock, runKind, presetKeyForTitle);
                ApplyCardBodyLayout(testData, presetKeyForTitle);

                // Each subject section is shown only when the run's matching flag is set,
                // independent of the grid layout chosen next.
                MathSection.Visibility = testData.IsMathTest ? Visibility.Visible : Visibility.Collapsed;
                ReadingSection.Visibility = testData.IsReadingTest ? Visibility.Visible : Visibility.Collapsed;
                MechanicalSection.Visibility = testData.IsMechanicalComp ? Visibility.Visible : Visibility.Collapsed;
                AviationSection.Visibility = testData.IsAviationNautical ? Visibility.Visible : Visibility.Collapsed;

                ApplySubjectsLayout(testData.IsFullOAR, presetKeyForTitle);

                // The simulators-only preset loads no subtests; all bars and percent labels are
                // cleared instead.
                if (string.Equals(presetKeyForTitle, "sims", StringComparison.OrdinalIgnoreCase))
                {
                    InitializeDefaultProgressValues();
                    ClearSubjectPercentLabels();
                }
                else
                    await LoadRealFullASTBDataAsync(testData, version);

                // Skips the binding refresh if a newer update started or TestData changed while
                // the subtests were loading.
                if (version != _cardVersion || TestData != testData) return;
                Bindings.Update();
            }
            catch (Exception ex)
            {
                CrashLog.Write("full_card_update", ex);
            }
        }

        /// <summary>
        /// Fetches the run's individual subtests and routes each one to its subject's populate
        /// method by TestSubject. Subjects outside the four cases are ignored. If two subtests
        /// share a subject, the later one's values replace the earlier one's.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRealFullASTBDataAsync(CompletedTestData aggregatedTestData, int version)
        {
            try
            {
                // Use SharedUUID if available, otherwise use TestUUID
                var searchUuid = !string.IsNullOrEmpty(aggregatedTestData.SharedUUID) 
                    ? aggregatedTestData.SharedUUID 
                    : aggregatedTestData.TestUUID.ToString();
                
                // Get the individual subtests
                var aggregationService = new FullASTBAggregationService();
                // The lookup uses SharedUUID when it is non-empty and otherwise the string form of
                // TestUUID.
                var individualSubtests = await aggregationService.GetIndividualSubtestsAsync(searchUuid);

                // Stale check after the await, so a slow lookup for an older run cannot overwrite
                // bars for the current one.
                if (version != _cardVersion || TestData != aggregatedTestData) return;

                // Populate subject difficulty data from the subtests
                foreach (var subtest in individualSubtests)
                {
                    switch (subtest.Subject)
                    {
                        case TestSubject.MathKnowledgeSkills:
                            PopulateMathData(subtest);
                            break;
                        case TestSubject.ReadingComprehension:
                            PopulateReadingData(subtest);
                            break;
                        case TestSubject.MechanicalComprehension:
                            PopulateMechanicalData(subtest);
                            break;
                        case TestSubject.AviationNauticalInformation:
                            PopulateAviationData(subtest);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // On failure the bars are reset only if this update is still current, so an old
                // failing load does not clear a newer card.
                if (!IsStaleCardUpdate(version, aggregatedTestData))
                    InitializeDefaultProgressValues();
            }
        }

        /// <summary>
        /// True when a later update has begun or the bound TestData is no longer the same object
        /// captured at the start.
        /// </summary>
        private bool IsStaleCardUpdate(int version, CompletedTestData capturedTestData)
        {
            return version != _cardVersion || !ReferenceEquals(TestData, capturedTestData);
        }

        /// <summary>
        /// The percent label uses QuestionsCorrect. Every difficulty bar is scaled by the subtest's
        /// total QuestionsAnswered, so the four bars together represent the whole subtest.
        /// </summary>
        private void PopulateMathData(CompletedTestData mathSubtest)
        {
            SetSubjectPercent(MathPercentTextBlock, mathSubtest.QuestionsCorrect, mathSubtest.QuestionsAnswered);

            PopulateSubjectDifficultyBar(MathEasy, mathSubtest.EasyQuestionsCorrect, mathSubtest.EasyQuestionsIncorrect, mathSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MathModerate, mathSubtest.ModerateQuestionsCorrect, mathSubtest.ModerateQuestionsIncorrect, mathSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MathHard, mathSubtest.HardQuestionsCorrect, mathSubtest.HardQuestionsIncorrect, mathSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MathVeryHard, mathSubtest.VeryHardQuestionsCorrect, mathSubtest.VeryHardQuestionsIncorrect, mathSubtest.QuestionsAnswered);
        }

        /// <summary>
        /// Uses CorrectAnswers, not QuestionsCorrect, and scales against the subject's maximum
        /// question count from QuestionLoaderService. Example: 15 answered, maximum 20, 12 correct
        /// gives total 15 and incorrect 3, so CorrectHeight is 15/20*80 = 60 and IncorrectHeight is
        /// 3/20*80 = 12.
        /// </summary>
        private void PopulateReadingData(CompletedTestData readingSubtest)
        {
            SetSubjectPercent(ReadingPercentTextBlock, readingSubtest.CorrectAnswers, readingSubtest.QuestionsAnswered);

            var n = readingSubtest.QuestionsAnswered;
            var riMaxR = QuestionLoaderService.Instance.GetMaxQuestions(TestSubject.ReadingComprehension);
            // Clamps the answered count to between 0 and the maximum, so over-answering cannot
            // draw past the full bar. A maximum of zero forces this to zero and takes the
            // zero-height branch, avoiding a division by zero.
            var ownTotalR = Math.Min(Math.Max(0, n), riMaxR);
            // The correct count is clamped into the same range so the incorrect count below cannot
            // go negative.
            int c = Math.Clamp(readingSubtest.CorrectAnswers, 0, ownTotalR);
            int i = Math.Max(0, ownTotalR - c);
            
            if (ownTotalR == 0)
            {
                ReadingAll.CorrectHeight = 0;
                ReadingAll.IncorrectHeight = 0;
            }
            else
            {
                // CorrectHeight covers correct plus incorrect, and IncorrectHeight is the
                // incorrect part only, drawn as a stacked bar.
                ReadingAll.CorrectHeight = (double)ownTotalR / riMaxR * BAR_TOTAL_HEIGHT;
                ReadingAll.IncorrectHeight = (double)i / riMaxR * BAR_TOTAL_HEIGHT;
            }
        }
        /// <summary>
        /// Same scheme as math: QuestionsCorrect for the label, and all four difficulty bars scaled
        /// by QuestionsAnswered.
        /// </summary>
        private void PopulateMechanicalData(CompletedTestData mechSubtest)
        {
            SetSubjectPercent(MechanicalPercentTextBlock, mechSubtest.QuestionsCorrect, mechSubtest.QuestionsAnswered);

            PopulateSubjectDifficultyBar(MechEasy, mechSubtest.EasyQuestionsCorrect, mechSubtest.EasyQuestionsIncorrect, mechSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MechModerate, mechSubtest.ModerateQuestionsCorrect, mechSubtest.ModerateQuestionsIncorrect, mechSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MechHard, mechSubtest.HardQuestionsCorrect, mechSubtest.HardQuestionsIncorrect, mechSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(MechVeryHard, mechSubtest.VeryHardQuestionsCorrect, mechSubtest.VeryHardQuestionsIncorrect, mechSubtest.QuestionsAnswered);
        }

        /// <summary>
        /// Same scheme as math and mechanical, filling the four aviation bars.
        /// </summary>
        private void PopulateAviationData(CompletedTestData aviaSubtest)
        {
            SetSubjectPercent(AviationPercentTextBlock, aviaSubtest.QuestionsCorrect, aviaSubtest.QuestionsAnswered);

            PopulateSubjectDifficultyBar(AviaEasy, aviaSubtest.EasyQuestionsCorrect, aviaSubtest.EasyQuestionsIncorrect, aviaSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(AviaModerate, aviaSubtest.ModerateQuestionsCorrect, aviaSubtest.ModerateQuestionsIncorrect, aviaSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(AviaHard, aviaSubtest.HardQuestionsCorrect, aviaSubtest.HardQuestionsIncorrect, aviaSubtest.QuestionsAnswered);
            PopulateSubjectDifficultyBar(AviaVeryHard, aviaSubtest.VeryHardQuestionsCorrect, aviaSubtest.VeryHardQuestionsIncorrect, aviaSubtest.QuestionsAnswered);
        }

        /// <summary>
        /// Writes the share of correct answers as a whole percentage in the current culture's
        /// format. Example: 17 of 20 gives 0.85, shown as about 85%. The correct count is clamped
        /// to the answered count, so 25 of 20 shows 100%. Zero or negative answered leaves the
        /// label empty.
        /// </summary>
        private static void SetSubjectPercent(TextBlock? target, int correct, int answered)
        {
            if (target == null) return;
            if (answered <= 0)
            {
                target.Text = string.Empty;
                return;
            }

            double pct = (double)Math.Clamp(correct, 0, answered) / answered;
            target.Text = $"{pct:P0}";
        }

        /// <summary>
        /// Passing an answered count of zero takes the empty-text branch for all four labels.
        /// </summary>
        private void ClearSubjectPercentLabels()
        {
            SetSubjectPercent(MathPercentTextBlock, 0, 0);
            SetSubjectPercent(ReadingPercentTextBlock, 0, 0);
            SetSubjectPercent(MechanicalPercentTextBlock, 0, 0);
            SetSubjectPercent(AviationPercentTextBlock, 0, 0);
        }

        /// <summary>
        /// The first height is the combined correct plus incorrect count and the second is the
        /// incorrect count, both as fractions of the denominator. Example: 6 correct, 2 incorrect,
        /// 20 answered gives 8/20*80 = 32 and 2/20*80 = 8. The heights are not capped, so counts
        /// above the denominator give a bar taller than BAR_TOTAL_HEIGHT.
        /// </summary>
        private void PopulateSubjectDifficultyBar(DifficultyProgressData progressBar, int correct, int incorrect, int answeredDenominator)
        {
            int tot = correct + incorrect;
            // No questions at this difficulty, or no valid denominator, draws an empty bar and
            // avoids dividing by zero.
            if (tot == 0 || answeredDenominator <= 0)
            {
                progressBar.CorrectHeight = 0;
                progressBar.IncorrectHeight = 0;
                return;
            }

            double correctHeight = (double)tot / answeredDenominator * BAR_TOTAL_HEIGHT;
            double incorrectHeight = (double)incorrect / answeredDenominator * BAR_TOTAL_HEIGHT;

            progressBar.CorrectHeight = correctHeight;
            progressBar.IncorrectHeight = incorrectHeight;
        }

        /// <summary>
        /// Zeroes all thirteen bar objects and blanks the four percent labels. It is used for the
        /// simulators-only preset and after a failed subtest load.
        /// </summary>
        private void InitializeDefaultProgressValues()
        {
            var allProgress = new[]
            {
                MathEasy, MathModerate, MathHard, MathVeryHard,
                ReadingAll,
                MechEasy, MechModerate, MechHard, MechVeryHard,
                AviaEasy, AviaModerate, AviaHard, AviaVeryHard
            };

            foreach (var progress in allProgress)
            {
                progress.CorrectHeight = 0;
                progress.IncorrectHeight = 0;
            }

            ClearSubjectPercentLabels();
        }

        /// <summary>
        /// Opens the review page for the bound run. The breadcrumb records SharedUUID, or TestUUID
        /// when SharedUUID is empty, and the page title follows IsFullOAR. Nothing happens without
        /// a main window, and any exception during navigation is discarded.
        /// </summary>
        private void TestCard_Click(object sender, RoutedEventArgs e)
        {
            if (TestData == null) return;
            try
            {
                CrashLog.Breadcrumb("card click run=" + (string.IsNullOrEmpty(TestData.SharedUUID) ? TestData.TestUUID.ToString() : TestData.SharedUUID));
                string title = TestData.IsFullOAR ? "Full OAR Test Results" : "Full ASTB Test Results";
                var mw = App.MainWindow;
                if (mw != null)
                    mw.NavigateToTestReview(TestData, title);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Simple progress bar data class. Implements <see cref="INotifyPropertyChanged"/> so the bound bar heights
        /// update when the values change.
        /// </summary>
        public class DifficultyProgressData : INotifyPropertyChanged
        {
            /// <summary>
            /// Raised on every assignment, even when the new height equals the old one.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;

            private double _correctHeight;
            public double CorrectHeight
            {
                get => _correctHeight;
                set
                {
                    _correctHeight = value;
                    OnPropertyChanged(nameof(CorrectHeight));
                }
            }

            private double _incorrectHeight;
            public double IncorrectHeight
            {
                get => _incorrectHeight;
                set
                {
                    _incorrectHeight = value;
                    OnPropertyChanged(nameof(IncorrectHeight));
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
