/*
 * Holds one lesson's review questions and steps through them one at a time, exposing the current
 * question, its position and the navigation state for binding. SetLessonReview loads the data and
 * restarts at the first question. The next and previous commands move the index, then raise change
 * events for each derived property and re-query both commands. Answer checking maps a zero-based
 * answer position to an answer ID and compares it with the question's stored correct answer.
 * CompleteReviewAsync flags the review as done and records completion through the user progress
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using QuadeLia.Services;

namespace QuadeLia.ViewModels
{
    /// <summary>
    /// A front and back text pair. Both sides start empty, but the constructor overwrites them with
    /// whatever it receives, null included.
    /// </summary>
    public class FlashcardItem
    {
        public string Front { get; set; } = string.Empty;
        public string Back { get; set; } = string.Empty;

        public FlashcardItem(string front, string back)
        {
            Front = front;
            Back = back;
        }
    }

    public partial class LessonReviewViewModel : ObservableObject
    {
        private readonly Action onNavigateBack;
        /// <summary>
        /// Answer IDs by position: index 0 maps to answerA and index 3 to answerD, so at most four
        /// answers can be checked.
        /// </summary>
        private static readonly string[] SupportedAnswerIds = ["answerA", "answerB", "answerC", "answerD"];

        [ObservableProperty]
        private string lessonTitle = string.Empty;

        [ObservableProperty]
        private Subject subject;

        [ObservableProperty]
        private string subjectDisplayName = string.Empty;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private List<ReviewQuestion> reviewQuestions = new List<ReviewQuestion>();

        [ObservableProperty]
        private bool hasReviewQuestions;

        [ObservableProperty]
        private int currentQuestionIndex;

        [ObservableProperty]
        private bool isReviewCompleted;

        [ObservableProperty]
        private string reviewTitle = "Review Questions";

        // Computed properties for UI binding
        public ReviewQuestion CurrentQuestion
        {
            get
            {
                // Returns null instead of throwing when the list is empty or the index is out of
                // range, so bindings see no question rather than an exception.
                if (ReviewQuestions?.Count > 0 && CurrentQuestionIndex >= 0 && CurrentQuestionIndex < ReviewQuestions.Count)
                {
                    return ReviewQuestions[CurrentQuestionIndex];
                }
                return null;
            }
        }

        public string DisplayTitle
        {
            get
            {
                // ReviewTitle is used only when no lesson title is set; a title of "Algebra" gives
                // "Algebra - Review".
                if (!string.IsNullOrEmpty(LessonTitle))
                {
                    return $"{LessonTitle} - Review";
                }
                return ReviewTitle;
            }
        }

        /// <summary>
        /// With an empty list Count - 1 is -1, so this is false at index 0; with 3 questions it is
        /// true only at indexes 0 and 1.
        /// </summary>
        public bool HasNextQuestion => CurrentQuestionIndex < ReviewQuestions.Count - 1;
        public bool HasPreviousQuestion => CurrentQuestionIndex > 0;

        public string QuestionNumberDisplay => $"Question {CurrentQuestionIndex + 1} of {ReviewQuestions.Count}";

        public string ProgressText
        {
            get
            {
                // An empty review shows "0/0"; otherwise the position is one-based, so index 2 of
                // 5 questions gives "3/5".
                if (!HasReviewQuestions)
                    return "0/0";

                return $"{CurrentQuestionIndex + 1}/{ReviewQuestions.Count}";
            }
        }

        public bool IsCurrentAnswerCorrect(int answerIndex)
        {
            var currentQuestion = CurrentQuestion;
            if (currentQuestion != null)
            {
                // A missing Answers list counts as zero answers, which IsCorrectAnswerIndex always
                // rejects.
                return IsCorrectAnswerIndex(currentQuestion.CorrectAnswer, answerIndex, currentQuestion.Answers?.Count ?? 0);
            }
            return false;
        }

        /// <summary>
        /// True only when the question has 2 to 4 answers, the index falls within both the answer
        /// count and the ID table, and the trimmed correct answer equals that index's ID ignoring
        /// case. For example, " AnswerC " with index 2 and 4 answers matches answerC, while index 3
        /// with 3 answers is rejected. A null correct answer never matches, because the ID it is
        /// compared with is never null.
        /// </summary>
        internal static bool IsCorrectAnswerIndex(string correctAnswer, int answerIndex, int answerCount)
        {
            if (answerCount < 2 || answerCount > SupportedAnswerIds.Length || answerIndex < 0 || answerIndex >= answerCount ||
                answerIndex >= SupportedAnswerIds.Length)
            {
                return false;
            }

            return string.Equals(correctAnswer?.Trim(), SupportedAnswerIds[answerIndex], StringComparison.OrdinalIgnoreCase);
        }

        public LessonReviewViewModel(Action onNavigateBack)
        {
            this.onNavigateBack = onNavigateBack;
            // Next and previous carry CanExecute predicates, so they must be re-queried with
            // NotifyCanExecuteChanged whenever the index or the list changes.
            BackCommand = new RelayCommand(ExecuteBack);
            NextQuestionCommand = new RelayCommand(ExecuteNextQuestion, CanExecuteNextQuestion);
            PreviousQuestionCommand = new RelayCommand(ExecutePreviousQuestion, CanExecutePreviousQuestion);
        }

        /// <summary>
        /// Replaces the whole review state: a null list becomes an empty one, the index restarts at
        /// 0 and completion is cleared.
        /// </summary>
        public void SetLessonReview(string lessonTitle, Subject subject, List<ReviewQuestion> reviewQuestions)
        {
            LessonTitle = lessonTitle;
            Subject = subject;
            SubjectDisplayName = GetSubjectDisplayName(subject);
            ReviewQuestions = reviewQuestions ?? new List<ReviewQuestion>();
            HasReviewQuestions = ReviewQuestions.Count > 0;
            CurrentQuestionIndex = 0;
            IsReviewCompleted = false;

            // Update properties
            OnPropertyChanged(nameof(DisplayTitle));
            // These computed getters have no field of their own, so nothing raises their change
            // events automatically; each one that depends on the list or the index is raised by
            // hand.
            OnPropertyChanged(nameof(CurrentQuestion));
            OnPropertyChanged(nameof(QuestionNumberDisplay));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(HasNextQuestion));
            OnPropertyChanged(nameof(HasPreviousQuestion));

            // Update commands
            NextQuestionCommand.NotifyCanExecuteChanged();
            PreviousQuestionCommand.NotifyCanExecuteChanged();
        }

        public RelayCommand BackCommand { get; private set; }
        public RelayCommand NextQuestionCommand { get; private set; }
        public RelayCommand PreviousQuestionCommand { get; private set; }

        private void ExecuteBack()
        {
            onNavigateBack?.Invoke();
        }

        private void ExecuteNextQuestion()
        {
            // The guard is checked again, so a direct call on the last question does nothing
            // instead of moving past the end.
            if (CanExecuteNextQuestion())
            {
                CurrentQuestionIndex++;
                UpdateQuestionProperties();
            }
        }

        private bool CanExecuteNextQuestion()
        {
            return HasNextQuestion;
        }

        private void ExecutePreviousQuestion()
        {
            if (CanExecutePreviousQuestion())
            {
                CurrentQuestionIndex--;
                UpdateQuestionProperties();
            }
        }

        private bool CanExecutePreviousQuestion()
        {
            return HasPreviousQuestion;
        }

        /// <summary>
        /// Shared by both navigation methods. Changing CurrentQuestionIndex notifies only that
        /// property, so without this call the view would keep the old question and stale button
        /// states.
        /// </summary>
        private void UpdateQuestionProperties()
        {
            OnPropertyChanged(nameof(CurrentQuestion));
            OnPropertyChanged(nameof(QuestionNumberDisplay));
            OnPropertyChanged(nameof(ProgressText));
            OnPropertyChanged(nameof(HasNextQuestion));
            OnPropertyChanged(nameof(HasPreviousQuestion));

            // Update commands
            NextQuestionCommand.NotifyCanExecuteChanged();
            PreviousQuestionCommand.NotifyCanExecuteChanged();
        }

        // Call this when the review is completed
        public async Task CompleteReviewAsync()
        {
            try
            {
                // Set before saving, so the review stays marked completed even if the save throws
                // and the exception is caught below.
                IsReviewCompleted = true;
                await SaveLessonCompletionAsync(true);
            }
            catch (Exception)
            {
                // Error completing review
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. Exceptions from the progress
        /// service are caught here, so the caller's catch receives none from this call.
        /// </summary>
        private Task SaveLessonCompletionAsync(bool isCompleted)
        {
            try
            {
                if (isCompleted)
                {
                    // Records the lesson under its title and subject. CompleteReviewAsync always
                    // passes true, so the else branch is not reached from there.
                    Services.UserProgressService.Instance.SaveCompletionData(LessonTitle, Subject, true);
                }
                else
                {
                    Services.UserProgressService.Instance.MarkLessonIncomplete(LessonTitle);
                }

                return Task.CompletedTask;
            }
            catch (Exception)
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Known subjects map to readable names; any other value falls back to the enum's own name
        /// through ToString.
        /// </summary>
        private static string GetSubjectDisplayName(Subject subject) => subject switch
        {
            Subject.Overview                     => "Overview",
            Subject.MathSkills                   => "Math Skills",
            Subject.ReadingComprehension         => "Reading Comprehension",
            Subject.MechanicalComprehension      => "Mechanical Comprehension",
            Subject.AviationAndNauticalInformation => "Aviation & Nautical Information",
            Subject.NAFTI                        => "NAFTI",
            Subject.PerformanceBasedMeasuresBattery => "Performance Based Measures Battery",
            Subject.BIRV                         => "BIRV",
            _                                    => subject.ToString()
        };
    }
}
