/*
 * Turns each report into one pending-submission record before deciding anything, then either
 * queues it when offline or sends it under a 30-second timeout and maps the result to an outcome.
 * The flush sends queued records back through the same SendAsync path, so a report delivered late
 * reaches FeedbackManager with the same fields as a live one. The only state shared between
 * submits and flushes is the interlocked flag that keeps two flushes from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuadeLia.Models;
using QuadeLia.Services;

namespace QuadeLia.Views;

/// <summary>
/// Sends a report-sheet report through FeedbackManager. Offline, the report is kept in the local
/// pending queue, which App flushes at start and whenever the network comes back.
/// </summary>
public static class ReportSheetSubmissionCoordinator
{
    /// <summary>
    /// How long the sheet waits for the gateway before it shows the failure state.
    /// </summary>
    private static readonly TimeSpan SubmitTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// An int rather than a bool so Interlocked can swap it: 0 means idle, 1 means a flush is
    /// running.
    /// </summary>
    private static int _isFlushing;

    /// <summary>
    /// Reads whether the network is up; the sheet queues instead of sending when it is not.
    /// </summary>
    internal static Func<bool> IsNetworkAvailable { get; set; } = () =>
    {
        // The status is refreshed before each read. Because this is a settable property, the check
        // can be swapped out without changing SubmitAsync or the flush.
        NetworkConditionMonitor.Instance.RefreshNetworkStatus();
        return NetworkConditionMonitor.Instance.IsNetworkAvailable;
    };

    public static async Task<ReportSheetSubmitOutcome> SubmitAsync(
        ReportSheetRequest request,
        FeedbackManager.IssueCategory category,
        string description,
        string feedbackId)
    {
        // Building the record first fixes the FeedbackId before either path runs; a blank id
        // becomes a new GUID here, so the queued copy and a live send carry the same id.
        var pending = ToPending(request, category, description, feedbackId);

        if (!IsNetworkAvailable())
        {
            // A failed write to the local store is reported as Failed, not QueuedOffline, because
            // nothing is waiting to be sent.
            return ReportSheetLocalStore.QueuePending(pending)
                ? ReportSheetSubmitOutcome.QueuedOffline
                : ReportSheetSubmitOutcome.Failed;
        }

        // The source cancels itself after 30 seconds and is disposed when the method returns.
        using var cts = new CancellationTokenSource(SubmitTimeout);
        try
        {
            // SendAsync returns false for a gateway refusal and for an unknown surface; both
            // become Failed and nothing is queued.
            return await SendAsync(pending, cts.Token)
                ? ReportSheetSubmitOutcome.Success
                : ReportSheetSubmitOutcome.Failed;
        }
        catch (OperationCanceledException)
        {
            // TaskCanceledException derives from OperationCanceledException, so a cancelled HTTP
            // call also lands here as TimedOut.
            return ReportSheetSubmitOutcome.TimedOut;
        }
        catch (Exception)
        {
            // Any other error becomes Failed, and the report is neither retried nor queued.
            return ReportSheetSubmitOutcome.Failed;
        }
    }

    /// <summary>
    /// Sends every queued report once; the delivered ones leave the queue, the rest wait for the
    /// next flush. Only one flush runs at a time.
    /// </summary>
    public static async Task FlushPendingQueueAsync()
    {
        // Only the caller that moves the flag from 0 to 1 proceeds; a concurrent caller returns at
        // once without waiting for the running flush.
        if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0) return;
        try
        {
            var queue = ReportSheetLocalStore.LoadPendingQueue();
            // These early returns still pass through the finally block, so the flag is cleared.
            if (queue.Count == 0 || !IsNetworkAvailable()) return;

            var delivered = new List<string>();
            foreach (var pending in queue)
            {
                // An entry without an id is skipped and never removed, because removal works by
                // id.
                if (pending == null || string.IsNullOrWhiteSpace(pending.FeedbackId)) continue;
                // Each entry gets its own 30-second timeout, so a long queue can take many times
                // that to flush.
                using var cts = new CancellationTokenSource(SubmitTimeout);
                try
                {
                    if (await SendAsync(pending, cts.Token))
                        delivered.Add(pending.FeedbackId);
                }
                catch (Exception)
                {
                    // Kept in the queue for the next flush.
                }
            }

            // Only ids confirmed by a true result are removed; failed, thrown and timed-out
            // entries stay for the next flush.
            ReportSheetLocalStore.RemovePending(delivered);
        }
        finally
        {
            // Resetting in finally means an exception from loading or removing cannot leave later
            // flushes blocked.
            Interlocked.Exchange(ref _isFlushing, 0);
        }
    }

    private static ReportSheetLocalStore.PendingSubmission ToPending(
        ReportSheetRequest request,
        FeedbackManager.IssueCategory category,
        string description,
        string feedbackId)
    {
        // The category is stored as its enum name, null text becomes empty, and the question and
        // test payloads are kept as JSON so the record can be persisted as plain data.
        return new ReportSheetLocalStore.PendingSubmission
        {
            DraftKey = request.DraftKey,
            FeedbackId = string.IsNullOrWhiteSpace(feedbackId) ? Guid.NewGuid().ToString() : feedbackId,
            Surface = request.Surface,
            Category = category.ToString(),
            Description = description ?? string.Empty,
            SubjectTitle = request.SubjectTitle ?? string.Empty,
            LessonId = request.LessonId,
            LessonName = request.LessonName,
            ReviewQuestionJson = ToJson(request.ReviewQuestion),
            TestQuestionJson = ToJson(request.TestQuestion),
            CompletedTestJson = ToJson(request.CompletedTestData),
            QueuedAtUtc = DateTime.UtcNow
        };
    }

    private static Task<bool> SendAsync(ReportSheetLocalStore.PendingSubmission pending, CancellationToken cancellationToken)
    {
        var feedback = FeedbackManager.Instance;
        // Text that no longer parses as a category, for example from an older queued record, is
        // sent as Other instead of failing.
        var category = Enum.TryParse(pending.Category, out FeedbackManager.IssueCategory parsed)
            ? parsed
            : FeedbackManager.IssueCategory.Other;
        // A null email becomes an empty string; the user name is always sent empty from here.
        var userEmail = (AuthService.Instance.CurrentEmail ?? string.Empty).Trim();
        var userName = string.Empty;

        // Each surface passes only the fields it needs, with null lesson id and name turned into
        // empty strings.
        switch (pending.Surface)
        {
            case ReportSheetSurface.Subject:
                return feedback.SubmitSubjectFeedbackAsync(
                    pending.SubjectTitle, category, pending.Description, userEmail, userName,
                    cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.Lesson:
                return feedback.SubmitLessonFeedbackAsync(
                    pending.LessonId ?? string.Empty, pending.LessonName ?? string.Empty, category,
                    pending.Description, userEmail, userName, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.ReviewQuestion:
                // FromJson gives null for blank or unreadable JSON, so the question object handed
                // on can be null.
                return feedback.SubmitLessonReviewQuestionFeedbackAsync(
                    pending.LessonId ?? string.Empty, pending.LessonName ?? string.Empty,
                    FromJson<ReviewQuestion>(pending.ReviewQuestionJson), category,
                    pending.Description, userEmail, userName, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.TestQuestion:
                return feedback.SubmitTestQuestionFeedbackAsync(
                    FromJson<TestQuestion>(pending.TestQuestionJson), category, pending.Description,
                    userEmail, userName, cancellationToken, pending.FeedbackId);
            case ReportSheetSurface.WholeTest:
                return feedback.SubmitTestReviewFeedbackAsync(
                    FromJson<CompletedTestData>(pending.CompletedTestJson), category, pending.Description,
                    userEmail, userName, cancellationToken, pending.FeedbackId);
            default:
                // An unknown surface gives false: SubmitAsync reports Failed and a flush keeps the
                // entry queued.
                return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Serialization errors are swallowed and give null, so a report can still be queued without
    /// that payload.
    /// </summary>
    private static string? ToJson<T>(T? value) where T : class
    {
        if (value == null) return null;
        try
        {
            return JsonSerializer.Serialize(value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static T? FromJson<T>(string? json) where T : class
    {
        // The reverse of ToJson: blank text or JSON that cannot be read gives null instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
