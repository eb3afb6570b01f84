/*
 * A WinUI card that summarizes one test result, filling named text blocks directly and exposing
 * counters and visibilities to XAML bindings. Its data comes from either a finished test record
 * (CompletedTestData) or a live question-bank manager (TestManager). Assigning either property
 * calls UpdateDisplay, which picks one path: a full ASTB record, then any other finished record,
 * then the live manager, otherwise a reset. Each path writes the title, grade, count and time
 * texts. It then fills either the per-difficulty counters or the single-difficulty totals, zeroing
 * the other set and setting both Visibility properties. Bindings.Update runs at the end because
 * these are plain auto-properties with no change notification.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuadeLia.Services;
using QuadeLia.Models;
using QuadeLia.Views.Controls;

namespace QuadeLia.Views.Tests.TestReviewView.Cards
{
    public sealed partial class SynopsisCard : UserControl
    {
        /// <summary>
        /// Backing fields for the two data sources; either may be null, and UpdateDisplay decides
        /// which one drives the card.
        /// </summary>
        private TestQuestionBankManager _testManager;
        private CompletedTestData _completedTestData;

        // Data properties for clean binding
        public TestQuestionBankManager TestManager
        {
            get => _testManager;
            set
            {
                // Assigning the same value again skips the refresh, so changes made inside an
                // already-assigned object are not shown until a different value is assigned.
                if (_testManager != value)
                {
                    _testManager = value;
                    UpdateDisplay();
                }
            }
        }

        /// <summary>
        /// When this is non-null it takes priority over TestManager, even if both are set.
        /// </summary>
        public CompletedTestData CompletedTestData
        {
            get => _completedTestData;
            set
            {
                if (_completedTestData != value)
                {
                    _completedTestData = value;
                    UpdateDisplay();
                }
            }
        }

        // Calculated properties for multi-difficulty subtests
        public int TotalQuestionsAnswered { get; private set; }
        /// <summary>
        /// Per-difficulty correct and incorrect counts, filled only on the multi-difficulty paths
        /// and zeroed on the others.
        /// </summary>
        public int EasyCorrect { get; private set; }
        public int EasyIncorrect { get; private set; }
        public int ModerateCorrect { get; private set; }
        public int ModerateIncorrect { get; private set; }
        public int HardCorrect { get; private set; }
        public int HardIncorrect { get; private set; }
        public int VeryHardCorrect { get; private set; }
        public int VeryHardIncorrect { get; private set; }

        // Properties for single-difficulty subtests
        public int TotalPossibleQuestions { get; private set; }
        /// <summary>
        /// TotalPossibleQuestions means the subject's maximum from QuestionLoaderService on the
        /// live path, but the number actually answered on the finished-record path.
        /// </summary>
        public int TotalCorrectQuestions { get; private set; }
        public int TotalIncorrectQuestions { get; private set; }

        // Binding properties for visibility
        public Visibility MultiDifficultyVisibility { get; private set; }
        public Visibility SingleDifficultyVisibility { get; private set; }

        /// <summary>
        /// The constructor does not call UpdateDisplay, so the texts and counters stay as XAML
        /// defines them until one of the two data properties is assigned.
        /// </summary>
        public SynopsisCard()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The order of checks matters: a full ASTB record must be caught before the generic
        /// finished-record branch, or it would be titled and split by subject instead.
        /// </summary>
        private void UpdateDisplay()
        {
            // Check for full ASTB first
            if (CompletedTestData?.IsFullASTB == true)
            {
                UpdateFullASTBDisplay();
            }
            // Then check for completed test data
            else if (CompletedTestData != null)
            {
                UpdateIndividualTestDisplayFromData();
            }
            // Then check for live test manager
            else if (TestManager != null)
            {
                UpdateIndividualTestDisplay();
            }
            else
            {
                // With no data source, only the bound counters and visibilities are cleared; the
                // text blocks keep whatever they last showed.
                ResetAllProperties();
            }

            // Update all XAML bindings  
            Bindings.Update();
        }

        /// <summary>
        /// Reports totals across all subtests and always uses the multi-difficulty bars.
        /// </summary>
        private void UpdateFullASTBDisplay()
        {
            // The null-forgiving operator relies on UpdateDisplay having already checked
            // CompletedTestData for null.
            var data = CompletedTestData!;

            // Basic test info
            TestTitleTextBlock.Text = "Full ASTB Test";

            // Calculate metrics
            int overallGrade = data.TotalQuestions > 0 ?
                (int)Math.Round((double)data.CorrectAnswers / data.TotalQuestions * 100) : 0;
            // Math.Round uses banker's rounding, so 37 of 50 gives 74%, 2 of 3 gives 67%, and 1 of
            // 8 (12.5) gives 12%; zero questions shows 0% instead of dividing by zero.
            OverallGradeTextBlock.Text = $"∙ Overall Grade: {overallGrade}%";

            QuestionsAnsweredTextBlock.Text = $"∙ Answered {data.TotalQuestions} questions across all subtests";

            // Time metrics for full test
            int usedMinutes = (int)Math.Round(data.TestDuration.TotalMinutes);
            // Minutes round to nearest even on a tie, so 90 seconds shows 2 minutes and 150
            // seconds also shows 2.
            TimeUsedTextBlock.Text = $"∙ Used {usedMinutes} minutes total";

            TimeSpan avgTime = data.TotalQuestions > 0 ?
                TimeSpan.FromMilliseconds(data.TestDuration.TotalMilliseconds / data.TotalQuestions) :
                TimeSpan.Zero;
            // Only the Minutes and Seconds components are printed, so 45 minutes over 30 questions
            // gives 90 seconds, shown as 01:30, and any whole hours in the average are dropped.
            AverageTimeTextBlock.Text = $"∙ Average time per question {avgTime.Minutes:00}:{avgTime.Seconds:00}";

            // Progress bars - use multi-difficulty for full ASTB
            UpdateFullASTBProgressBarData(data);
        }

        /// <summary>
        /// Handles a finished single subtest, taking the title from GetSubjectDisplayName and the
        /// bar layout from a fixed list of subjects.
        /// </summary>
        private void UpdateIndividualTestDisplayFromData()
        {
            var data = CompletedTestData!;

            // Basic test info from completed data
            string testName = GetSubjectDisplayName(data.Subject);

            // This path uses the shorter subject names, while the live path uses GetDisplayName,
            // which appends "Test".
            TestTitleTextBlock.Text = testName;

            // Calculate metrics from completed data
            int overallGrade = data.TotalQuestions > 0 ?
                (int)Math.Round((double)data.CorrectAnswers / data.TotalQuestions * 100) : 0;
            OverallGradeTextBlock.Text = $"∙ Overall Grade: {overallGrade}%";

            // Unlike the live path, no maximum is shown because the finished record only supplies
            // the count taken.
            QuestionsAnsweredTextBlock.Text = $"∙ Answered {data.TotalQuestions} questions";

            // Time metrics
            int usedMinutes = (int)Math.Round(data.TestDuration.TotalMinutes);
            TimeUsedTextBlock.Text = $"∙ Used {usedMinutes} minutes";

            TimeSpan avgTime = data.TotalQuestions > 0 ?
                TimeSpan.FromMilliseconds(data.TestDuration.TotalMilliseconds / data.TotalQuestions) :
                TimeSpan.Zero;
            AverageTimeTextBlock.Text = $"∙ Average time per question {avgTime.Minutes:00}:{avgTime.Seconds:00}";

            // Progress bars - use the method that handles CompletedTestData properties
            UpdateProgressBarDataFromCompletedTestData(data);
        }

        /// <summary>
        /// The live-manager path: text first, then the bar data and visibilities.
        /// </summary>
        private void UpdateIndividualTestDisplay()
        {
            UpdateBasicTestInfo();
            UpdateProgressBarData();
        }

        /// <summary>
        /// All texts are read from the TestManager, which UpdateDisplay has already checked for
        /// null.
        /// </summary>
        private void UpdateBasicTestInfo()
        {
            // Test title
            TestTitleTextBlock.Text = GetDisplayName(TestManager!.TestSubject);

            // Calculate metrics
            int overallGrade = TestManager.QuestionsAnswered > 0 ?
                (int)Math.Round((double)TestManager.QuestionsCorrect / TestManager.QuestionsAnswered * 100) : 0;
            // The grade is computed over questions answered rather than questions available, so 9
            // right of 10 answered is 90% even when 30 were possible.
            OverallGradeTextBlock.Text = $"∙ Overall Grade: {overallGrade}%";

            int totalAvailable = GetTotalQuestionsForSubject(TestManager.TestSubject);
            // The total available comes from QuestionLoaderService for the subject, not from the
            // manager.
            QuestionsAnsweredTextBlock.Text = $"∙ Answered {TestManager.QuestionsAnswered} out of {totalAvailable} possible questions";

            // Time metrics
            int usedMinutes = (int)Math.Round(TestManager.TimeUsed.TotalMinutes);
            // The limit is in whole minutes after the integer division in GetTimeLimitForSubject.
            int timeLimitMinutes = GetTimeLimitForSubject(TestManager.TestSubject);
            TimeUsedTextBlock.Text = $"∙ Used {usedMinutes} minutes out of {timeLimitMinutes} available minutes";

            TimeSpan avgTime = TestManager.AverageTimePerQuestion;
            // This average is taken as the manager computes it, so it may differ from the duration
            // divided by the count used on the finished-record paths.
            AverageTimeTextBlock.Text = $"∙ Average time to answer a question {avgTime.Minutes:00}:{avgTime.Seconds:00}";
        }

        /// <summary>
        /// The live path decides the layout with IsTestSingleDifficulty, so only
        /// ReadingComprehension gets the single bar here.
        /// </summary>
        private void UpdateProgressBarData()
        {
            bool isSingleDifficulty = IsTestSingleDifficulty(TestManager!.TestSubject);

            if (isSingleDifficulty)
            {
                UpdateSingleDifficultyData();
                MultiDifficultyVisibility = Visibility.Collapsed;
                SingleDifficultyVisibility = Visibility.Visible;
            }
            else
            {
                UpdateMultiDifficultyData();
                MultiDifficultyVisibility = Visibility.Visible;
                SingleDifficultyVisibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Single layout: incorrect is derived as answered minus correct, so 20 answered with 15
        /// right gives 5.
        /// </summary>
        private void UpdateSingleDifficultyData()
        {
            TotalPossibleQuestions = GetTotalQuestionsForSubject(TestManager!.TestSubject);
            TotalCorrectQuestions = TestManager.QuestionsCorrect;
            TotalIncorrectQuestions = TestManager.QuestionsAnswered - TestManager.QuestionsCorrect;

            // Clear multi-difficulty data
            TotalQuestionsAnswered = 0;
            EasyCorrect = EasyIncorrect = 0;
            ModerateCorrect = ModerateIncorrect = 0;
            HardCorrect = HardIncorrect = 0;
            VeryHardCorrect = VeryHardIncorrect = 0;
        }

        /// <summary>
        /// Multi layout copies the manager's per-difficulty counters and zeroes the single-layout
        /// totals so stale values do not linger in bindings.
        /// </summary>
        private void UpdateMultiDifficultyData()
        {
            TotalQuestionsAnswered = TestManager!.QuestionsAnswered;
            EasyCorrect = TestManager.EasyCorrect;
            EasyIncorrect = TestManager.EasyIncorrect;
            ModerateCorrect = TestManager.ModerateCorrect;
            ModerateIncorrect = TestManager.ModerateIncorrect;
            HardCorrect = TestManager.HardCorrect;
            HardIncorrect = TestManager.HardIncorrect;
            VeryHardCorrect = TestManager.VeryHardCorrect;
            VeryHardIncorrect = TestManager.VeryHardIncorrect;

            // Clear single-difficulty data
            TotalPossibleQuestions = 0;
            TotalCorrectQuestions = 0;
            TotalIncorrectQuestions = 0;
        }

        /// <summary>
        /// Same copying as the live multi layout, but the sources are the record's per-difficulty
        /// fields and the visibilities are set here.
        /// </summary>
        private void UpdateFullASTBProgressBarData(CompletedTestData data)
        {
            TotalQuestionsAnswered = data.TotalQuestions;
            EasyCorrect = data.EasyQuestionsCorrect;
            EasyIncorrect = data.EasyQuestionsIncorrect;
            ModerateCorrect = data.ModerateQuestionsCorrect;
            ModerateIncorrect = data.ModerateQuestionsIncorrect;
            HardCorrect = data.HardQuestionsCorrect;
            HardIncorrect = data.HardQuestionsIncorrect;
            VeryHardCorrect = data.VeryHardQuestionsCorrect;
            VeryHardIncorrect = data.VeryHardQuestionsIncorrect;

            // Clear single-difficulty data
            TotalPossibleQuestions = 0;
            TotalCorrectQuestions = 0;
            TotalIncorrectQuestions = 0;

            // Set visibility for full ASTB (always multi-difficulty)
            MultiDifficultyVisibility = Visibility.Visible;
            SingleDifficultyVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Any subject not listed falls back to the enum member's own name.
        /// </summary>
        private string GetSubjectDisplayName(TestSubject subject)
        {
            return subject switch
            {
                TestSubject.MathKnowledgeSkills => "Math Knowledge & Skills",
                TestSubject.ReadingComprehension => "Reading Comprehension",
                TestSubject.MechanicalComprehension => "Mechanical Comprehension",
                TestSubject.AviationNauticalInformation => "Aviation & Nautical Information",
                _ => subject.ToString()
            };
        }

        /// <summary>
        /// Which layout is used depends on whether the subject is in a fixed list of three, so a
        /// subject outside both that list and ReadingComprehension gets the single layout here but
        /// the multi layout on the live path.
        /// </summary>
        private void UpdateProgressBarDataFromCompletedTestData(CompletedTestData data)
        {
            TotalQuestionsAnswered = data.TotalQuestions;

            // Determine subtest type and populate data accordingly
            bool isMultiDifficultySubtest = data.Subject == TestSubject.MathKnowledgeSkills ||
                                          data.Subject == TestSubject.MechanicalComprehension ||
                                          data.Subject == TestSubject.AviationNauticalInformation;

            // TotalQuestionsAnswered is set before this branch, so it holds the record's count on
            // both sides.
            if (isMultiDifficultySubtest)
            {
                // Multi-difficulty subtests (MK, MC, AI)
                EasyCorrect = data.EasyQuestionsCorrect;
                EasyIncorrect = data.EasyQuestionsIncorrect;
                ModerateCorrect = data.ModerateQuestionsCorrect;
                ModerateIncorrect = data.ModerateQuestionsIncorrect;
                HardCorrect = data.HardQuestionsCorrect;
                HardIncorrect = data.HardQuestionsIncorrect;
                VeryHardCorrect = data.VeryHardQuestionsCorrect;
                VeryHardIncorrect = data.VeryHardQuestionsIncorrect;

                // Clear single-difficulty data
                TotalPossibleQuestions = 0;
                TotalCorrectQuestions = 0;
                TotalIncorrectQuestions = 0;

                // Set visibility
                MultiDifficultyVisibility = Visibility.Visible;
                SingleDifficultyVisibility = Visibility.Collapsed;
            }
            else
            {
                // Single-difficulty subtests (RC)
                TotalPossibleQuestions = data.TotalQuestions; // Use actual questions answered
                // Correct and incorrect come straight from the record rather than being derived,
                // and the possible total equals the count taken, so the bar's range ends at the
                // questions answered.
                TotalCorrectQuestions = data.CorrectAnswers;
                TotalIncorrectQuestions = data.IncorrectAnswers;

                // Clear multi-difficulty data
                EasyCorrect = EasyIncorrect = 0;
                ModerateCorrect = ModerateIncorrect = 0;
                HardCorrect = HardIncorrect = 0;
                VeryHardCorrect = VeryHardIncorrect = 0;

                // Set visibility
                MultiDifficultyVisibility = Visibility.Collapsed;
                SingleDifficultyVisibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Zeroes every bound counter and collapses both bar groups, so neither layout shows with
        /// no data.
        /// </summary>
        private void ResetAllProperties()
        {
            TotalQuestionsAnswered = 0;
            EasyCorrect = EasyIncorrect = 0;
            ModerateCorrect = ModerateIncorrect = 0;
            HardCorrect = HardIncorrect = 0;
            VeryHardCorrect = VeryHardIncorrect = 0;
            TotalPossibleQuestions = 0;
            TotalCorrectQuestions = 0;
            TotalIncorrectQuestions = 0;
            MultiDifficultyVisibility = Visibility.Collapsed;
            SingleDifficultyVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Longer titles for the live path; unknown subjects read "Test Synopsis".
        /// </summary>
        private string GetDisplayName(TestSubject subject)
        {
            return subject switch
            {
                TestSubject.MathKnowledgeSkills => "Math Skills Test",
                TestSubject.ReadingComprehension => "Reading Comprehension Test",
                TestSubject.MechanicalComprehension => "Mechanical Comprehension Test",
                TestSubject.AviationNauticalInformation => "Aviation & Nautical Information Test",
                _ => "Test Synopsis"
            };
        }

        /// <summary>
        /// The maximum question count comes from the shared QuestionLoaderService instance.
        /// </summary>
        private int GetTotalQuestionsForSubject(TestSubject subject)
        {
            return QuestionLoaderService.Instance.GetMaxQuestions(subject);
        }

        private int GetTimeLimitForSubject(TestSubject subject)
        {
            // GetTimeLimit returns seconds, and integer division truncates, so 150 seconds becomes
            // 2 minutes and anything under 60 becomes 0.
            return QuestionLoaderService.Instance.GetTimeLimit(subject) / 60; // Convert from seconds to minutes
        }

        /// <summary>
        /// Only ReadingComprehension counts as single difficulty on the live path.
        /// </summary>
        private bool IsTestSingleDifficulty(TestSubject subject)
        {
            return subject == TestSubject.ReadingComprehension;
        }
    }
}
