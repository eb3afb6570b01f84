/*
 * Holds one immutable snapshot of a cloud sync's progress, with status, message, percent and item
 * counts set once in the constructor and read through get-only properties.
 */
namespace QuadeLia.Services
{
    /// <summary>
    /// Progress report during cloud download and unpacking.
    /// </summary>
    public sealed class CloudSyncProgress
    {
        public CloudSyncProgress(CloudSyncStatus status, string message, double percent, int itemsCompleted, int itemsTotal)
        {
            Status = status;
            // A null message is stored as an empty string, so Message never returns null.
            Message = message ?? string.Empty;
            Percent = percent;
            ItemsCompleted = itemsCompleted;
            ItemsTotal = itemsTotal;
        }

        public CloudSyncStatus Status { get; }
        public string Message { get; }
        public double Percent { get; }
        public int ItemsCompleted { get; }
        public int ItemsTotal { get; }
    }
}
