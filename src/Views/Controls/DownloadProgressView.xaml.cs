/*
 * Mirrors the shared DownloadProgressTracker's current session in a progress bar and status texts.
 * Initialize resets the view, remembers which session was current and subscribes. Each
 * CurrentSession change is marshalled to the UI thread, where ShowSession draws it. Once the
 * session reaches a final status, ShowSession unsubscribes and runs the completion callback if the
 * session completed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using QuadeLia.Services;

namespace QuadeLia.Views.Controls
{
    /// <summary>
    /// Shows the progress of the current download session from DownloadProgressTracker; the
    /// content popups open it while a download runs.
    /// </summary>
    public sealed partial class DownloadProgressView : UserControl
    {
        private readonly DownloadProgressTracker _progressTracker = DownloadProgressTracker.Instance;
        private Action? _onDownloadComplete;
        private DownloadSession? _earlierSession;

        public DownloadProgressView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Starts following the tracker. The callback runs once, when the session completes.
        /// </summary>
        public void Initialize(Action? onDownloadComplete = null)
        {
            _onDownloadComplete = onDownloadComplete;
            // A session that ended before this download started is not shown.
            _earlierSession = _progressTracker.CurrentSession;
            DownloadProgressBar.Value = 0;
            PercentTextBlock.Text = "0%";
            StatusTextBlock.Text = "Downloading content...";
            // Removing the handler before adding it keeps a second Initialize call from
            // subscribing it twice.
            _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
            _progressTracker.PropertyChanged += OnProgressTrackerPropertyChanged;
        }

        private void OnProgressTrackerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DownloadProgressTracker.CurrentSession))
            {
                return;
            }

            // Tracker changes come from the download's thread.
            DispatcherQueue.TryEnqueue(ShowSession);
        }

        private void ShowSession()
        {
            var session = _progressTracker.CurrentSession;
            // Nothing is drawn until the tracker replaces the remembered session, so a finished
            // earlier session cannot trigger the callback at once.
            if (session == null || ReferenceEquals(session, _earlierSession))
            {
                return;
            }

            // Progress is a fraction: 0.456 becomes 46 and is shown as "46%".
            var percent = Math.Round(session.Progress * 100);
            DownloadProgressBar.Value = percent;
            PercentTextBlock.Text = $"{percent:F0}%";
            // The file name shown is that of the first task not yet completed, and it is blank
            // when all tasks are done.
            CurrentFileTextBlock.Text = session.Tasks.FirstOrDefault(t => !t.IsCompleted)?.FileName ?? string.Empty;
            StatusTextBlock.Text = session.Status switch
            {
                DownloadSessionStatus.Validating => "Validating content...",
                DownloadSessionStatus.Completed => "Download complete",
                DownloadSessionStatus.Failed => "Download failed",
                DownloadSessionStatus.Cancelled => "Download canceled",
                _ => "Downloading content..."
            };

            // Any status other than Downloading or Validating ends the following; Failed and
            // Cancelled unsubscribe without calling back.
            if (session.Status != DownloadSessionStatus.Downloading && session.Status != DownloadSessionStatus.Validating)
            {
                _progressTracker.PropertyChanged -= OnProgressTrackerPropertyChanged;
                if (session.Status == DownloadSessionStatus.Completed)
                {
                    var onComplete = _onDownloadComplete;
                    // The callback is cleared before it is invoked, so it can run only once per
                    // Initialize.
                    _onDownloadComplete = null;
                    onComplete?.Invoke();
                }
            }
        }
    }
}
