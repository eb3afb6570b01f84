/*
 * Tracks one download's bytes and timestamps; Progress is CompletedBytes divided by TotalBytes,
 * e.g. 50 of 200 gives 0.25, and 0 when TotalBytes isn't positive.
 */
using System;

namespace QuadeLia.Services
{
    public sealed class DownloadTask
    {
        public string? TaskId { get; set; }
        public string? FileName { get; set; }
        public long TotalBytes { get; set; } = 0;
        public long CompletedBytes { get; set; } = 0;
        public bool IsCompleted { get; set; } = false;
        public DateTime? StartTime { get; set; }
        public DateTime? CompletionTime { get; set; }
        public double Progress => TotalBytes > 0 ? (double)CompletedBytes / TotalBytes : 0;
    }
}
