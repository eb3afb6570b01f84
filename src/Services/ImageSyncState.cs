using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// What the last download or repair pass found about the images the content references.
    /// </summary>
    public sealed class ImageSyncState
    {
        public string? ContentVersion { get; set; }
        public bool ImagesComplete { get; set; }
        public int ReferencedCount { get; set; }
        public int MissingCount { get; set; }
        public int FailedCount { get; set; }
        public int RepairAttempts { get; set; }
        public DateTime? LastVerifiedUtc { get; set; }
        public DateTime? LastIncompleteReportUtc { get; set; }
    }

    /// <summary>
    /// Keeps ImageSyncState in CloudSyncPaths.GetImageSyncStatePath() and decides when a repair
    /// pass and an incomplete-image report are due.
    /// </summary>
    public static class ImageSyncStateStore
    {
        /// <summary>An incomplete image set is reported at most once in this interval.</summary>
        internal static readonly TimeSpan IncompleteReportInterval = TimeSpan.FromHours(24);

        /// <summary>Null when no state was saved or the file cannot be read.</summary>
        public static async Task<ImageSyncState?> LoadAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var path = CloudSyncPaths.GetImageSyncStatePath();
                if (!File.Exists(path))
                {
                    return null;
                }

                await using var stream = File.OpenRead(path);
                return await JsonSerializer.DeserializeAsync<ImageSyncState>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task SaveAsync(ImageSyncState state)
        {
            var path = CloudSyncPaths.GetImageSyncStatePath();
            var tempPath = path + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(state)).ConfigureAwait(false);
            File.Move(tempPath, path, overwrite: true);
        }

        /// <summary>
        /// A repair is due when nothing has been recorded yet or the recorded set is incomplete;
        /// a complete set is not fetched again.
        /// </summary>
        public static bool ShouldRunRepair(ImageSyncState? state, DateTime nowUtc)
        {
            return state == null || !state.ImagesComplete;
        }

        public static bool ShouldEmitIncompleteReport(ImageSyncState state, DateTime nowUtc)
        {
            return state.LastIncompleteReportUtc is not { } last || nowUtc - last >= IncompleteReportInterval;
        }
    }
}
