/*
 * Loads per-subject lesson completion counts from LessonCounterService and turns them into eight
 * syllabus cells, each with a title, colour, icon, total count and completed count. The
 * constructor starts loading without awaiting it. The reload command repeats the load, and so does
 * marking a lesson complete; each run builds a fresh collection and swaps it in whole. Property
 * updates go through RunOnUiThreadAsync, which uses the dispatcher queue captured at construction.
 * Create this view model on the UI thread so that updates made after an await are marshalled back.
 * IsLoading is true from the start of each load until its finally block runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuadeLia.Models;
using QuadeLia.Services;
using Microsoft.UI.Dispatching;

namespace QuadeLia.ViewModels
{
    public partial class SyllabusViewModel : ObservableObject
    {
        private readonly Action<int> onLessonSelected;
        private readonly LessonCounterService _lessonCounterService;
        /// <summary>
        /// This is null when the constructing thread has no dispatcher queue. RunOnUiThreadAsync
        /// then runs actions inline on whatever thread calls it.
        /// </summary>
        private readonly DispatcherQueue? _dispatcherQueue;

        [ObservableProperty]
        private ObservableCollection<SyllabusCellOption> syllabusCellOptions;

        [ObservableProperty]
        private bool isLoading;

        public SyllabusViewModel(Action<int> onLessonSelected)
        {
            this.onLessonSelected = onLessonSelected;
            _lessonCounterService = new LessonCounterService();
            _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

            // Starts empty so bindings have a non-null collection before the first load finishes.
            SyllabusCellOptions = new ObservableCollection<SyllabusCellOption>();

            // The task is discarded, and the method catches its own exceptions, so failures never
            // surface here. The constructor returns before any data arrives.
            _ = InitializeSyllabusOptionsAsync();
        }

        private async Task InitializeSyllabusOptionsAsync()
        {
            try
            {
                await RunOnUiThreadAsync(() =>
                {
                    IsLoading = true;
                });

                // If the result is null or a subject is missing, GetCompletionDataOrDefault falls
                // back to zero counts.
                var allCompletionData = await _lessonCounterService.LoadAllCompletionDataAsync();

                // The helper's return type names the tuple elements (completedLessons,
                // totalLessons), while the dictionary values are unnamed. So the first stored item
                // is read as completed and the second as total.
                var overviewData = GetCompletionDataOrDefault(allCompletionData, Subject.Overview);
                var mathSkillsData = GetCompletionDataOrDefault(allCompletionData, Subject.MathSkills);
                var readingComprehensionData = GetCompletionDataOrDefault(allCompletionData, Subject.ReadingComprehension);
                var mechanicalComprehensionData = GetCompletionDataOrDefault(allCompletionData, Subject.MechanicalComprehension);
                var aviationNauticalData = GetCompletionDataOrDefault(allCompletionData, Subject.AviationAndNauticalInformation);
                var naftiData = GetCompletionDataOrDefault(allCompletionData, Subject.NAFTI);
                var pbmData = GetCompletionDataOrDefault(allCompletionData, Subject.PerformanceBasedMeasuresBattery);
                var bivrData = GetCompletionDataOrDefault(allCompletionData, Subject.BIRV);

                var options = new ObservableCollection<SyllabusCellOption>
                {
                    new(
                        "Overview",
                        Windows.UI.Color.FromArgb(255, 229, 229, 229),
                        "ms-appx:///Assets/Cell Icons/OverviewIcon.png",
                        overviewData.totalLessons,
                        overviewData.completedLessons
                    ),
                    new(
                        "Math Skills",
                        Windows.UI.Color.FromArgb(255, 77, 166, 255),
                        "ms-appx:///Assets/Cell Icons/MathSkillsIcon.png",
                        mathSkillsData.totalLessons,
                        mathSkillsData.completedLessons
                    ),
                    new(
                        "Reading Comprehension",
                        Windows.UI.Color.FromArgb(255, 255, 204, 0),
                        "ms-appx:///Assets/Cell Icons/BookIconWithRectangle.png",
                        readingComprehensionData.totalLessons,
                        readingComprehensionData.completedLessons
                    ),
                    new(
                        "Mechanical Comprehension",
                        Windows.UI.Color.FromArgb(255, 229, 229, 229),
                        "ms-appx:///Assets/Cell Icons/MechanicalIcon.png",
                        mechanicalComprehensionData.totalLessons,
                        mechanicalComprehensionData.completedLessons
                    ),
                    new(
                        "Aviation and Nautical Information",
                        Windows.UI.Color.FromArgb(255, 77, 166, 255),
                        "ms-appx:///Assets/Cell Icons/AviationAndNauticalInformationIcon.png",
                        aviationNauticalData.totalLessons,
                        aviationNauticalData.completedLessons
                    ),
                    new(
                        "Naval Aviation Trait Facet Inventory",
                        Windows.UI.Color.FromArgb(255, 255, 204, 0),
                        "ms-appx:///Assets/Cell Icons/NAFTIIcon.png",
                        naftiData.totalLessons,
                        naftiData.completedLessons
                    ),
                    new(
                        "Performance Based Measures Battery",
                        Windows.UI.Color.FromArgb(255, 229, 229, 229),
                        "ms-appx:///Assets/Cell Icons/JoystickIcon.png",
                        pbmData.totalLessons,
                        pbmData.completedLessons
                    ),
                    new(
                        "Biographical Inventory & Response Validation",
                        Windows.UI.Color.FromArgb(255, 77, 166, 255),
                        "ms-appx:///Assets/Cell Icons/BIVRIcon.png",
                        bivrData.totalLessons,
                        bivrData.completedLessons
                    )
                };

                // Assigning a new collection instead of changing items makes the generated setter
                // raise PropertyChanged, so bound lists redraw.
                await RunOnUiThreadAsync(() =>
                {
                    SyllabusCellOptions = options;
                });

                // Diagnostic output only. For example, a subject with no entry in the loaded data
                // shows as 0/0 and gets logged here.
                foreach (var option in SyllabusCellOptions)
                {
                    if (option.NumberOfTotalLessons == 0)
                        System.Diagnostics.Debug.WriteLine($"STARTUP: {option.Title} - {option.NumberOfLessonsComplete}/{option.NumberOfTotalLessons} (NO LESSONS DATA!)");
                }
            }
            catch (Exception ex)
            {
                _ = ex;
                // Any failure while loading or building the cells replaces them with an empty
                // collection; the exception itself is discarded.
                await RunOnUiThreadAsync(() =>
                {
                    SyllabusCellOptions = new ObservableCollection<SyllabusCellOption>();
                });
            }
            finally
            {
                // Runs on both the success and the failure path, so the loading indicator is
                // cleared either way.
                await RunOnUiThreadAsync(() =>
                {
                    IsLoading = false;
                });
            }
        }

        /// <summary>
        /// Runs the action on the UI thread and returns a task that completes once it has run. With
        /// no queue, or when already on the UI thread, the action runs inline. Otherwise it is
        /// queued, and a TaskCompletionSource completes from inside the queued delegate, passing
        /// any exception to the awaiting caller.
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

            bool enqueued = _dispatcherQueue.TryEnqueue(() =>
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

            // When TryEnqueue reports the work was not queued, the action runs inline on the
            // current thread instead.
            if (!enqueued)
            {
                action();
                return Task.CompletedTask;
            }

            return completionSource.Task;
        }

        /// <summary>
        /// Returns the stored pair, or (0, 0) if none. For example, a null dictionary gives (0, 0)
        /// for every subject, so all eight cells show 0 of 0.
        /// </summary>
        private static (int completedLessons, int totalLessons) GetCompletionDataOrDefault(Dictionary<Subject, (int, int)>? allCompletionData, Subject subject)
        {
            if (allCompletionData != null && allCompletionData.TryGetValue(subject, out var data))
            {
                    return data;
            }
            return (0, 0);
        }

        /// <summary>
        /// The toolkit generates ReloadCellOptionsCommand from this method. It reruns the full
        /// load, including the IsLoading toggle.
        /// </summary>
        [RelayCommand]
        public async Task ReloadCellOptionsAsync()
        {
            await InitializeSyllabusOptionsAsync();
        }

    [RelayCommand]
    private void SelectLesson(int index)
    {
        onLessonSelected?.Invoke(index);
    }

        /// <summary>
        /// Saves the completion first, then reloads every cell so the counts include it. An
        /// exception from the save propagates to the caller and skips the reload.
        /// </summary>
        public async Task MarkLessonCompletedAsync(string lessonTitle, Subject subject)
        {
            await _lessonCounterService.MarkLessonCompletedAsync(lessonTitle, subject);
            await ReloadCellOptionsAsync();
        }

        /// <summary>
        /// The integer is cast straight to Subject, so the index must match the enum's numeric
        /// values; nothing checks that the value is defined.
        /// </summary>
        public async Task<double> GetSubjectProgressAsync(int subjectIndex)
        {
            var subject = (Subject)subjectIndex;
            return await _lessonCounterService.GetSubjectProgressPercentageAsync(subject);
        }

        /// <summary>
        /// Delegates to the service; this view model's cell data plays no part in the figure.
        /// </summary>
        public async Task<double> GetOverallProgressAsync()
        {
            return await _lessonCounterService.GetOverallProgressPercentageAsync();
        }
    }
}
