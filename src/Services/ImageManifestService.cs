/*
 * Reads, updates and writes one manifest file through a process-wide singleton whose semaphore
 * serializes every load-modify-save cycle. Each public method loads the file fresh under the lock
 * and works on it in memory. When a method changes something, it saves the manifest back through a
 * temp file. Download checks rely on the entries added after each download, and cleanup removes
 * both the files and the entries for URLs no longer in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Keeps the ImageManifest of downloaded content images (image_manifest.json in the Base
    /// Academic Assets folder, beside the images, so it outlives content swaps): which URLs are
    /// already on disk, and which downloaded images the current content no longer references.
    /// </summary>
    public sealed class ImageManifestService
    {
        private static readonly Lazy<ImageManifestService> LazyInstance = new(() => new ImageManifestService());
        /// <summary>
        /// One permit, so only one manifest operation runs at a time in this process.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        private ImageManifestService()
        {
        }

        public static ImageManifestService Instance => LazyInstance.Value;

        private static string ManifestPath => Path.Combine(CloudSyncPaths.GetBaseAcademicAssetsPath(), "image_manifest.json");

        /// <summary>
        /// The URLs that have no manifest entry or whose recorded file is gone.
        /// </summary>
        public async Task<List<string>> GetImagesToDownloadAsync(IEnumerable<string> imageUrls, CancellationToken cancellationToken = default)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var manifest = await LoadAsync(cancellationToken).ConfigureAwait(false);
                // An entry counts only if it has a URL and a path and the file at that path still
                // exists, so a deleted image is fetched again.
                var present = new HashSet<string>(
                    (manifest.Images ?? new List<ImageManifestEntry>())
                        .Where(e => !string.IsNullOrEmpty(e.SourceUrl) && !string.IsNullOrEmpty(e.FilePath) && File.Exists(e.FilePath))
                        .Select(e => e.SourceUrl!),
                    StringComparer.Ordinal);

                // Blank URLs are dropped and duplicates removed with case-sensitive comparison,
                // e.g. ["a","a","b"] with "b" on disk gives ["a"].
                return imageUrls.Where(url => !string.IsNullOrWhiteSpace(url) && !present.Contains(url)).Distinct(StringComparer.Ordinal).ToList();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task AddOrUpdateImageAsync(string localPath, string sourceUrl, string version, CancellationToken cancellationToken = default)
        {
            // The file is read before the lock is taken; a missing file throws here and leaves the
            // manifest unchanged.
            var bytes = await File.ReadAllBytesAsync(localPath, cancellationToken).ConfigureAwait(false);

            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var manifest = await LoadAsync(cancellationToken).ConfigureAwait(false);
                manifest.Images ??= new List<ImageManifestEntry>();
                // Any entry with the same URL, or the same path ignoring case, is replaced, so
                // each URL and each path has at most one entry.
                manifest.Images.RemoveAll(e => string.Equals(e.SourceUrl, sourceUrl, StringComparison.Ordinal)
                    || string.Equals(e.FilePath, localPath, StringComparison.OrdinalIgnoreCase));
                manifest.Images.Add(new ImageManifestEntry
                {
                    FileName = Path.GetFileName(localPath),
                    FilePath = localPath,
                    Hash = Convert.ToHexString(SHA256.HashData(bytes)),
                    SizeBytes = bytes.LongLength,
                    DownloadDate = DateTime.UtcNow,
                    SourceUrl = sourceUrl,
                    Version = version,
                    Source = "cloud"
                });
                // The manifest version follows the latest image added.
                manifest.Version = version;
                manifest.LastUpdated = DateTime.UtcNow;
                await SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Deletes the downloaded images whose URL the current content no longer references, and
        /// their entries. Images the manifest does not list are never touched.
        /// </summary>
        public async Task CleanupObsoleteImagesAsync(IEnumerable<string> currentImageUrls, CancellationToken cancellationToken = default)
        {
            // The URL set is built before locking; an empty set marks every entry obsolete and
            // deletes all listed files.
            var current = new HashSet<string>(currentImageUrls, StringComparer.Ordinal);

            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var manifest = await LoadAsync(cancellationToken).ConfigureAwait(false);
                var obsolete = (manifest.Images ?? new List<ImageManifestEntry>())
                    .Where(e => e.SourceUrl == null || !current.Contains(e.SourceUrl))
                    .ToList();
                if (obsolete.Count == 0)
                {
                    // When nothing is obsolete there is no save, so LastUpdated keeps its old
                    // value.
                    return;
                }

                foreach (var entry in obsolete)
                {
                    // Delete failures from I/O or access errors are ignored, and the entry is
                    // still removed from the manifest.
                    try
                    {
                        if (!string.IsNullOrEmpty(entry.FilePath) && File.Exists(entry.FilePath))
                        {
                            File.Delete(entry.FilePath);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }

                    manifest.Images!.Remove(entry);
                }

                manifest.LastUpdated = DateTime.UtcNow;
                await SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        private static async Task<ImageManifest> LoadAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A missing file or a JSON null gives an empty manifest; I/O errors other than
                // JsonException propagate.
                if (File.Exists(ManifestPath))
                {
                    await using var stream = File.OpenRead(ManifestPath);
                    return await JsonSerializer.DeserializeAsync<ImageManifest>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)
                        ?? new ImageManifest();
                }
            }
            catch (JsonException)
            {
                // A corrupt manifest starts over; the images are fetched again.
            }

            return new ImageManifest();
        }

        private static async Task SaveAsync(ImageManifest manifest, CancellationToken cancellationToken)
        {
            var path = ManifestPath;
            var tempPath = path + ".tmp";
            // Writing to a .tmp file and then moving it over the manifest replaces the manifest in
            // one step rather than leaving it half-written.
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(manifest), cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, path, overwrite: true);
        }
    }
}
