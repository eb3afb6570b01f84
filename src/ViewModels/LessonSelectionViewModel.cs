/*
 * Loads the lesson list for one chosen subject and exposes it as bindable items carrying
 * completion and lock state. Back navigation and lesson picks go to callbacks the caller supplies.
 * SetSelectedSubject stores the subject and starts LoadLessonsAsync, which fetches titles from the
 * lesson loader, looks up saved completion and entitlement for each lesson, and adds each item on
 * the UI thread. A load counter lets a newer load suppress the visible effects of an older one
 * still running. The dispatcher queue is captured at construction, so UI marshalling depends on
 * the thread that creates the view model.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using QuadeLia.Services;

namespace QuadeLia.ViewModels
{
    public partial class LessonSelectionViewModel : ObservableObject
    {
        private readonly Action onNavigateBack;
        private readonly Action<string, Subject> onLessonSelected;
        private readonly LessonLoaderService lessonLoaderService;
        /// <summary>
        /// Captured in the constructor and null on a thread without a dispatcher queue, in which
        /// case RunOnUiThreadAsync runs actions inline.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue;

        [ObservableProperty]
        private string selectedSubjectTitle = string.Empty;

        [ObservableProperty]
        private int selectedSubjectIndex = -1;

        [ObservableProperty]
        private ObservableCollection<LessonItemViewModel> lessons = new();

        [ObservableProperty]
        private bool isLoading;

        // Incremented for every load so that an older, still running load stops touching Lessons.
        private int loadVersion;

        private readonly string[] navigationBarTextOptions = new string[]
        {
            "Overview",
            "Math Skills",
            "Reading Comprehension",
            "Mechanical Comprehension",
            "Aviation and Nautical Information",
            "Naval Aviation Trait Facet Inventory",
            "Performance Based Measures Battery",
            "BIVR"
        };

        public LessonSelectionViewModel(Action onNavigateBack, Action<string, Subject> onLessonSelected)
        {
            this.onNavigateBack = onNavigateBack;
            this.onLessonSelected = onLessonSelected;
            lessonLoaderService = new LessonLoaderService();
            _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        }

        /// <summary>
        /// async void lets a view call this without awaiting it. Errors in the loading work are
        /// caught inside LoadLessonsAsync.
        /// </summary>
        public async void SetSelectedSubject(int subjectIndex, string subjectTitle)
        {
            SelectedSubjectIndex = subjectIndex;
            SelectedSubjectTitle = subjectTitle;

            // Load lessons with loading state
            await LoadLessonsAsync();
        }

        private async Task LoadLessonsAsync()
        {
            // -1 is the initial index, meaning no subject has been picked yet.
            if (SelectedSubjectIndex < 0)
                return;

            // Taken before any await. A later call raises loadVersion, and the loadId checks in
            // the queued actions then stop this older load from adding items or clearing
            // IsLoading; the Clear above is not checked.
            var loadId = ++loadVersion;

            try
            {
                await RunOnUiThreadAsync(() =>
                {
                    IsLoading = true;
                    Lessons.Clear();
                });

                // The index is cast directly to Subject, so the caller's numbering must match the
                // enum's.
                var subject = (Subject)SelectedSubjectIndex;
                var lightweightLessons = await lessonLoaderService.LoadLessonTitlesAsync(subject);
                // Full access is read once per load; a change during the load is picked up only by
                // RefreshLessonLocks or a new load.
                var hasFullAccess = EntitlementService.Instance.HasFullAccess;

                for (int lessonIndex = 0; lessonIndex < lightweightLessons.Count; lessonIndex++)
                {
                    var lightweightLesson = lightweightLessons[lessonIndex];
                    var savedCompletion = UserProgressService.Instance.LoadSavedCompletionData(lightweightLesson.LessonTitle);
                    // Full access short-circuits the per-lesson check, so every lesson comes out
                    // unlocked.
                    var isLocked = !hasFullAccess && EntitlementService.Instance.IsLessonLocked(lightweightLesson.LessonId);

                    var lessonViewModel = new LessonItemViewModel
                    {
                        LessonId = lightweightLesson.LessonId,
                        LessonTitle = lightweightLesson.LessonTitle,
                        Subject = lightweightLesson.Subject,
                        IsCompleted = savedCompletion,
                        IsLocked = isLocked
                    };

                    // Items are added one at a time, so the list fills as they are built. If a
                    // second subject is chosen mid-loop, loadVersion becomes loadId + 1 and this
                    // loop's remaining items are dropped.
                    await RunOnUiThreadAsync(() => { if (loadId == loadVersion) Lessons.Add(lessonViewModel); });
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Only the newest load clears IsLoading, because the newer load has set it and
                // still owns it.
                await RunOnUiThreadAsync(() => { if (loadId == loadVersion) IsLoading = false; });
            }
        }

        [RelayCommand]
        private void Back()
        {
            onNavigateBack?.Invoke();
        }

        [RelayCommand]
        private void ShowReport()
        {
        }

        /// <summary>
        /// The lesson is used without a null check, so a null parameter throws here.
        /// </summary>
        [RelayCommand]
        private void SelectLesson(LessonItemViewModel lesson)
        {
            // Pass title and subject to parent
            onLessonSelected?.Invoke(lesson.LessonTitle, lesson.Subject);
        }

        // Call this method to mark a lesson as completed
        public void MarkLessonCompleted(string lessonTitle, Subject subject)
        {
            // Matches on exact title only, and only the first match is updated.
            try
            {
                // Find the specific lesson in the collection
                var lesson = System.Linq.Enumerable.FirstOrDefault(Lessons, l => l.LessonTitle == lessonTitle);
                if (lesson != null)
                {
                    // Update the IsCompleted state
                    lesson.IsCompleted = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the same lock rule as the load to the items already listed, without reloading
        /// them.
        /// </summary>
        public void RefreshLessonLocks()
        {
            var hasFullAccess = EntitlementService.Instance.HasFullAccess;
            foreach (var lesson in Lessons)
            {
                // HasFullAccess = unlocks ALL lessons (payment)
                lesson.IsLocked = !hasFullAccess && EntitlementService.Instance.IsLessonLocked(lesson.LessonId);
            }
        }

        /// <summary>
        /// Runs the action at once when already on the UI thread or when there is no queue.
        /// Otherwise it queues the action and returns a task that completes, or faults with the
        /// action's exception, when the queue runs it.
        /// </summary>
        private Task RunOnUiThreadAsync(Action action)
        {
            if (action == null)
            {
                return Task.CompletedTask;
            }

            if (_dispatcherQueue == null || _dispatcherQueue.HasThreadAccess)
            {
                action();
                return Task.CompletedTask;
            }

            var completionSource = new TaskCompletionSource<bool>();
            var enqueued = _dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    action();
                    completionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            });

            // If the queue refuses the item, the action runs inline on the calling thread instead.
            if (!enqueued)
            {
                action();
                return Task.CompletedTask;
            }

            return completionSource.Task;
        }
    }
}
