/*
 * Holds one lesson entry's observable state and derives two badge flags from its lock and
 * completion flags, re-announcing them whenever either source flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QuadeLia.Services;

namespace QuadeLia.ViewModels;

public partial class LessonItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string lessonId = string.Empty;

    [ObservableProperty]
    private string lessonTitle = string.Empty;

    [ObservableProperty]
    private Subject subject;

    [ObservableProperty]
    private bool isCompleted;

    [ObservableProperty]
    private bool isLocked;

    /// <summary>
    /// Locked hides the completion badge, e.g. IsLocked true and IsCompleted true gives false.
    /// </summary>
    public bool ShowCompletionBadge => !IsLocked && IsCompleted;

    public bool ShowLockBadge => IsLocked;

    partial void OnIsCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCompletionBadge));
    }

    partial void OnIsLockedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCompletionBadge));
        OnPropertyChanged(nameof(ShowLockBadge));
    }
}
