namespace QuadeLia.Services
{
    /// <summary>
    /// Final result of a cloud database sync.
    /// </summary>
    public sealed class CloudSyncResult
    {
        /// <summary>
        /// The values are kept as given, and nothing ties Success to whether ErrorMessage or
        /// Version is set.
        /// </summary>
        public CloudSyncResult(bool success, string version, string errorMessage)
        {
            Success = success;
            Version = version;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }
        public string Version { get; }
        public string ErrorMessage { get; }
    }
}
