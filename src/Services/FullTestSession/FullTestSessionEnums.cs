namespace QuadeLia.Services.FullTestSession;

/// <summary>How a planned remote hydration treats the local record; only AdoptStored and Merge write.</summary>
public enum FullRunRemoteHydrationDisposition
{
    Refused,
    UpdateRequired,
    Unchanged,
    StaleIncoming,
    AdoptStored,
    Merge,
}

/// <summary>Where a run card goes on the progress dashboard.</summary>
public enum FullRunCardSlot
{
    Hidden,
    Paused,
    Completed,
}

/// <summary>What one transport call came back with.</summary>
public enum FullTestSessionSendStatus
{
    Reply,
    OwnerChanged,
    Unauthorized,
    Forbidden,
    Retryable,
    Rejected,
    InvalidReply,
    NetworkError,
}

/// <summary>Why a send is retried.</summary>
public enum FullTestSessionRetryReason
{
    None,
    Network,
    ServerError,
    EndpointUnavailable,
    RateLimited,
    Transient,
    Paused,
}

/// <summary>Whether a decoded document holds only values this app understands.</summary>
public enum FullTestSessionSupport
{
    Supported,
    UpdateRequired,
}

/// <summary>What the mirror did with one delivered session.</summary>
public enum FullTestSessionMergeDisposition
{
    Added,
    Updated,
    Identical,
    IgnoredLower,
    DivergentEqualRevision,
    ForeignWriterSkipped,
}

/// <summary>How a completed list scan is followed up; ordered, a higher value asks for more.</summary>
public enum FullTestSessionScanFollowUp
{
    None,
    Refresh,
    Pull,
}

/// <summary>The local save state a run card shows.</summary>
public enum FullTestSessionLocalSaveState
{
    None,
    Saved,
    Pending,
    UploadFailed,
    NoLocalRecord,
}

/// <summary>Where a run card came from.</summary>
public enum FullTestSessionCardSource
{
    LocalOnly,
    MirrorOnly,
    Both,
    LegacyInferred,
}

/// <summary>What one outbox pass did with a run's batch.</summary>
public enum FullTestSessionOutboxDisposition
{
    Idle,
    Delivered,
    Retry,
    Paused,
    OwnerChanged,
    Blocked,
}
