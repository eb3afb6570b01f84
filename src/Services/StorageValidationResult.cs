namespace QuadeLia.Services
{
    /// <summary>
    /// Outcome of StorageSpaceValidator's check, from best to worst as the validator tests them
    /// in reverse.
    /// </summary>
    public enum StorageValidationResult
    {
        Sufficient,
        WarningLowStorage,
        WarningCriticalAfterDownload,
        InsufficientSpace
    }
}
