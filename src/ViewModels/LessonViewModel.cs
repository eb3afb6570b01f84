/*
 * Drives one lesson screen. SetLesson stores the title and subject, then starts an unawaited load
 * through the shared cloud loader. That load fills the lesson text, review questions and
 * abbreviated title, or shows a message when loading fails. Completion is read from and written to
 * the user progress singleton, keyed by lesson title. The static diagnostic methods load fixed
 * lessons and subjects through the same loader.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeLia.ViewModels;

public partial class LessonViewModel : ObservableObject
{
    /// <summary>
    /// Supplied by the creator and run by the Back command; when it is null, Back does nothing.
    /// </summary>
    private readonly Action onNavigateBack;
    private readonly CloudLessonLoaderService lessonContentService;

    [ObservableProperty]
    private string lessonTitle = string.Empty;

    [ObservableProperty]
    private Subject subject;

    [ObservableProperty]
    private string subjectDisplayName = string.Empty;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private string lessonContent = string.Empty;

    [ObservableProperty]
    private string processedLessonText = string.Empty;

    [ObservableProperty]
    private List<ReviewQuestion> reviewQuestions = [];

    [ObservableProperty]
    private bool hasReviewQuestions;

    [ObservableProperty]
    private string abbreviatedLessonTitle = string.Empty;

    [ObservableProperty]
    private bool isLessonCompleted;

    public LessonViewModel(Action onNavigateBack)
    {
        this.onNavigateBack = onNavigateBack;
        // Taken from the shared singleton, so every instance of this view model loads through the
        // same service.
        this.lessonContentService = CloudLessonLoaderService.Instance;
    }

    /// <summary>
    /// Title and subject are set before the load starts because LoadLessonContentAsync reads them.
    /// The load is not awaited, so this method can return before the content arrives.
    /// </summary>
    public void SetLesson(string lessonTitle, Subject subject)
    {
        LessonTitle = lessonTitle;
        Subject = subject;
        SubjectDisplayName = GetSubjectDisplayName(subject);
        
        // Load lesson content asynchronously
        _ = LoadLessonContentAsync();
    }

    private async Task LoadLessonContentAsync()
    {
        // Set before the first await so the view can show a loading state; the finally block
        // clears it on every path.
        IsLoading = true;
        
        try
        {

            var lessonContent = await lessonContentService.LoadLessonAsync(LessonTitle, Subject);
            // A null result means the loader found no lesson, and the view then shows a message in
            // place of the content.
            if (lessonContent != null)
            {
                LessonContent = lessonContent.LessonText;
                ProcessedLessonText = lessonContent.LessonText;
                // A missing question list becomes an empty list, so Count is safe and
                // HasReviewQuestions ends up false.
                ReviewQuestions = lessonContent.ReviewQuestions ?? [];
                HasReviewQuestions = ReviewQuestions.Count > 0;
                // Falls back to the full title when the content has no abbreviation. Completion is
                // then looked up only on this success path.
                AbbreviatedLessonTitle = lessonContent.AbreviatedLessonTitle ?? LessonTitle;
                
                // Check if lesson is completed
                IsLessonCompleted = CheckLessonCompletion();

            }
            else
            {
                LessonContent = $"Unable to load lesson content for '{LessonTitle}'.\n\nPlease check that the lesson file exists and is properly formatted.";
                ProcessedLessonText = LessonContent;
                ReviewQuestions = [];
                HasReviewQuestions = false;
            }
        }
        catch (Exception ex)
        {
            // The task is discarded by SetLesson, so any exception, including one from the loader,
            // is turned into display text here rather than rethrown.
            LessonContent = $"Error loading lesson: {ex.Message}";
            ProcessedLessonText = LessonContent;
            ReviewQuestions = [];
            HasReviewQuestions = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private string GetSubjectDisplayName(Subject subject)
    {
        // Each listed subject maps to a fixed label, and any other value shows as Unknown Subject.
        return subject switch
        {
            Subject.Overview => "Overview",
            Subject.MathSkills => "Math Skills",
            Subject.ReadingComprehension => "Reading Comprehension",
            Subject.MechanicalComprehension => "Mechanical Comprehension",
            Subject.AviationAndNauticalInformation => "Aviation & Nautical",
            Subject.NAFTI => "NAFTI",
            Subject.PerformanceBasedMeasuresBattery => "PBM",
            Subject.BIRV => "BIRV",
            _ => "Unknown Subject"
        };
    }

    [RelayCommand]
    private void Back()
    {
        onNavigateBack?.Invoke();
    }

    [RelayCommand]
    private async Task MarkCompleted()
    {
        // IsLessonCompleted is set only after the save call returns. SaveLessonCompletionAsync
        // catches its own errors, so the flag is set even when saving throws.
        try
        {
            // Save completion to UserProgressService
            await SaveLessonCompletionAsync(isCompleted: true);

            // Update UI
            IsLessonCompleted = true;
        }
        catch (Exception)
        {
        }
    }

    private bool CheckLessonCompletion()
    {
        try
        {
            // The lookup uses the lesson title alone, and any exception is read as not completed.
            return UserProgressService.Instance.LoadSavedCompletionData(LessonTitle);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task SaveLessonCompletionAsync(bool isCompleted)
    {
        try
        {
            // True records completion together with the subject, while false clears it by title
            // only.
            if (isCompleted)
            {
                UserProgressService.Instance.SaveCompletionData(LessonTitle, Subject, true);
            }
            else
            {
                // Mark as incomplete
                UserProgressService.Instance.MarkLessonIncomplete(LessonTitle);
            }
            
            await Task.CompletedTask; // Make it properly async
        }
        catch (Exception)
        {
            // Continue execution even if saving fails - don't block the user experience
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// DisplayTitle is a computed property, so it needs an explicit change notification whenever
    /// either title it reads changes.
    /// </summary>
    partial void OnLessonTitleChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
    }

    partial void OnAbbreviatedLessonTitleChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
    }

    // Property that returns abbreviated title if available, otherwise full title
    public string DisplayTitle => string.IsNullOrEmpty(AbbreviatedLessonTitle) ? LessonTitle : AbbreviatedLessonTitle;

    /// <summary>
    /// Diagnostic method to test lesson loading for debugging folder structure and file paths
    /// </summary>
    public static async Task<bool> TestLessonLoadingAsync()
    {
        try
        {

            // Test a few known lessons
            var testCases = new[]
            {
                (Subject.Overview, "Introduction"),
                (Subject.MathSkills, "Basic Operations"), 
                (Subject.MathSkills, "Negative Numbers and Absolute Values"),
                (Subject.AviationAndNauticalInformation, "Aviation And Nautical Information Overview"),
                (Subject.MechanicalComprehension, "Forces")
            };
            
            // Uses the same singleton loader as the screen, so the results reflect the paths the
            // app itself uses.
            var contentService = CloudLessonLoaderService.Instance;
            int successCount = 0;
            
            foreach (var (subject, title) in testCases)
            {
                var lesson = await contentService.LoadLessonAsync(title, subject);
                if (lesson != null)
                {
                    successCount++;
                }
            }
            
            // Returns true only when every listed lesson loads non-null, e.g. four of five found
            // gives 4 == 5, which is false. Any exception also gives false.
            return successCount == testCases.Length;
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Quick diagnostic to check overall lesson loading health
    /// </summary>
    public static async Task RunDiagnosticsAsync()
    {
        // Runs the bulk-loading check first and then the per-lesson check, awaiting each in turn.
        await TestIOSStyleLoadingAsync();
        await TestLessonLoadingAsync();
    }

    /// <summary>
    /// Tests bulk and individual lesson loading through CloudLessonLoaderService
    /// </summary>
    public static async Task TestIOSStyleLoadingAsync()
    {
        try
        {
            // Loads the math lesson list, one lesson by title, and two more subject lists, and
            // swallows any exception.
            var contentService = CloudLessonLoaderService.Instance;
            
            // Test 1: Bulk loading
            var mathLessons = await contentService.LoadLessonsForSubjectAsync(Subject.MathSkills);
            
            foreach (var lesson in mathLessons.Take(5))
            {
            }
            
            var totalLessons = mathLessons.Count;
            
            // Test 2: Individual lesson loading
            var testLesson = await contentService.LoadLessonAsync("Negative Numbers and Absolute Values", Subject.MathSkills);
            
            // Test 3: Multiple subjects
            var subjectTests = new[] { Subject.Overview, Subject.AviationAndNauticalInformation };
            foreach (var subject in subjectTests)
            {
                var lessons = await contentService.LoadLessonsForSubjectAsync(subject);
                var count = lessons.Count;
            }
        }
        catch (Exception)
        {
        }
    }
}
