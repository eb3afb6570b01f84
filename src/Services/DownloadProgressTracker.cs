using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuadeLia.Services
{
    public enum DownloadSessionStatus
    {
        Downloading,
        Validating,
        Completed,
        Failed,
        Cancelled
    }

    /// <summary>
    /// One content download: its version, status, failure text and the phase tasks that
    /// CloudContentManager registers and advances.
    /// </summary>
    public sealed class DownloadSession
    {
        public string VersionId { get; init; } = string.Empty;
        public int TotalFiles { get; init; }
        public DownloadSessionStatus Status { get; internal set; } = DownloadSessionStatus.Downloading;
        public string ErrorMessage { get; internal set; } = string.Empty;
        public List<DownloadTask> Tasks { get; } = new();

        public double Progress
        {
            get
            {
                var total = Tasks.Sum(t => t.TotalBytes);
                return total > 0 ? (double)Tasks.Sum(t => t.CompletedBytes) / total : 0;
            }
        }
    }

    /// <summary>
    /// The download session that the content popups and their progress view read. Every change
    /// raises PropertyChanged for CurrentSession, which is the one property the popups watch.
    /// </summary>
    public sealed class DownloadProgressTracker : ObservableObject
    {
        private static readonly Lazy<DownloadProgressTracker> LazyInstance = new(() => new DownloadProgressTracker());
        private readonly object _gate = new();
        private DownloadSession? _currentSession;

        private DownloadProgressTracker()
        {
        }

        public static DownloadProgressTracker Instance => LazyInstance.Value;

        public DownloadSession? CurrentSession => _currentSession;

        public bool IsDownloadActive
        {
            get
            {
                var session = _currentSession;
                return session != null
                    && (session.Status == DownloadSessionStatus.Downloading || session.Status == DownloadSessionStatus.Validating);
            }
        }

        public void StartSession(string versionId, int totalFiles)
        {
            lock (_gate)
            {
                _currentSession = new DownloadSession { VersionId = versionId ?? string.Empty, TotalFiles = totalFiles };
            }

            RaiseSessionChanged();
        }

        public void AddDownloadTask(string taskId, string fileName, long totalBytes)
        {
            lock (_gate)
            {
                _currentSession?.Tasks.Add(new DownloadTask
                {
                    TaskId = taskId,
                    FileName = fileName,
                    TotalBytes = totalBytes,
                    StartTime = DateTime.UtcNow
                });
            }

            RaiseSessionChanged();
        }

        public void UpdateTaskProgress(string? taskId, long completedBytes)
        {
            lock (_gate)
            {
                var task = FindTask(taskId);
                if (task == null)
                {
                    return;
                }

                task.CompletedBytes = Math.Clamp(completedBytes, 0, task.TotalBytes);
            }

            RaiseSessionChanged();
        }

        public void CompleteTask(string? taskId)
        {
            lock (_gate)
            {
                var task = FindTask(taskId);
                if (task == null)
                {
                    return;
                }

                task.CompletedBytes = task.TotalBytes;
                task.IsCompleted = true;
                task.CompletionTime = DateTime.UtcNow;
            }

            RaiseSessionChanged();
        }

        public void UpdateSessionStatus(DownloadSessionStatus status)
        {
            SetStatus(status, null);
        }

        public void CompleteSession()
        {
            lock (_gate)
            {
                foreach (var task in _currentSession?.Tasks ?? new List<DownloadTask>())
                {
                    task.CompletedBytes = task.TotalBytes;
                    task.IsCompleted = true;
                }
            }

            SetStatus(DownloadSessionStatus.Completed, null);
        }

        public void FailSession(string errorMessage)
        {
            SetStatus(DownloadSessionStatus.Failed, errorMessage ?? string.Empty);
        }

        public void CancelSession()
        {
            SetStatus(DownloadSessionStatus.Cancelled, null);
        }

        private void SetStatus(DownloadSessionStatus status, string? errorMessage)
        {
            lock (_gate)
            {
                if (_currentSession == null)
                {
                    return;
                }

                _currentSession.Status = status;
                if (errorMessage != null)
                {
                    _currentSession.ErrorMessage = errorMessage;
                }
            }

            RaiseSessionChanged();
        }

        private DownloadTask? FindTask(string? taskId)
        {
            return _currentSession?.Tasks.FirstOrDefault(t => t.TaskId == taskId);
        }

        private void RaiseSessionChanged()
        {
            OnPropertyChanged(nameof(CurrentSession));
            OnPropertyChanged(nameof(IsDownloadActive));
        }
    }
}
