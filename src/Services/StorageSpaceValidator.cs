using System;
using System.IO;

namespace QuadeLia.Services
{
    /// <summary>
    /// Validates storage space availability before allowing downloads or large operations
    /// </summary>
    public sealed class StorageSpaceValidator
    {
        /// <summary>
        /// Lazily created singleton guarded by double-checked locking.
        /// </summary>
        private static StorageSpaceValidator? _instance;
        private static readonly object InstanceLock = new object();

        // Minimum free space required (500 MB)
        private const long MinimumFreeSpaceBytes = 500 * 1024 * 1024;
        // Safety buffer to leave after operations (100 MB)
        private const long SafetyBufferBytes = 100 * 1024 * 1024;
        // Critical threshold - warn if drive would be this full after download (95%)
        private const double CriticalUsageThreshold = 0.95;
        // Warning threshold - warn user if drive is already this full (85%)
        private const double WarningUsageThreshold = 0.85;

        private StorageSpaceValidator() { }

        public static StorageSpaceValidator Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_instance == null)
                            _instance = new StorageSpaceValidator();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Validates if sufficient storage space exists for the specified download size
        /// </summary>
        /// <param name="requiredBytes">Size of the download in bytes</param>
        /// <returns>Storage validation result with details</returns>
        public StorageValidationInfo ValidateStorageForDownload(long requiredBytes)
        {
            try
            {
                // Checks the drive that holds the documents root, since that is where downloaded
                // content lands.
                var root = Path.GetPathRoot(CloudSyncPaths.GetDocumentsRoot());
                var drive = new DriveInfo(root!);
                
                var totalSize = drive.TotalSize;
                var freeSpace = drive.AvailableFreeSpace;
                var usedSpace = totalSize - freeSpace;
                
                // A zero-size drive would give NaN or infinity here; any exception from DriveInfo
                // is caught below.
                var currentUsagePercent = (double)usedSpace / totalSize;
                // The safety buffer is counted as consumed, e.g. 2 GB free with a 1 GB download
                // leaves 2048 - 1024 - 100 = 924 MB, above the 500 MB minimum.
                var freeSpaceAfterDownload = freeSpace - requiredBytes - SafetyBufferBytes;
                var usedSpaceAfterDownload = usedSpace + requiredBytes + SafetyBufferBytes;
                var usageAfterDownloadPercent = (double)usedSpaceAfterDownload / totalSize;

                var result = new StorageValidationInfo
                {
                    TotalSpace = totalSize,
                    FreeSpace = freeSpace,
                    RequiredSpace = requiredBytes,
                    SpaceAfterDownload = freeSpaceAfterDownload,
                    CurrentUsagePercent = currentUsagePercent,
                    UsageAfterDownloadPercent = usageAfterDownloadPercent
                };

                // Check absolute minimum free space
                if (freeSpaceAfterDownload < MinimumFreeSpaceBytes)
                {
                    result.Result = StorageValidationResult.InsufficientSpace;
                    // Shortfall is set only in this branch, e.g. 300 MB remaining after the
                    // download gives 200 MB short.
                    result.Shortfall = MinimumFreeSpaceBytes - freeSpaceAfterDownload;
                    result.Message = $"Insufficient storage space. Need {FormatBytes(result.Shortfall)} more space.";
                    return result;
                }

                // Check critical usage threshold
                if (usageAfterDownloadPercent >= CriticalUsageThreshold)
                {
                    result.Result = StorageValidationResult.WarningCriticalAfterDownload;
                    result.Message = $"Warning: Download will result in critical storage usage ({usageAfterDownloadPercent * 100:F1}%). Only {FormatBytes(freeSpaceAfterDownload)} will remain free.";
                    return result;
                }

                // Check warning threshold
                if (currentUsagePercent >= WarningUsageThreshold)
                {
                    result.Result = StorageValidationResult.WarningLowStorage;
                    result.Message = $"Low storage warning: Current usage is {currentUsagePercent * 100:F1}%. Consider freeing up space.";
                    return result;
                }

                result.Result = StorageValidationResult.Sufficient;
                result.Message = "Sufficient storage available. " + FormatBytes(freeSpaceAfterDownload) + " will remain free after download.";
                return result;
            }
            catch (Exception)
            {
                // If we can't determine storage, assume low storage warning
                return new StorageValidationInfo
                {
                    Result = StorageValidationResult.WarningLowStorage,
                    Message = $"Unable to verify storage space. Proceed with caution."
                };
            }
        }

        /// <summary>
        /// Gets current storage information without validation
        /// </summary>
        public StorageValidationInfo GetCurrentStorageInfo()
        {
            // Passing zero still subtracts the safety buffer, so the reported space after download
            // is 100 MB below actual free space.
            return ValidateStorageForDownload(0);
        }

        /// <summary>
        /// Formats bytes into human-readable string
        /// </summary>
        public string FormatBytes(long bytes)
        {
            // Negative values, such as a negative space after download, show as "0 B".
            if (bytes < 0) return "0 B";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }

        /// <summary>
        /// Estimates database size based on content
        /// </summary>
        public long EstimateDatabaseSize(int questionCount, int lessonCount, int imageCount)
        {
            // Rough estimates:
            // Average question: ~2KB
            // Average lesson: ~5KB  
            // Average image (compressed): ~50KB
            // Plus base database overhead: ~5MB
            return (questionCount * 2048L) + (lessonCount * 5120L) + (imageCount * 51200L) + (5 * 1024 * 1024);
        }
    }

    public sealed class StorageValidationInfo
    {
        public StorageValidationResult Result { get; set; }
        public long TotalSpace { get; set; }
        public long FreeSpace { get; set; }
        public long RequiredSpace { get; set; }
        public long SpaceAfterDownload { get; set; }
        public double CurrentUsagePercent { get; set; }
        public double UsageAfterDownloadPercent { get; set; }
        public long Shortfall { get; set; }
        public string Message { get; set; }
    }
}
