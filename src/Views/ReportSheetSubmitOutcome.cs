namespace QuadeLia.Views;

/// <summary>
/// How a report-sheet submit ended; QueuedOffline means it waits in the local queue.
/// </summary>
public enum ReportSheetSubmitOutcome
{
    Success,
    QueuedOffline,
    TimedOut,
    Failed
}
