namespace QuadeLia.Services
{
    /// <summary>
    /// Stage of a cloud content download, reported through CloudSyncProgress.
    /// </summary>
    public enum CloudSyncStatus
    {
        Idle,
        Validating,
        DownloadingContent,
        DownloadingImages,
        Completed,
        Error
    }
}
