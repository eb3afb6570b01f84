/*
 * Keeps a downloaded copy of course content (per-subject test questions, lessons, ordering
 * documents, test profiles and the images they reference) in Documents/CloudSchemaData and decides
 * when that copy gives way to the bundled base. CheckForUpdatesAsync compares the local manifest
 * version with the gateway's latest. DownloadLatestContentAsync fetches the parts into a fresh
 * temp tree, validates them, fetches images, writes the manifest, swaps the tree into place and
 * clears loader caches. The single shared instance's _syncLock serializes that cycle with the
 * stale-download discard and image repair; those two skip instead of waiting when the lock is
 * held. An incomplete image set is saved to ImageSyncStateStore and triggers a delayed repair
 * pass.
 */
using QuadeLia.Utils;
using Google.Cloud.Firestore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Process-wide singleton. The sync lock, the repair flag and the Last* counters live on the
    /// one instance or in statics, so every caller shares one download pipeline.
    /// </summary>
    public sealed class CloudContentManager
    {
        private static CloudContentManager? _instance;
        private static readonly object InstanceLock = new();
        /// <summary>
        /// One HttpClient is shared by all image downloads. Its 30-second Timeout surfaces as a
        /// TaskCanceledException that is not tied to the caller's token, and DownloadImageAsync
        /// treats that as a failed image rather than a cancellation.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // Serializes download manifest writes.
        private static readonly SemaphoreSlim ManifestLock = new(1, 1);

        /// <summary>
        /// Required subjects drive the download (a failure aborts the cycle), validation, image URL
        /// extraction and the manifest's testQuestions list. Each name is also the folder name
        /// under testQuestions.
        /// </summary>
        private readonly string[] _requiredSubjects = { "math", "anit", "mct", "rct" };
        /// <summary>
        /// Optional subjects fall back to an existing copy on failure instead of aborting. With
        /// this array empty, only the four required subjects are fetched.
        /// </summary>
        private readonly string[] _optionalSubjects = Array.Empty<string>();

        /// <summary>
        /// Each name is fetched separately and written as ordering/&lt;name&gt;.json. The array
        /// length also counts as that many progress items in DownloadContentDataAsync.
        /// </summary>
        private readonly string[] _orderingDocuments = new[]
        {
            "bySubject_overview",
            "bySubject_mathSkills",
            "bySubject_readingComprehension",
            "bySubject_mechanicalComprehension",
            "bySubject_aviationAndNauticalInformation",
            "bySubject_NAFTI",
            "bySubject_performanceBasedMeasuresBattery",
            "bySubject_BIRV"
        };

        /// <summary>
        /// These two lists bound the direct-path probe in IsImageAvailableAcrossAcademicRoots,
        /// where every category is tried with every extension.
        /// </summary>
        private static string[] SupportedImageExtensions => AcademicAssetNaming.SupportedImageExtensions;
        private static string[] AcademicImageCategoryCandidates => AcademicAssetNaming.CategoryCandidates;
        /// <summary>
        /// Loose candidate matcher: it takes http or https up to whitespace, a closing bracket, a
        /// closing parenthesis, a double quote or a comma, so a URL embedded in JSON text ends at
        /// its closing quote. IsFirebaseStorageUrl then filters the matches by host.
        /// </summary>
        private static readonly Regex FirebaseUrlRegex = new(
            @"https?://[^\s\]\)"",]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// CleanupOrphanedTempDirs leaves temp and tombstone directories younger than this.
        /// </summary>
        private static readonly TimeSpan OrphanedTempMinAge = TimeSpan.FromHours(2);

        /// <summary>
        /// Guards the CloudSchemaData tree. DownloadLatestContentAsync waits for it, while the
        /// supersede check and image repair try it with a zero timeout and return at once if it is
        /// held.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private CloudContentManager()
        {
        }

        /// <summary>
        /// Written only near the end of a successful DownloadLatestContentAsync cycle. Failed or
        /// canceled cycles leave the previous values.
        /// </summary>
        public static int LastDownloadImagesRequested { get; private set; }
        /// <summary>
        /// Sums failed downloads and images still missing locally, so one image can be counted in
        /// both terms.
        /// </summary>
        public static int LastDownloadImagesFailed { get; private set; }

        public static CloudContentManager Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock on every read after the
                // first, and the ??= inside the lock keeps two racing first callers from building
                // two instances.
                if (_instance == null)
                {
                    lock (InstanceLock)
                    {
                        _instance ??= new CloudContentManager();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Discards a downloaded Documents/CloudSchemaData tree that the bundled base supersedes, so
        /// loaders and images fall through to the bundled data. Caches are invalidated when a tree is discarded.
        /// </summary>
        public async Task<bool> EnforceBundleSupersedesStaleDownloadAsync()
        {
            // WaitAsync(0) never blocks. If a download holds the lock, this returns false instead
            // of racing the swap of the same directory.
            if (!await _syncLock.WaitAsync(0).ConfigureAwait(false))
            {
                return false; // A DownloadLatestContentAsync cycle owns the tree.
            }

            try
            {
                // The core is static and takes the root as an argument, so it touches no instance
                // state.
                var discarded = await EnforceBundleSupersedesStaleDownloadCoreAsync(
                    CloudSyncPaths.GetDocumentsRoot()).ConfigureAwait(false);
                if (discarded)
                {
                    // Loaders and the image cache may still hold data read from the discarded
                    // tree, so they are cleared only when something was actually removed.
                    InvalidateCachesAfterUpdate();
                }

                return discarded;
            }
            finally
            {
                // Released in finally, so a throw from cache invalidation cannot leave the lock
                // held.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Core of the supersede rule. A downloaded tree is kept when its manifest is healthy and reports
        /// a version the bundle does not supersede, or when the manifest could not be read (transient I/O).
        /// Missing, corrupt or versionless manifests cause the tree to be discarded.
        /// </summary>
        internal static async Task<bool> EnforceBundleSupersedesStaleDownloadCoreAsync(string? documentsRoot)
        {
            // Every failure, including an unexpected exception, ends as false, which means the
            // tree was not discarded.
            try
            {
                // A null or blank root means there is nothing to inspect.
                if (string.IsNullOrWhiteSpace(documentsRoot))
                {
                    return false;
                }

                var cloudSchemaDataPath = Path.Combine(documentsRoot, "CloudSchemaData");

                // Nothing servable inside: leave it alone.
                if (!HasServableDownloadedContent(cloudSchemaDataPath))
                {
                    return false;
                }

                // The manifest is probed only after the servable check, so an empty or absent
                // CloudSchemaData never triggers a discard, even without a manifest.
                var (state, version) = await ProbeDownloadManifestAsync(
                    Path.Combine(cloudSchemaDataPath, "download_manifest.json")).ConfigureAwait(false);

                // ShouldDiscardDownloadedTree holds the whole decision. An Unreadable probe, or a
                // Valid version the bundle does not supersede, keeps the tree.
                if (!ShouldDiscardDownloadedTree(state, version))
                {
                    return false;
                }

                // The log line separates a broken manifest from a genuine version supersede.
                if (state != DownloadManifestState.Valid)
                {
                    AppLogger.Log("BundleSupersede",
                        $"Downloaded tree is a zombie (manifest {state}): loaders serve it while version accounting reports the bundle");
                }
                else
                {
                    AppLogger.Log("BundleSupersede",
                        "Bundled base v2026_07_17_001 supersedes stale downloaded " + version);
                }

                // Rename aside (with retry) to a tombstone that cannot collide, then delete it.
                var root = documentsRoot!;
                // Ticks make the tombstone name unique per attempt. Because of the
                // CloudSchemaData_temp_ prefix, a tombstone that survives a failed delete is later
                // reaped by CleanupOrphanedTempDirs once it is older than OrphanedTempMinAge.
                var tombstone = Path.Combine(root,
                    $"CloudSchemaData_temp_superseded_{DateTime.UtcNow.Ticks}");

                // Moving first takes the tree out of the loaders' path in one step. If the move
                // still fails after its retries, nothing is deleted and false is returned.
                if (!await TryMoveDirectoryWithRetryAsync(cloudSchemaDataPath, tombstone).ConfigureAwait(false))
                {
                    return false;
                }

                // Delete failures are swallowed: the tree is already out of place, so the discard
                // still counts as done.
                TryDeleteDirectory(tombstone);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the presence of the two directories is checked, not their contents. Ordering or
        /// profile folders alone do not count as servable.
        /// </summary>
        private static bool HasServableDownloadedContent(string cloudSchemaDataPath)
        {
            // The tree counts as servable when testQuestions or lessons exists.
            return Directory.Exists(Path.Combine(cloudSchemaDataPath, "testQuestions"))
                || Directory.Exists(Path.Combine(cloudSchemaDataPath, "lessons"));
        }

        /// <summary>
        /// Reads the download manifest's sourceVersion. Corrupt JSON returns immediately
        /// (retries cannot fix decode failures); transient I/O errors retry twice. Never throws.
        /// </summary>
        private static async Task<(DownloadManifestState, string?)> ProbeDownloadManifestAsync(string manifestPath)
        {
            // Up to three reads. Only errors other than decrypt or JSON failures use up attempts,
            // with a 200 ms pause between them, so there are at most two pauses.
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // An empty or whitespace result from the decrypt call is reported as Missing.
                    var manifestJson = await SecureContentManager.DecryptJsonWithMigrationAsync<string>(manifestPath).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(manifestJson))
                    {
                        return (DownloadManifestState.Missing, null);
                    }

                    // Parse throws JsonException for malformed text, and the filtered catch maps
                    // it to Corrupt.
                    using var document = System.Text.Json.JsonDocument.Parse(manifestJson);
                    string? sourceVersion = null;
                    if (document.RootElement.TryGetProperty("sourceVersion", out var sourceVersionElement))
                    {
                        // A sourceVersion that is not a JSON string or null makes GetString throw
                        // InvalidOperationException. That exception is outside the Corrupt filter,
                        // so it is retried and ends as Unreadable.
                        sourceVersion = sourceVersionElement.GetString();
                    }

                    // Example: a sourceVersion of "  v5  " gives (Valid, "v5"). An empty
                    // sourceVersion, or no such property, gives (PresentWithoutVersion, null).
                    return string.IsNullOrWhiteSpace(sourceVersion)
                        ? (DownloadManifestState.PresentWithoutVersion, null)
                        : (DownloadManifestState.Valid, sourceVersion!.Trim());
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException || ex is System.Text.Json.JsonException)
                {
                    // Decryption and JSON failures return at once, because rereading the same
                    // bytes cannot change the outcome.
                    return (DownloadManifestState.Corrupt, null);
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged.
                    AppLogger.Log("BundleSupersede", $"Manifest probe attempt {attempt}/{maxAttempts} failed: {ex.GetType().Name}");
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(200).ConfigureAwait(false);
                    }
                }
            }

            // Reached only when all three attempts threw errors that are neither decrypt nor JSON
            // failures.
            return (DownloadManifestState.Unreadable, null);
        }

        /// <summary>
        /// Decision kernel for the supersede rule. A healthy manifest is discarded only when the bundle
        /// supersedes its version; missing, versionless and corrupt manifests are discarded; an unreadable
        /// manifest keeps the tree until the next attempt.
        /// </summary>
        internal static bool ShouldDiscardDownloadedTree(DownloadManifestState state, string? downloadedVersion)
        {
            // Example: a Valid manifest whose version the bundle supersedes returns true. A Valid
            // manifest the bundle does not supersede returns false, and so does Unreadable.
            return state switch
            {
                DownloadManifestState.Valid => DatabaseVersionConfig.BundleSupersedesDownloaded(downloadedVersion),
                DownloadManifestState.Missing => true,                 // a tree without its manifest is an abandoned/unknown download
                DownloadManifestState.PresentWithoutVersion => true,   // manifest without a version
                DownloadManifestState.Corrupt => true,                 // decryption/JSON failure
                _ => false                                              // Unreadable: transient I/O — keep the tree, try again next launch
            };
        }

        /// <summary>
        /// Outcome of ProbeDownloadManifestAsync. Only Valid carries a version.
        /// </summary>
        internal enum DownloadManifestState
        {
            Missing,
            Valid,
            PresentWithoutVersion,
            Corrupt,
            Unreadable
        }

        /// <summary>
        /// Three attempts with 250 ms between them. Each failure is logged by exception type, and
        /// false is returned after the third failure.
        /// </summary>
        private static async Task<bool> TryMoveDirectoryWithRetryAsync(string source, string destination)
        {
            const int maxAttempts = 3;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    Directory.Move(source, destination);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Log("BundleSupersede", $"Move attempt {attempt}/{maxAttempts} failed: {ex.GetType().Name}");
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(250).ConfigureAwait(false);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads sourceVersion and sourceStatus from the manifest that WriteDownloadManifestAsync
        /// writes. The status defaults to published when the property is absent.
        /// </summary>
        public (string version, string status) GetCurrentLocalVersionInfo()
        {
            var manifestPath = CloudSyncPaths.GetDownloadManifestPath();

            try
            {
                // Blocks on the async decrypt with GetAwaiter().GetResult(). The method is
                // synchronous for its callers and holds the calling thread while the file is read.
                var manifestJson = SecureContentManager.DecryptJsonWithMigrationAsync<string>(manifestPath).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(manifestJson))
                {
                    using var document = JsonDocument.Parse(manifestJson);

                    string? resolvedVersion = null;
                    var resolvedStatus = "published";

                    if (document.RootElement.TryGetProperty("sourceVersion", out var sourceVersionElement))
                    {
                        resolvedVersion = sourceVersionElement.GetString();
                    }

                    if (document.RootElement.TryGetProperty("sourceStatus", out var sourceStatusElement))
                    {
                        resolvedStatus = sourceStatusElement.GetString();
                    }

                    // A manifest without a usable version is ignored entirely, including its
                    // status, and the bundled fallback below is returned.
                    if (!string.IsNullOrWhiteSpace(resolvedVersion))
                    {
                        return (resolvedVersion, resolvedStatus);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Fallback for a missing, unparsable or versionless manifest: the bundled base version
            // with published status. CheckForUpdatesAsync and VerifyAndRepairImagesAsync compare
            // against this value.
            return ("v2026_07_17_001", "published");
        }

        /// <summary>
        /// Wrapper that drops the status.
        /// </summary>
        public string GetCurrentLocalVersion()
        {
            var (version, _) = GetCurrentLocalVersionInfo();
            return version;
        }

        public async Task<string> GetPublishedVersionForFeedbackAsync(CancellationToken cancellationToken = default)
        {
            if (!CloudSyncSettings.EnableCloudSync)
            {
                return "v2026_07_17_001";
            }

            // GetLatestPublishedVersionAsync returns an empty string on any failure, so the
            // fallback below also covers network and gateway errors.
            var publishedVersion = await GetLatestPublishedVersionAsync(cancellationToken);
            return !string.IsNullOrWhiteSpace(publishedVersion)
                ? publishedVersion
                : "v2026_07_17_001";
        }

        /// <summary>
        /// Compares the local manifest version with the newest remote one and never downloads. The
        /// early returns report no update and carry a reason string.
        /// </summary>
        public async Task<CloudUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        {
            // Read before the sync and network checks, so even the early results carry the local
            // version as both current and latest.
            var (currentVersion, currentStatus) = GetCurrentLocalVersionInfo();

            if (!CloudSyncSettings.EnableCloudSync)
            {
                return new CloudUpdateCheckResult(currentVersion, currentVersion, false, false, "Cloud sync disabled");
            }

            if (!IsNetworkAvailable())
            {
                return new CloudUpdateCheckResult(currentVersion, currentVersion, false, false, "Offline");
            }

            var latestVersion = string.Empty;
            var latestStatus = string.Empty;
            var isTestingVersion = false;

            // In testing mode the testing channel is asked first. If it yields nothing, the
            // published channel is used.
            if (CloudSyncSettings.EnableTestingMode)
            {
                latestVersion = await GetLatestTestingVersionAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(latestVersion))
                {
                    latestStatus = "testing";
                    isTestingVersion = true;
                }
            }

            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                latestVersion = await GetLatestPublishedVersionAsync(cancellationToken);
                if (!string.IsNullOrWhiteSpace(latestVersion))
                {
                    latestStatus = "published";
                    isTestingVersion = false;
                }
            }

            // With no remote answer, latest becomes the bundled base version with published
            // status. If the local manifest is also absent, both sides then match and no update is
            // reported.
            if (string.IsNullOrWhiteSpace(latestVersion))
            {
                latestVersion = "v2026_07_17_001";
                latestStatus = "published";
                isTestingVersion = false;
            }

            if (!CloudSyncSettings.EnableTestingMode)
            {
                isTestingVersion = false;
            }

            // Decision order: the bypass setting forces an update; a status change between testing
            // and published forces one; a differing testing version always counts, even an older
            // one; a differing published version counts only when DatabaseVersionConfig.IsNewer
            // says the remote is newer; equal versions with equal status mean no update.
            bool updateAvailable;
            if (CloudSyncSettings.BypassVersionCheck)
            {
                updateAvailable = true;
            }
            else if (currentStatus != latestStatus)
            {
                // Example: a local status of testing and a latest status of published, with the
                // same version, returns true here.
                updateAvailable = true;
            }
            else if (!DatabaseVersionConfig.AreEqual(currentVersion, latestVersion))
            {
                if (isTestingVersion)
                {
                    updateAvailable = true;
                }
                else
                {
                    // Example: if the remote published version is older than the local one,
                    // IsNewer is false and no update is reported.
                    updateAvailable = DatabaseVersionConfig.IsNewer(latestVersion, currentVersion);
                }
            }
            else
            {
                updateAvailable = false;
            }

            return new CloudUpdateCheckResult(currentVersion, latestVersion, updateAvailable, isTestingVersion, string.Empty);
        }

        /// <summary>
        /// One full update cycle, in this order: download into a temp tree, validation, image
        /// fetch, manifest write, swap into CloudSchemaData, obsolete image cleanup, sync state
        /// save and cache invalidation. Outcomes are returned as a CloudSyncResult rather than
        /// thrown.
        /// </summary>
        public async Task<CloudSyncResult> DownloadLatestContentAsync(
            CloudUpdateCheckResult updateInfo,
            IProgress<CloudSyncProgress>? progress,
            CancellationToken cancellationToken = default)
        {
            // The early returns start and fail a tracker session too: the content popup waits on
            // the tracker and shows its error view only when the session fails.
            if (updateInfo == null || string.IsNullOrWhiteSpace(updateInfo.LatestVersion))
            {
                DownloadProgressTracker.Instance.StartSession(string.Empty, 1);
                DownloadProgressTracker.Instance.FailSession("No version to download");
                return new CloudSyncResult(false, string.Empty, "No version to download");
            }

            if (!CloudSyncSettings.EnableCloudSync)
            {
                DownloadProgressTracker.Instance.StartSession(updateInfo.LatestVersion, 1);
                DownloadProgressTracker.Instance.FailSession("Cloud sync disabled");
                return new CloudSyncResult(false, updateInfo.LatestVersion, "Cloud sync disabled");
            }

            if (!IsNetworkAvailable())
            {
                DownloadProgressTracker.Instance.StartSession(updateInfo.LatestVersion, 1);
                DownloadProgressTracker.Instance.FailSession("Offline");
                return new CloudSyncResult(false, updateInfo.LatestVersion, "Offline");
            }

            // If the caller cancels while waiting here, OperationCanceledException escapes before
            // the try block. No tracker session is started, and the lock is not released because
            // it was never taken.
            await _syncLock.WaitAsync(cancellationToken);
            // The tracker session and its phases are created only once this cycle owns the lock.
            DownloadProgressTracker.Instance.StartSession(updateInfo.LatestVersion, 1);
            // InitializeDownloadPhases needs the session just started, since it returns early when
            // CurrentSession is null.
            InitializeDownloadPhases();

            // Three cancellation sources are linked: the caller's token, a network-loss source
            // tripped by the handler below, and a 10-minute overall timeout. The catch filters
            // read each source to decide which message the user sees.
            using var networkLossCts = new System.Threading.CancellationTokenSource();
            using var timeoutCts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(10));
            using var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                networkLossCts.Token,
                timeoutCts.Token);

            // Fires on any property change of the monitor, but acts only when IsNetworkAvailable
            // turns false. It is unsubscribed in finally.
            var networkMonitor = new PropertyChangedEventHandler((s, args) =>
            {
                if (args.PropertyName == nameof(NetworkConditionMonitor.IsNetworkAvailable))
                {
                    if (!NetworkConditionMonitor.Instance.IsNetworkAvailable)
                    {
                        networkLossCts.Cancel();
                    }
                }
            });
            NetworkConditionMonitor.Instance.PropertyChanged += networkMonitor;

            // Declared outside try so finally can delete the temp tree. It stays null if the cycle
            // fails before the path is chosen, and TryDeleteDirectory ignores null.
            var tempPath = default(string);

            try
            {
                // Reap abandoned temp directories and check free space before any writes.
                CleanupOrphanedTempDirs(CloudSyncPaths.GetDocumentsRoot(), OrphanedTempMinAge);

                // The size estimate is computed by EstimateDatabaseSize from three fixed counts.
                // Only InsufficientSpace stops the cycle; any other result continues.
                var storageValidation = StorageSpaceValidator.Instance.ValidateStorageForDownload(
                    StorageSpaceValidator.Instance.EstimateDatabaseSize(1300, 100, 1800));

                if (storageValidation.Result == StorageValidationResult.InsufficientSpace)
                {
                    ReportProgress(progress, CloudSyncStatus.Error, "Not Enough Disk Space", 0, 0, 0);
                    DownloadProgressTracker.Instance.FailSession("Insufficient disk space");

                    // Telemetry calls are fire-and-forget throughout this class: their tasks are
                    // discarded and not awaited.
                    _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                        storageValidation.Message, updateInfo.LatestVersion, "insufficient_storage");

                    return new CloudSyncResult(false, updateInfo.LatestVersion,
                        "Not Enough Disk Space\n\n" +
                        "Please free up some disk space and try again.");
                }

                // Ticks give each cycle its own temp directory name.
                tempPath = CloudSyncPaths.GetCloudSchemaTempPath(DateTime.UtcNow.Ticks.ToString());

                DownloadProgressTracker.Instance.UpdateSessionStatus(DownloadSessionStatus.Downloading);
                ReportProgress(progress, CloudSyncStatus.DownloadingContent, "Downloading content...", 5, 0, 0);

                // Everything is written into the temp tree. The live CloudSchemaData stays
                // untouched until ReplaceCloudSchemaData, so a failure up to that point leaves the
                // previous content serving.
                await DownloadContentDataAsync(updateInfo.LatestVersion, tempPath, progress, linkedCts.Token);

                DownloadProgressTracker.Instance.UpdateSessionStatus(DownloadSessionStatus.Validating);
                ReportProgress(progress, CloudSyncStatus.Validating, "Validating content...", 80, 0, 0);

                // Throws for a missing or invalid required subject or lessons file. The general
                // catch turns that into a Download Error result.
                await ValidateDownloadedContentAsync(tempPath, linkedCts.Token);

                // URLs come from the validated temp tree, so questions removed by validation
                // contribute none.
                var extraction = await ExtractImageUrlsFromContentAsync(tempPath, linkedCts.Token);
                var imageUrls = extraction.Urls;
                // Zero URLs counts as suspicious only when at least one file was read or failed.
                // Example: five files decrypted to text but no URL matched gives FilesWithText 5
                // and a suspect result.
                var extractionSuspect = imageUrls.Count == 0 && (extraction.FilesWithText > 0 || extraction.FilesFailed > 0);
                if (extractionSuspect)
                {
                    _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                        $"Image URL extraction produced 0 URLs from downloaded content (filesWithText={extraction.FilesWithText}, filesFailed={extraction.FilesFailed})",
                        updateInfo.LatestVersion,
                        "images_extraction_empty");
                }

                DownloadProgressTracker.Instance.UpdateSessionStatus(DownloadSessionStatus.Downloading);
                ReportProgress(progress, CloudSyncStatus.DownloadingImages, "Downloading images...", 80, 0, imageUrls.Count);

                // Images are written under GetBaseAcademicAssetsPath rather than into the temp
                // tree, so the temp directory's deletion does not remove them.
                var imageReport = await DownloadImagesAsync(imageUrls, updateInfo.LatestVersion, progress, linkedCts.Token);

                ReportProgress(progress, CloudSyncStatus.Validating, "Finalizing update...", 96, 0, 0);

                var manifestStatus = updateInfo.IsTestingVersion ? "testing" : "published";
                // The manifest goes into the temp tree before the swap, so the tree goes live
                // together with its sourceVersion. A tree without one would be discarded as
                // Missing by the supersede check.
                await WriteDownloadManifestAsync(updateInfo.LatestVersion, manifestStatus, Path.Combine(tempPath, "download_manifest.json"), linkedCts.Token);

                // From here on the new content is live. A throw during the swap restores the
                // previous tree when possible and fails the cycle.
                ReplaceCloudSchemaData(tempPath);

                ReportProgress(progress, CloudSyncStatus.Validating, "Cleaning up obsolete images...", 98, 0, 0);

                // Obsolete images are judged against the new URL list, and only after the new
                // content is live.
                await ImageManifestService.Instance.CleanupObsoleteImagesAsync(imageUrls, linkedCts.Token);

                // Example: 120 referenced, 0 missing, 0 failed and an extraction that is not
                // suspect gives true. A single missing image or a suspect extraction gives false
                // and schedules a repair pass.
                var imagesComplete = !extractionSuspect
                    && imageReport.MissingCount == 0
                    && imageReport.FailedDownloadCount == 0;
                LastDownloadImagesRequested = imageReport.ReferencedCount;
                LastDownloadImagesFailed = imageReport.FailedDownloadCount + imageReport.MissingCount;

                // ShouldRunRepair later reads this saved state. LastIncompleteReportUtc is stamped
                // only for an incomplete set, whose telemetry was already sent by
                // DownloadImagesAsync or by the extraction check above.
                await ImageSyncStateStore.SaveAsync(new ImageSyncState
                {
                    ContentVersion = updateInfo.LatestVersion,
                    ImagesComplete = imagesComplete,
                    ReferencedCount = imageReport.ReferencedCount,
                    MissingCount = imageReport.MissingCount,
                    FailedCount = imageReport.FailedDownloadCount,
                    LastVerifiedUtc = DateTime.UtcNow,
                    LastIncompleteReportUtc = imagesComplete ? null : DateTime.UtcNow
                });

                // Cleared after the swap, so the next reads load the new tree.
                InvalidateCachesAfterUpdate();

                if (imagesComplete)
                {
                    _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                        $"Image sync complete: {imageReport.ReferencedCount} referenced, 0 missing, 0 failed",
                        updateInfo.LatestVersion,
                        "images_ok",
                        additionalData: new Dictionary<string, object> { { "images_referenced", imageReport.ReferencedCount } });
                }
                else
                {
                    // Incomplete images trigger a delayed in-session repair.
                    // ScheduleInSessionRepair ignores the call if a repair is already pending.
                    ScheduleInSessionRepair();
                }

                ReportProgress(progress, CloudSyncStatus.Completed, "Download complete", 100, 0, 0);
                DownloadProgressTracker.Instance.CompleteSession();
                return new CloudSyncResult(true, updateInfo.LatestVersion, string.Empty);
            }
            catch (OperationCanceledException) when (networkLossCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // Matched first. Network loss ends the cycle here only when the caller did not
                // also cancel; if both happened, the result is reported as a user cancel.
                ReportProgress(progress, CloudSyncStatus.Error, "Network Connection Error", 0, 0, 0);
                DownloadProgressTracker.Instance.FailSession("Network Connection Error");

                _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                    "Network Connection Error", updateInfo.LatestVersion, "network_loss");

                return new CloudSyncResult(false, updateInfo.LatestVersion,
                    "Network Connection Error\n\n" +
                    "Don't worry—no data was lost. Please connect to the internet and try again.");
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                // The 10-minute source tripped without a caller cancel. If network loss also
                // tripped, the earlier filter has already matched.
                DownloadProgressTracker.Instance.FailSession("Download timeout after 10 minutes");
                ReportProgress(progress, CloudSyncStatus.Error, "Connection Timeout", 0, 0, 0);

                _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                    "Connection Timeout", updateInfo.LatestVersion, "timeout");

                return new CloudSyncResult(false, updateInfo.LatestVersion,
                    "Connection Timeout\n\n" +
                    "The download is taking too long. Please check your internet connection and try again.");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // A user cancel sends no telemetry and ends the tracker session as canceled rather
                // than failed.
                ReportProgress(progress, CloudSyncStatus.Error, "Download Canceled", 0, 0, 0);
                DownloadProgressTracker.Instance.CancelSession();
                return new CloudSyncResult(false, updateInfo.LatestVersion,
                    "Download Canceled\n\n" +
                    "You canceled the download. You can try again anytime.");
            }
            catch (Exception ex)
            {
                // Everything else lands here, including InvalidOperationException from a failed
                // required download or validation and exceptions from the swap. ex.Message is both
                // shown to the user and logged.
                ReportProgress(progress, CloudSyncStatus.Error, "Download Error", 0, 0, 0);
                DownloadProgressTracker.Instance.FailSession(ex.Message);

                _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                    ex.Message, updateInfo.LatestVersion, "exception", ex);

                return new CloudSyncResult(false, updateInfo.LatestVersion,
                    "Download Error\n\n" +
                    $"Something went wrong. Please try again in a moment.\n\nDetails: {ex.Message}");
            }
            finally
            {
                // After a successful swap the temp path no longer exists, so this deletes only
                // what a failed cycle left behind.
                TryDeleteDirectory(tempPath);
                // Unsubscribed here, before the using-declared token sources are disposed at
                // method exit, so a later network change cannot reach a disposed source.
                NetworkConditionMonitor.Instance.PropertyChanged -= networkMonitor;
                // Released last, after temp cleanup, so the next cycle starts without this cycle's
                // temp tree.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Downloads all content parts in a fixed order and maps item progress onto the 5–70
        /// percent band. Example: totalItems is 4 + 0 + 1 + 8 + 1 = 14 with the current arrays, and
        /// after two subjects ProgressPercent(5, 70, 2, 14) is about 14.3.
        /// </summary>
        private async Task DownloadContentDataAsync(string version, string tempRoot, IProgress<CloudSyncProgress>? progress, CancellationToken cancellationToken)
        {
            var totalItems = _requiredSubjects.Length + _optionalSubjects.Length + 1 + _orderingDocuments.Length + 1;
            var completedItems = 0;

            foreach (var subject in _requiredSubjects)
            {
                // A required subject that fails throws here, and the remaining parts are not
                // fetched.
                await DownloadQuestionsAsync(version, subject, tempRoot, isOptional: false, cancellationToken);
                completedItems++;
                ReportProgress(progress, CloudSyncStatus.DownloadingContent, $"Downloaded {subject} questions",
                    ProgressPercent(5, 70, completedItems, totalItems), completedItems, totalItems);
            }

            foreach (var subject in _optionalSubjects)
            {
                await DownloadQuestionsAsync(version, subject, tempRoot, isOptional: true, cancellationToken);
                completedItems++;
                ReportProgress(progress, CloudSyncStatus.DownloadingContent, $"Checked optional {subject} questions",
                    ProgressPercent(5, 70, completedItems, totalItems), completedItems, totalItems);
            }

            await DownloadLessonsAsync(version, tempRoot, cancellationToken);
            completedItems++;
            ReportProgress(progress, CloudSyncStatus.DownloadingContent, "Downloaded lessons",
                ProgressPercent(5, 70, completedItems, totalItems), completedItems, totalItems);

            await DownloadOrderingAsync(version, tempRoot, cancellationToken);
            // Ordering counts as one item per document even though it is a single call, so
            // progress jumps by eight items here, from 5 to 13 of 14.
            completedItems += _orderingDocuments.Length;
            ReportProgress(progress, CloudSyncStatus.DownloadingContent, "Downloaded ordering data",
                ProgressPercent(5, 70, completedItems, totalItems), completedItems, totalItems);

            await DownloadTestProfilesAsync(version, tempRoot, cancellationToken);
            completedItems++;
            ReportProgress(progress, CloudSyncStatus.DownloadingContent, "Downloaded test profiles",
                ProgressPercent(5, 70, completedItems, totalItems), completedItems, totalItems);
        }

        /// <summary>
        /// Fetches one subject's questions through the gateway with RetryHelper and writes them to
        /// testQuestions/&lt;subject&gt;/questions.json in the temp tree.
        /// </summary>
        private async Task DownloadQuestionsAsync(string version, string subject, string tempRoot, bool isOptional, CancellationToken cancellationToken)
        {
            var gateway = WindowsFunctionsGatewayService.Instance;
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async ct => await gateway.GetContentQuestionsAsync(version, subject, ct),
                RetryConfiguration.Default,
                cancellationToken);

            // An unsuccessful response after retries either falls back to an existing copy
            // (optional subject) or aborts the cycle (required subject).
            if (!response.IsSuccess)
            {
                if (isOptional)
                {
                    await TryCopyExistingQuestionsFileAsync(subject, tempRoot, cancellationToken);
                }
                else
                {
                    throw new InvalidOperationException($"Failed to download required subject '{subject}': {response.ErrorMessage}");
                }

                return;
            }

            // A missing questions property, a non-array or an empty array is handled the same way
            // as a failed request.
            if (!response.Payload.TryGetProperty("questions", out var questionsElement) || questionsElement.ValueKind != JsonValueKind.Array || questionsElement.GetArrayLength() == 0)
            {
                if (isOptional)
                {
                    await TryCopyExistingQuestionsFileAsync(subject, tempRoot, cancellationToken);
                    return;
                }

                throw new InvalidOperationException($"No questions found for required subject: {subject}");
            }

            var questions = new List<Dictionary<string, object?>>();
            foreach (var item in questionsElement.EnumerateArray())
            {
                // Array entries that are not objects are dropped silently.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var dictionary = ConvertJsonElementObjectToDictionary(item);
                // ConvertVersionFieldsToStrings turns numeric version values into strings, for
                // example 2.0 into "2".
                questions.Add(ConvertVersionFieldsToStrings(dictionary));
            }

            // An ordinal sort by questionId makes the file's order independent of the server's
            // order. Questions without an id compare as empty and come first.
            questions.Sort((left, right) =>
            {
                var leftId = left.TryGetValue("questionId", out var leftValue) ? leftValue?.ToString() ?? string.Empty : string.Empty;
                var rightId = right.TryGetValue("questionId", out var rightValue) ? rightValue?.ToString() ?? string.Empty : string.Empty;
                return string.CompareOrdinal(leftId, rightId);
            });

            var subjectDirectory = Path.Combine(tempRoot, "testQuestions", subject);
            Directory.CreateDirectory(subjectDirectory);

            var filePath = Path.Combine(subjectDirectory, "questions.json");
            await WriteJsonAtomicallyAsync(filePath, questions, cancellationToken);
        }

        /// <summary>
        /// Fallback for an optional subject. It tries the currently downloaded file first, then the
        /// CloudTestData tree found by ResolveCloudTestDataRootDirectory. If neither yields text,
        /// the subject folder exists but no questions.json is written.
        /// </summary>
        private async Task TryCopyExistingQuestionsFileAsync(string subject, string tempRoot, CancellationToken cancellationToken)
        {
            var subjectDirectory = Path.Combine(tempRoot, "testQuestions", subject);
            var destinationFile = Path.Combine(subjectDirectory, "questions.json");

            Directory.CreateDirectory(subjectDirectory);

            var downloadedSourcePath = CloudSyncPaths.GetDownloadedQuestionsPath(subject);
            // The decrypted text is re-encrypted into the temp tree, so the copy survives the swap
            // that replaces the current tree.
            var downloadedJson = await SecureContentManager.DecryptJsonWithMigrationAsync<string>(downloadedSourcePath, cancellationToken);
            if (!string.IsNullOrWhiteSpace(downloadedJson))
            {
                await SecureContentManager.EncryptJsonAsync(destinationFile, downloadedJson, cancellationToken);
                return;
            }

            var testDataRoot = ResolveCloudTestDataRootDirectory();
            if (string.IsNullOrWhiteSpace(testDataRoot))
            {
                return;
            }

            var filePath = Path.Combine(testDataRoot, "testQuestions", subject, "questions.json");
            var json = await SecureContentManager.DecryptJsonWithMigrationAsync<string>(filePath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            await SecureContentManager.EncryptJsonAsync(destinationFile, json, cancellationToken);
        }

        /// <summary>
        /// Looks for a CloudTestData directory near the application base directory. An empty string
        /// means none was found or the search threw.
        /// </summary>
        private static string ResolveCloudTestDataRootDirectory()
        {
            var relativeCandidates = new[]
            {
                Path.Combine("Views", "Tests", "CloudTestData"),
                Path.Combine("Tests", "CloudTestData"),
                "CloudTestData"
            };

            try
            {
                var current = new DirectoryInfo(AppContext.BaseDirectory);

                // The search climbs from the base directory through at most 7 ancestors. At each
                // level the candidates are checked in order, each directly and then under
                // "QuadeLia". The first existing directory wins.
                for (var depth = 0; depth < 7 && current != null; depth++, current = current.Parent)
                {
                    foreach (var relativeCandidate in relativeCandidates)
                    {
                        // Example: with base directory A/B, depth 0 tries
                        // A/B/Views/Tests/CloudTestData, then the same path under the nested
                        // folder, then A/B/Tests/CloudTestData, and so on. Depth 1 repeats the
                        // list under A.
                        var directCandidate = Path.Combine(current.FullName, relativeCandidate);
                        if (Directory.Exists(directCandidate))
                        {
                            return directCandidate;
                        }

                        var nestedCandidate = Path.Combine(current.FullName, "QuadeLia", relativeCandidate);
                        if (Directory.Exists(nestedCandidate))
                        {
                            return nestedCandidate;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Lessons are required: any failure throws and aborts the cycle. The payload must hold a
        /// lessons object, which is written as lessons/all_lessons.json.
        /// </summary>
        private async Task DownloadLessonsAsync(string version, string tempRoot, CancellationToken cancellationToken)
        {
            var gateway = WindowsFunctionsGatewayService.Instance;
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async ct => await gateway.GetContentLessonsAsync(version, ct),
                RetryConfiguration.Default,
                cancellationToken);

            if (!response.IsSuccess)
            {
                throw new InvalidOperationException($"Failed to download lessons: {response.ErrorMessage}");
            }

            if (!response.Payload.TryGetProperty("lessons", out var lessonsElement) || lessonsElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("Lessons payload missing or invalid");
            }

            var payload = BuildLessonCachePayload(lessonsElement);

            var lessonsDirectory = Path.Combine(tempRoot, "lessons");
            Directory.CreateDirectory(lessonsDirectory);
            var filePath = Path.Combine(lessonsDirectory, "all_lessons.json");
            await WriteJsonAtomicallyAsync(filePath, payload, cancellationToken);
        }

        /// <summary>
        /// Keeps each lesson under its original key and drops entries whose value is not a JSON
        /// object. Example: lessons l1 as an object and l2 as the number 5 yield a dictionary
        /// holding only l1.
        /// </summary>
        internal static Dictionary<string, object?> BuildLessonCachePayload(JsonElement lessonsElement)
        {
            var payload = new Dictionary<string, object?>();

            foreach (var property in lessonsElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var lesson = ConvertVersionFieldsToStrings(ConvertJsonElementObjectToDictionary(property.Value));
                payload[property.Name] = lesson;
            }

            return payload;
        }

        /// <summary>
        /// Each ordering document is fetched on its own. A failed request, or a missing or
        /// non-object data property, skips that document without failing the cycle, so some
        /// ordering files may be absent from the tree.
        /// </summary>
        private async Task DownloadOrderingAsync(string version, string tempRoot, CancellationToken cancellationToken)
        {
            var outputDir = Path.Combine(tempRoot, "ordering");
            Directory.CreateDirectory(outputDir);

            foreach (var docName in _orderingDocuments)
            {
                var gateway = WindowsFunctionsGatewayService.Instance;
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async ct => await gateway.GetContentOrderingAsync(version, docName, ct),
                    RetryConfiguration.Default,
                    cancellationToken);

                if (!response.IsSuccess)
                {
                    continue;
                }

                if (!response.Payload.TryGetProperty("data", out var dataElement) || dataElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var dataDictionary = ConvertJsonElementObjectToDictionary(dataElement);

                var filePath = Path.Combine(outputDir, docName + ".json");
                await WriteJsonAtomicallyAsync(filePath, dataDictionary, cancellationToken);
            }
        }

        /// <summary>
        /// Profiles are optional. Any failure, a missing or non-object profiles property, or an
        /// empty object returns without writing all_profiles.json.
        /// </summary>
        private async Task DownloadTestProfilesAsync(string version, string tempRoot, CancellationToken cancellationToken)
        {
            var gateway = WindowsFunctionsGatewayService.Instance;
            var response = await RetryHelper.ExecuteWithRetryAsync(
                async ct => await gateway.GetContentProfilesAsync(version, ct),
                RetryConfiguration.Default,
                cancellationToken);

            if (!response.IsSuccess)
            {
                return;
            }

            if (!response.Payload.TryGetProperty("profiles", out var profilesElement) || profilesElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (!profilesElement.EnumerateObject().Any())
            {
                return;
            }

            var payload = new Dictionary<string, object?>();
            foreach (var property in profilesElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Profile values are converted as they are; unlike questions and lessons, their
                // version fields are not turned into strings.
                var profile = ConvertJsonElementObjectToDictionary(property.Value);
                payload[property.Name] = profile;
            }

            var profilesDirectory = Path.Combine(tempRoot, "testProfiles");
            Directory.CreateDirectory(profilesDirectory);
            var filePath = Path.Combine(profilesDirectory, "all_profiles.json");
            await WriteJsonAtomicallyAsync(filePath, payload, cancellationToken);
        }

        /// <summary>
        /// Only required subjects and lessons are checked. Ordering and profiles are not validated.
        /// </summary>
        private async Task ValidateDownloadedContentAsync(string tempRoot, CancellationToken cancellationToken)
        {
            foreach (var subject in _requiredSubjects)
            {
                var questionsFile = Path.Combine(tempRoot, "testQuestions", subject, "questions.json");
                // EnsureJsonFileValidAsync throws FileNotFoundException for empty text and
                // InvalidOperationException for malformed JSON, so the cycle stops before any
                // image work.
                var json = await EnsureJsonFileValidAsync(questionsFile, $"questions ({subject})", cancellationToken);
                // MatrixV1QuestionValidator decides whether the bank may be swapped in. A rejected
                // bank aborts the whole cycle with its representative diagnostic.
                var admission = MatrixV1QuestionValidator.AdmitCandidateBankForCacheSwap(json);
                if (!admission.BankAccepted)
                {
                    throw new InvalidOperationException($"Invalid Matrix V1 candidate for questions ({subject}): {admission.RepresentativeFailure?.SafeDiagnostic ?? "no admissible questions"}");
                }

                // A non-null FilteredJson means some questions were quarantined. Each is logged by
                // id and reason, and the file is rewritten with only the admitted questions.
                if (admission.FilteredJson is not null)
                {
                    foreach (var quarantined in admission.QuarantinedFailures)
                    {
                        AppLogger.Log("MatrixV1Cache", $"subject={subject};questionId={quarantined.QuestionId};reason={quarantined.SafeDiagnostic}");
                    }

                    await WriteJsonAtomicallyAsync(questionsFile, admission.FilteredJson, cancellationToken);
                }
            }

            var lessonsFile = Path.Combine(tempRoot, "lessons", "all_lessons.json");
            await EnsureJsonFileValidAsync(lessonsFile, "lessons", cancellationToken);
        }

        /// <summary>
        /// Holds the deduplicated URLs plus two counts: files that decrypted to text, and files
        /// that were empty or failed. The counts let callers tell content without images apart from
        /// a broken extraction.
        /// </summary>
        internal sealed class ImageUrlExtractionResult
        {
            public List<string> Urls { get; } = [];
            public int FilesWithText { get; set; }
            public int FilesFailed { get; set; }
        }

        /// <summary>
        /// Scans every subject's questions file and the lessons file under contentRoot. It runs on
        /// the temp tree during a download and on the live tree during repair.
        /// </summary>
        private async Task<ImageUrlExtractionResult> ExtractImageUrlsFromContentAsync(string contentRoot, CancellationToken cancellationToken)
        {
            var result = new ImageUrlExtractionResult();
            // OrdinalIgnoreCase collapses URLs that differ only in letter case into one entry.
            var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var subject in _requiredSubjects.Concat(_optionalSubjects))
            {
                var questionsFile = Path.Combine(contentRoot, "testQuestions", subject, "questions.json");
                await AddUrlsFromFileAsync(questionsFile, urls, result, cancellationToken);
            }

            var lessonsFile = Path.Combine(contentRoot, "lessons", "all_lessons.json");
            await AddUrlsFromFileAsync(lessonsFile, urls, result, cancellationToken);

            // The list's order follows HashSet enumeration.
            result.Urls.AddRange(urls);
            return result;
        }

        /// <summary>
        /// Per-file failures are counted rather than thrown, so one unreadable file does not stop
        /// extraction from the others. Cancellation still propagates.
        /// </summary>
        private static async Task AddUrlsFromFileAsync(string filePath, HashSet<string> urls, ImageUrlExtractionResult result, CancellationToken cancellationToken)
        {
            try
            {
                var json = await SecureContentManager.DecryptJsonAsync<string>(filePath, cancellationToken);
                if (string.IsNullOrWhiteSpace(json))
                {
                    // Empty text counts as a failure, so a file that yields nothing shows up in
                    // FilesFailed.
                    result.FilesFailed++;
                    return;
                }

                result.FilesWithText++;
                ExtractStorageUrlsFromText(json, urls);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                result.FilesFailed++;
            }
        }

        /// <summary>
        /// Scans raw text (the decrypted file contents as a string) for Firebase storage URLs
        /// via <see cref="FirebaseUrlRegex"/> and adds any new matches to <paramref name="urls"/>.
        /// Returns the number of URLs added.
        /// </summary>
        internal static int ExtractStorageUrlsFromText(string text, HashSet<string> urls)
        {
            // Null or empty text, or a null set, returns 0 without matching.
            if (string.IsNullOrEmpty(text) || urls == null)
            {
                return 0;
            }

            var added = 0;
            foreach (Match match in FirebaseUrlRegex.Matches(text))
            {
                var url = match.Value;
                // urls.Add returns false for duplicates under the set's comparer, so added counts
                // only new entries. Example: text holding the same storage URL twice plus one
                // non-storage URL returns 1.
                if (IsFirebaseStorageUrl(url) && urls.Add(url))
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Downloads the images ImageManifestService reports as needed, four at a time, retries
        /// failures once in sequence, then checks every referenced image on disk. Progress runs
        /// from 80 to 95 percent.
        /// </summary>
        private async Task<ImageSyncReport> DownloadImagesAsync(List<string> imageUrls, string targetVersion, IProgress<CloudSyncProgress>? progress, CancellationToken cancellationToken, bool reportIncompleteTelemetry = true)
        {
            // With no URLs the report is all zeros and no check runs.
            if (imageUrls.Count == 0)
            {
                return new ImageSyncReport();
            }

            // Only images the manifest service reports as needed are fetched, but the final report
            // still covers all referenced URLs.
            var imagesToDownload = await ImageManifestService.Instance.GetImagesToDownloadAsync(imageUrls, cancellationToken);
            var failedUrls = new ConcurrentQueue<string>();

            if (imagesToDownload.Count == 0)
            {
                ReportProgress(progress, CloudSyncStatus.DownloadingImages, "All images up to date", 95, 0, 0);
            }
            else
            {
                const int maxConcurrent = 4;
                var semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);
                var completed = 0;
                var total = imagesToDownload.Count;

                var downloadTasks = new List<Task>();
                foreach (var url in imagesToDownload)
                {
                    // The semaphore is taken before Task.Run, so the loop itself waits once four
                    // downloads are in flight. Each task releases it in finally.
                    await semaphore.WaitAsync(cancellationToken);
                    downloadTasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            var success = await DownloadImageAsync(url, targetVersion, cancellationToken);
                            if (!success)
                            {
                                failedUrls.Enqueue(url);
                            }
                        }
                        finally
                        {
                            var current = Interlocked.Increment(ref completed);
                            // Example: 3 of 12 done gives ProgressPercent(80, 95, 3, 12) = 83.75.
                            ReportProgress(progress, CloudSyncStatus.DownloadingImages, $"Downloaded {current}/{total} images", ProgressPercent(80, 95, current, total), current, total);
                            semaphore.Release();
                        }
                    }, cancellationToken));
                }

                try
                {
                    // DownloadImageAsync returns false for ordinary failures and throws only for
                    // cancellation, which is rethrown here.
                    await Task.WhenAll(downloadTasks);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }

                // Sequential retry pass for the failed downloads
                if (!failedUrls.IsEmpty)
                {
                    // Retried one at a time. A URL that fails again is requeued and counted as a
                    // failed download in the report.
                    var retryList = failedUrls.ToList();
                    failedUrls.Clear();
                    foreach (var url in retryList)
                    {
                        var success = await DownloadImageAsync(url, targetVersion, cancellationToken);
                        if (!success)
                        {
                            failedUrls.Enqueue(url);
                        }
                    }
                }
            }

            ReportProgress(progress, CloudSyncStatus.Validating, "Verifying images...", 95, 0, 0);

            // Each referenced image is checked on disk, so an image that was already present
            // counts as available even if it was not fetched in this cycle.
            var report = BuildImageSyncReport(imageUrls, failedUrls.ToList(), IsImageAvailableAcrossAcademicRoots);

            if (report.MissingCount > 0 || report.FailedDownloadCount > 0)
            {
                // Callers can pass false for reportIncompleteTelemetry to suppress this report.
                // The download cycle uses the default true.
                if (reportIncompleteTelemetry)
                {
                    _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                        $"Image sync incomplete: {report.MissingCount} missing locally, {report.FailedDownloadCount} failed downloads (of {report.ReferencedCount} referenced)",
                        targetVersion,
                        "images_incomplete",
                        additionalData: new Dictionary<string, object>
                        {
                            { "images_referenced", report.ReferencedCount },
                            { "images_failed_download", report.FailedDownloadCount },
                            { "images_missing_local", report.MissingCount },
                            { "missing_sample", string.Join(", ", report.MissingSample) },
                            { "failed_sample", string.Join(", ", report.FailedSample) }
                        });
                }
            }

            return report;
        }

        /// <summary>
        /// Counts plus up to ten sample names each for missing and failed images.
        /// </summary>
        internal sealed class ImageSyncReport
        {
            public int ReferencedCount { get; set; }
            public int FailedDownloadCount { get; set; }
            public int MissingCount { get; set; }
            public List<string> MissingSample { get; } = [];
            public List<string> FailedSample { get; } = [];
        }

        /// <summary>
        /// Builds the report with an injected availability check, so the caller decides how on-disk
        /// presence is tested.
        /// </summary>
        internal static ImageSyncReport BuildImageSyncReport(IEnumerable<string> referencedUrls, IReadOnlyCollection<string> failedDownloadUrls, Func<string, bool> isImageAvailable)
        {
            var report = new ImageSyncReport();

            // Failed downloads are counted by distinct mapped name, ignoring case. Example: two
            // failed URLs for the same asset count once.
            var failedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var url in failedDownloadUrls ?? Array.Empty<string>())
            {
                var assetName = AcademicAssetNaming.ExtractAssetNameFromUrl(url);
                if (string.IsNullOrWhiteSpace(assetName)) continue;
                failedNames.Add(AcademicAssetNaming.MapImageName(assetName));
            }
            report.FailedDownloadCount = failedNames.Count;
            // FailedSample holds the first ten failed names in alphabetical order, ignoring case.
            report.FailedSample.AddRange(failedNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(10));

            // Referenced and missing counts are per URL, not per distinct name. URLs whose asset
            // name cannot be extracted are skipped in both counts, and MissingSample keeps the
            // first ten misses in input order.
            foreach (var url in referencedUrls ?? Enumerable.Empty<string>())
            {
                var assetName = AcademicAssetNaming.ExtractAssetNameFromUrl(url);
                if (string.IsNullOrWhiteSpace(assetName)) continue;

                report.ReferencedCount++;
                var mapped = AcademicAssetNaming.MapImageName(assetName);
                if (!isImageAvailable(mapped))
                {
                    report.MissingCount++;
                    if (report.MissingSample.Count < 10)
                    {
                        report.MissingSample.Add(mapped);
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Looks for the mapped name under the downloaded assets root and under the application's
        /// bundled Assets folder. It first tries each category and extension as a direct path,
        /// encrypted or plain, then scans the tree by file name. A blank name counts as available.
        /// </summary>
        private static bool IsImageAvailableAcrossAcademicRoots(string mappedImageName)
        {
            if (string.IsNullOrWhiteSpace(mappedImageName)) return true;

            var roots = new List<string>
            {
                CloudSyncPaths.GetBaseAcademicAssetsPath(),
                Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets")
            };

            foreach (var root in roots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                foreach (var category in AcademicImageCategoryCandidates)
                {
                    foreach (var ext in SupportedImageExtensions)
                    {
                        var candidate = Path.Combine(root, category, mappedImageName + ext);
                        if (SecureContentManager.EncryptedFileExists(candidate) || File.Exists(candidate))
                        {
                            return true;
                        }
                    }
                }

                // The recursive scan finds files stored outside the expected category folder, at
                // the cost of listing the whole tree once per extension.
                if (Directory.Exists(root))
                {
                    try
                    {
                        foreach (var ext in SupportedImageExtensions)
                        {
                            foreach (var file in Directory.GetFiles(root, "*" + ext, SearchOption.AllDirectories))
                            {
                                if (string.Equals(Path.GetFileNameWithoutExtension(file), mappedImageName, StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Swaps the new tree in with two moves: the live tree becomes a timestamped backup, the
        /// temp tree takes its place, and then the backup is deleted.
        /// </summary>
        private void ReplaceCloudSchemaData(string tempPath)
        {
            var cloudSchemaDataPath = CloudSyncPaths.GetCloudSchemaDataPath();
            var documentsRoot = CloudSyncPaths.GetDocumentsRoot();
            var backupPath = Path.Combine(documentsRoot, $"CloudSchemaData_backup_{DateTime.UtcNow.Ticks}");

            try
            {
                // Older backups are pruned first. CleanupOldBackups swallows its own errors.
                CleanupOldBackups(documentsRoot);

                if (Directory.Exists(cloudSchemaDataPath))
                {
                    Directory.Move(cloudSchemaDataPath, backupPath);
                }

                Directory.Move(tempPath, cloudSchemaDataPath);

                if (Directory.Exists(backupPath))
                {
                    Directory.Delete(backupPath, true);
                }
            }
            catch (Exception)
            {
                // Rolls back only when a backup exists and the live path is empty, that is, when
                // the second move failed after the first succeeded. The error is rethrown so the
                // cycle reports failure.
                if (Directory.Exists(backupPath) && !Directory.Exists(cloudSchemaDataPath))
                {
                    try
                    {
                        Directory.Move(backupPath, cloudSchemaDataPath);
                    }
                    catch (Exception)
                    {
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Writes the manifest that GetCurrentLocalVersionInfo and the supersede probe read back.
        /// sourceVersion and sourceStatus are the fields they use.
        /// </summary>
        private async Task WriteDownloadManifestAsync(string version, string status, string manifestPath, CancellationToken cancellationToken)
        {
            // ManifestLock is static, so manifest writes are serialized across the whole process.
            await ManifestLock.WaitAsync(cancellationToken);
            try
            {
                var payload = new Dictionary<string, object?>
                {
                    ["downloadDate"] = DateTime.UtcNow.ToString("o"),
                    ["sourceVersion"] = version,
                    ["sourceStatus"] = status,
                    ["readableVersion"] = DatabaseVersionConfig.ToReadableVersion(version),
                    ["downloadedData"] = new Dictionary<string, object?>
                    {
                        ["testQuestions"] = _requiredSubjects,
                        ["lessons"] = "all subjects",
                        ["ordering"] = "bySubject",
                        ["testProfiles"] = "all profiles"
                    },
                    ["notes"] = new[]
                    {
                        $"Downloaded {status} cloud database for offline fallback.",
                        "Documents/CloudSchemaData has priority over bundled data.",
                        "July 2026 Base Database"
                    }
                };

                await WriteJsonAtomicallyAsync(manifestPath, payload, cancellationToken);
            }
            finally
            {
                ManifestLock.Release();
            }
        }

        /// <summary>
        /// Clears every loader cache that may hold content or images from the previous tree. It
        /// runs after a swap, after a discard, and after a repair that downloaded something.
        /// </summary>
        private void InvalidateCachesAfterUpdate()
        {
            CloudLessonLoaderService.Instance.ClearCache();
            LessonCatalogSnapshotService.Instance.Invalidate();
            QuestionLoaderService.Instance.ClearCache();
            TestQuestionReconstructionService.Instance.ClearCache();
            MarkupParser.ClearImageCache();
        }

        /// <summary>
        /// Returns the decrypted text once it parses, so the caller can pass the same string on
        /// without decrypting again.
        /// </summary>
        private static async Task<string> EnsureJsonFileValidAsync(string filePath, string label, CancellationToken cancellationToken)
        {
            var json = await SecureContentManager.DecryptJsonAsync<string>(filePath, cancellationToken);
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new FileNotFoundException($"Missing {label} file", filePath);
            }

            try
            {
                // The parsed document serves only as a syntax check and is disposed at once.
                using var document = JsonDocument.Parse(json);
                return json;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Invalid JSON for {label}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Delegates to SecureContentManager.EncryptJsonAsync. Every content file and the manifest
        /// are written through here.
        /// </summary>
        private static async Task WriteJsonAtomicallyAsync<T>(string filePath, T payload, CancellationToken cancellationToken)
        {
            await SecureContentManager.EncryptJsonAsync(filePath, payload, cancellationToken);
        }

        /// <summary>
        /// Recursively normalizes values inside the nested dictionaries met during version
        /// conversion.
        /// </summary>
        private static Dictionary<string, object?> ConvertFirestoreValues(IDictionary<string, object?> data)
        {
            var converted = new Dictionary<string, object?>();
            foreach (var pair in data)
            {
                converted[pair.Key] = ConvertFirestoreValue(pair.Value, pair.Key);
            }

            return converted;
        }

        private static object? ConvertFirestoreValue(object? value, string key)
        {
            if (value == null)
            {
                return null;
            }

            // Firestore Timestamps become UTC strings in the round-trip "o" format.
            if (value is Timestamp timestamp)
            {
                return timestamp.ToDateTime().ToUniversalTime().ToString("o");
            }

            if (value is IDictionary<string, object?> dictionary)
            {
                return ConvertFirestoreValues(dictionary);
            }

            // List items are converted with an empty key, so a version number inside a list stays
            // numeric.
            if (value is IEnumerable<object?> enumerable)
            {
                return enumerable.Select(item => ConvertFirestoreValue(item, string.Empty)).ToList();
            }

            // Scalars pass through ConvertVersionFieldIfNeeded, so a number stored under a version
            // key becomes a string.
            return ConvertVersionFieldIfNeeded(key, value);
        }

        /// <summary>
        /// Non-object input yields an empty dictionary. A repeated property name keeps its last
        /// value.
        /// </summary>
        internal static Dictionary<string, object?> ConvertJsonElementObjectToDictionary(JsonElement element)
        {
            var result = new Dictionary<string, object?>();
            if (element.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            foreach (var property in element.EnumerateObject())
            {
                result[property.Name] = ConvertJsonElementValue(property.Value);
            }

            return result;
        }

        internal static object? ConvertJsonElementValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return ConvertJsonElementObjectToDictionary(element);
                case JsonValueKind.Array:
                    var list = new List<object?>();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Add(ConvertJsonElementValue(item));
                    }
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Numbers become long when they fit in Int64, otherwise double. Example: 42
                    // gives 42L, 4.5 gives 4.5, and 12345678901234567890 gives a double.
                    if (element.TryGetInt64(out var longValue))
                    {
                        return longValue;
                    }
                    if (element.TryGetDouble(out var doubleValue))
                    {
                        return doubleValue;
                    }
                    // Raw text is the last resort when neither conversion succeeds.
                    return element.ToString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return null;
                default:
                    return element.ToString();
            }
        }

        /// <summary>
        /// Walks a converted question or lesson dictionary and turns version values at its top
        /// level into strings. Nested dictionaries, including dictionaries inside lists, are
        /// normalized by ConvertFirestoreValues and then walked again.
        /// </summary>
        private static Dictionary<string, object?> ConvertVersionFieldsToStrings(Dictionary<string, object?> data)
        {
            var converted = new Dictionary<string, object?>();
            foreach (var pair in data)
            {
                if (pair.Value is IDictionary<string, object?> nestedDictionary)
                {
                    converted[pair.Key] = ConvertVersionFieldsToStrings(ConvertFirestoreValues(nestedDictionary));
                    continue;
                }

                if (pair.Value is IEnumerable<object?> enumerable)
                {
                    converted[pair.Key] = enumerable.Select(item =>
                        {
                            // List items that are not dictionaries are kept unchanged.
                            return item is IDictionary<string, object?> itemDictionary
                                ? ConvertVersionFieldsToStrings(ConvertFirestoreValues(itemDictionary))
                                : item;
                        }).ToList();
                    continue;
                }

                converted[pair.Key] = ConvertVersionFieldIfNeeded(pair.Key, pair.Value);
            }

            return converted;
        }

        /// <summary>
        /// Only keys equal to version, in any letter case, are touched. Example: 1.5 gives "1.5",
        /// 2.0 gives "2", 1.234 gives "1.23" and 3L gives "3"; strings and other types pass
        /// through.
        /// </summary>
        private static object? ConvertVersionFieldIfNeeded(string key, object? value)
        {
            if (!string.Equals(key, "version", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            if (value is double doubleValue)
            {
                // ToString with this format uses the current culture's decimal separator.
                return doubleValue.ToString("0.##");
            }

            if (value is float floatValue)
            {
                return floatValue.ToString("0.##");
            }

            if (value is int || value is long || value is short)
            {
                return value.ToString();
            }

            return value;
        }

        /// <summary>
        /// Host check by case-insensitive substring match against three Google storage host names.
        /// </summary>
        private static bool IsFirebaseStorageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return url.Contains("firebasestorage.googleapis.com", StringComparison.OrdinalIgnoreCase)
                   || url.Contains("storage.googleapis.com", StringComparison.OrdinalIgnoreCase)
                   || url.Contains("firebase.googleapis.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Delegates to AcademicAssetNaming, as do the next two helpers.
        /// </summary>
        private static string ExtractAssetNameFromFirebaseUrl(string url)
        {
            return AcademicAssetNaming.ExtractAssetNameFromUrl(url);
        }

        private static string ExtractImageExtension(string url)
        {
            return AcademicAssetNaming.ExtractImageExtension(url);
        }

        private static string MapImageName(string imageName)
        {
            return AcademicAssetNaming.MapImageName(imageName);
        }

        /// <summary>
        /// Picks the category folder under the academic assets root from the raw asset name's
        /// prefix and keywords. Checks run in order, the first match wins, and keywords need
        /// underscores on both sides. Example: question_avg_2 gives Tests/Math (MST),
        /// lesson_ifr_charts gives Syllabus/Aviation, and a name with no known prefix gives
        /// Syllabus/Overview.
        /// </summary>
        private static string DetermineImageCategory(string imageName)
        {
            // Lower-casing makes every prefix and keyword test case-insensitive. A null name
            // becomes empty and falls through to the default.
            var lower = imageName?.ToLowerInvariant() ?? string.Empty;

            if (lower.StartsWith("math_", StringComparison.Ordinal))
            {
                return Path.Combine("Tests", "Custom Test Questions (Math)");
            }

            if (lower.StartsWith("anit_", StringComparison.Ordinal))
            {
                return Path.Combine("Tests", "Aviation (ANIT)");
            }

            if (lower.StartsWith("mct_", StringComparison.Ordinal))
            {
                return Path.Combine("Tests", "Mechanical (MCT)");
            }

            if (lower.StartsWith("rct_", StringComparison.Ordinal))
            {
                return Path.Combine("Tests", "Reading (RCT)");
            }

            if (lower.StartsWith("question_", StringComparison.Ordinal))
            {
                // Keyword order matters: question_mct_math_1 contains both _mct_ and _math_ and
                // lands in Math, because math is tested first.
                if (lower.Contains("_math_") || lower.Contains("_avg_") || lower.Contains("_prob_") || 
                    lower.Contains("_frac_") || lower.Contains("_trig_") || lower.Contains("_quad_") ||
                    lower.Contains("_angle_") || lower.Contains("_shape_"))
                {
                    return Path.Combine("Tests", "Math (MST)");
                }
                else if (lower.Contains("_anit_") || lower.Contains("_avn_") || lower.Contains("_naut_") ||
                         lower.Contains("_aircraft_") || lower.Contains("_ship_") || lower.Contains("_navy_"))
                {
                    return Path.Combine("Tests", "Aviation (ANIT)");
                }
                else if (lower.Contains("_mct_") || lower.Contains("_mech_") || lower.Contains("_gear_") ||
                         lower.Contains("_lever_") || lower.Contains("_pulley_") || lower.Contains("_force_"))
                {
                    return Path.Combine("Tests", "Mechanical (MCT)");
                }
                else if (lower.Contains("_rct_") || lower.Contains("_reading_"))
                {
                    return Path.Combine("Tests", "Reading (RCT)");
                }
                else
                {
                    // A question name with no known keyword defaults to the math folder.
                    return Path.Combine("Tests", "Math (MST)");
                }
            }
            else if (lower.StartsWith("lesson_", StringComparison.Ordinal))
            {
                if (lower.Contains("_avn_") || lower.Contains("_anit_") || lower.Contains("_aircraft_") || 
                    lower.Contains("_nav_") || lower.Contains("_ifr_") || lower.Contains("_vfr_"))
                {
                    return Path.Combine("Syllabus", "Aviation");
                }
                else if (lower.Contains("_math_") || lower.Contains("_frac_") || lower.Contains("_trig_") || 
                         lower.Contains("_prob_") || lower.Contains("_avg_") || lower.Contains("_quad_"))
                {
                    return Path.Combine("Syllabus", "Math");
                }
                else if (lower.Contains("_mech_") || lower.Contains("_mct_") || lower.Contains("_force_") || 
                         lower.Contains("_gear_") || lower.Contains("_lever_"))
                {
                    return Path.Combine("Syllabus", "Mechanical");
                }
                else if (lower.Contains("_reading_") || lower.Contains("_rct_"))
                {
                    return Path.Combine("Syllabus", "Reading");
                }
                else if (lower.Contains("_pbm_") || lower.Contains("_uav_") || lower.Contains("_cockpit_") || 
                         lower.Contains("_terrain_"))
                {
                    return Path.Combine("Syllabus", "PBM");
                }
                else if (lower.Contains("_overview_") || lower.Contains("_intro_"))
                {
                    return Path.Combine("Syllabus", "Overview");
                }
                else if (lower.Contains("_bivr_") || lower.Contains("_biographical_"))
                {
                    return Path.Combine("Syllabus", "BIVR");
                }
                else if (lower.Contains("_nafti_"))
                {
                    return Path.Combine("Syllabus", "NAFTI");
                }
                else
                {
                    return Path.Combine("Syllabus", "Overview");
                }
            }
            else
            {
                return Path.Combine("Syllabus", "Overview");
            }
        }

        /// <summary>
        /// Asks the gateway for the published channel's versionId with the Conservative retry
        /// setting. Every failure, including an exception or a non-string versionId, yields an
        /// empty string.
        /// </summary>
        private static async Task<string?> GetLatestPublishedVersionAsync(CancellationToken cancellationToken)
        {
            try
            {
                var gateway = WindowsFunctionsGatewayService.Instance;
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async ct => await gateway.GetContentVersionAsync("published", ct),
                    RetryConfiguration.Conservative,
                    cancellationToken);

                if (!response.IsSuccess)
                {
                    return string.Empty;
                }

                if (response.Payload.ValueKind == JsonValueKind.Object
                    && response.Payload.TryGetProperty("versionId", out var versionElement)
                    && versionElement.ValueKind == JsonValueKind.String)
                {
                    return versionElement.GetString() ?? string.Empty;
                }
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Same lookup for the testing channel.
        /// </summary>
        private static async Task<string?> GetLatestTestingVersionAsync(CancellationToken cancellationToken)
        {
            try
            {
                var gateway = WindowsFunctionsGatewayService.Instance;
                var response = await RetryHelper.ExecuteWithRetryAsync(
                    async ct => await gateway.GetContentVersionAsync("testing", ct),
                    RetryConfiguration.Conservative,
                    cancellationToken);

                if (!response.IsSuccess)
                {
                    return string.Empty;
                }

                if (response.Payload.ValueKind == JsonValueKind.Object
                    && response.Payload.TryGetProperty("versionId", out var versionElement)
                    && versionElement.ValueKind == JsonValueKind.String)
                {
                    return versionElement.GetString() ?? string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reports only whether any network interface is up. Exceptions count as offline.
        /// </summary>
        private static bool IsNetworkAvailable()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards to the caller's IProgress when one is given and always mirrors the percent into
        /// DownloadProgressTracker, so the tracker advances even without a progress sink.
        /// </summary>
        private static void ReportProgress(IProgress<CloudSyncProgress>? progress, CloudSyncStatus status, string message, double percent, int completed, int total)
        {
            if (progress != null)
            {
                progress.Report(new CloudSyncProgress(status, message, percent, completed, total));
            }
            
            // Update global progress tracker
            UpdateProgressTrackerFromPercent(percent, message);
        }
        
        /// <summary>
        /// Creates eight tracker tasks of 10 MiB each (10 * 1024 * 1024 = 10,485,760 bytes) in a
        /// fixed order. UpdateProgressTrackerFromPercent later maps the overall percent onto them
        /// by position.
        /// </summary>
        private static void InitializeDownloadPhases()
        {
            var tracker = DownloadProgressTracker.Instance;
            if (tracker.CurrentSession == null)
                return;
            
            // Question phases
            var mathPhase = ("phase_math", "Math questions");
            var anitPhase = ("phase_anit", "Aviation questions");
            var mctPhase = ("phase_mct", "Mechanical questions");
            var rctPhase = ("phase_rct", "Reading questions");
            var lessonsPhase = ("phase_lessons", "Lessons");
            var orderingPhase = ("phase_ordering", "Test profiles");
            var imagesPhase = ("phase_images", "Images");
            var validationPhase = ("phase_validation", "Validation");

            var phases = new[] { mathPhase, anitPhase, mctPhase, rctPhase, lessonsPhase, orderingPhase, imagesPhase, validationPhase };
            
            // Pre-allocate tasks for each phase with estimated sizes
            foreach (var (taskId, phaseName) in phases)
            {
                var estimatedSize = 10L * 1024 * 1024; // 10MB default estimate
                tracker.AddDownloadTask(taskId, phaseName, estimatedSize);
            }
        }
        
        /// <summary>
        /// Maps the overall percent onto the session's tasks as equal slices. Tasks before the
        /// current slice are completed, and the current one gets bytes in proportion to its share.
        /// Example with 8 tasks: phaseSize is 12.5; at 80 percent the index is 6, tasks 0 to 5 are
        /// completed, and task 6 gets (80 % 12.5) / 12.5 = 0.4 of its TotalBytes. At 100 percent
        /// the index is 8, so every task is completed.
        /// </summary>
        private static void UpdateProgressTrackerFromPercent(double percent, string currentFile)
        {
            var tracker = DownloadProgressTracker.Instance;
            if (tracker.CurrentSession == null || tracker.CurrentSession.Tasks.Count == 0)
                return;
            
            // Calculate which phase we're in based on percent and update accordingly
            var totalPhases = tracker.CurrentSession.Tasks.Count;
            var phaseSize = 100.0 / totalPhases;
            var currentPhaseIndex = (int)(percent * totalPhases / 100.0);
            
            // Complete previous phases
            for (var i = 0; i < currentPhaseIndex && i < totalPhases; i++)
            {
                var task = tracker.CurrentSession.Tasks[i];
                if (!task.IsCompleted)
                {
                    tracker.CompleteTask(task.TaskId);
                }
            }
            
            // Update current phase progress
            if (currentPhaseIndex < totalPhases)
            {
                var currentTask = tracker.CurrentSession.Tasks[currentPhaseIndex];
                var phasePercent = (percent % phaseSize) / phaseSize;
                var currentTaskBytes = (long)(currentTask.TotalBytes * phasePercent);
                
                tracker.UpdateTaskProgress(currentTask.TaskId, currentTaskBytes);
                
                // Update file name if provided
                if (!string.IsNullOrWhiteSpace(currentFile))
                {
                    // The progress message is stored as the current task's FileName.
                    currentTask.FileName = currentFile;
                }
            }
        }

        /// <summary>
        /// Linear interpolation between start and end by completed/total, with the ratio clamped to
        /// 0–1. A non-positive total returns start. Example: ProgressPercent(5, 70, 7, 14) = 37.5.
        /// </summary>
        private static double ProgressPercent(double start, double end, int completed, int total)
        {
            if (total <= 0)
            {
                return start;
            }

            var ratio = Math.Clamp((double)completed / total, 0d, 1d);
            return start + ((end - start) * ratio);
        }

        /// <summary>
        /// Downloads one image, checks its bytes, stores it encrypted under the academic assets
        /// path and records it in the image manifest. Returns true on success or when there is
        /// nothing to fetch, false on failure, and throws only for cancellation.
        /// </summary>
        private async Task<bool> DownloadImageAsync(string url, string version, CancellationToken cancellationToken)
        {
            // A blank URL, or one without an extractable asset name, counts as success and so
            // never lands in the failed list.
            if (string.IsNullOrWhiteSpace(url))
            {
                return true;
            }

            var assetName = ExtractAssetNameFromFirebaseUrl(url);
            if (string.IsNullOrWhiteSpace(assetName))
            {
                return true;
            }

            var mappedImageName = MapImageName(assetName);
            // The category comes from the raw asset name, while the file name uses the mapped
            // name, which is what BuildImageSyncReport and IsImageAvailableAcrossAcademicRoots
            // look for.
            var category = DetermineImageCategory(assetName);
            // The .png default applies only when ExtractImageExtension returns null.
            var extension = ExtractImageExtension(url) ?? ".png";
            var categoryPath = Path.Combine(CloudSyncPaths.GetBaseAcademicAssetsPath(), category);
            Directory.CreateDirectory(categoryPath);
            var localPath = Path.Combine(categoryPath, mappedImageName + extension);

            try
            {
                // Fetch, check, write and manifest update form one retried unit, so a manifest
                // failure also repeats the download.
                await RetryHelper.ExecuteWithRetryAsync(async innerCt =>
                {
                    // Decode forward slashes escaped as \/ in JSON before requesting.
                    var requestUrl = Regex.Unescape(url);
                    using var response = await HttpClient.GetAsync(requestUrl, innerCt);
                    if (!response.IsSuccessStatusCode)
                    {
                        // EnsureSuccessStatusCode throws HttpRequestException, which RetryHelper
                        // sees as a failed attempt.
                        response.EnsureSuccessStatusCode();
                    }

                    var bytes = await response.Content.ReadAsByteArrayAsync(innerCt);
                    // If ValidateDownloadedImageBytes throws, the write below does not happen for
                    // that attempt.
                    AcademicAssetNaming.ValidateDownloadedImageBytes(url, bytes);
                    await SecureContentManager.EncryptBytesAsync(localPath, bytes, innerCt);

                    await ImageManifestService.Instance.AddOrUpdateImageAsync(localPath, url, version, innerCt);
                }, RetryConfiguration.Default, cancellationToken);

                return true;
            }
            catch (TaskCanceledException tce) when (tce.CancellationToken == cancellationToken)
            {
                // A TaskCanceledException carrying the given token is a real cancellation, so it
                // is rethrown as OperationCanceledException.
                throw new OperationCanceledException("Image download was canceled", tce, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Any other TaskCanceledException, such as the HttpClient's 30-second timeout, is
                // treated as an ordinary failure.
                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 1 while a repair is pending or running. Interlocked.Exchange both claims and clears it.
        /// </summary>
        private int _inSessionRepairScheduled; // 0/1; Interlocked only

        /// <summary>
        /// Schedules at most one background repair at a time. The first caller flips the flag, and
        /// later calls return until that repair finishes.
        /// </summary>
        private void ScheduleInSessionRepair()
        {
            if (Interlocked.Exchange(ref _inSessionRepairScheduled, 1) == 1)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits 15 minutes before repairing. The flag stays set throughout, so
                    // incomplete downloads in that window queue no further passes.
                    await Task.Delay(TimeSpan.FromMinutes(15));
                    // Runs with no cancellation token. Any exception is swallowed, and the flag is
                    // cleared in finally.
                    await VerifyAndRepairImagesAsync();
                }
                catch (Exception)
                {
                }
                finally
                {
                    Interlocked.Exchange(ref _inSessionRepairScheduled, 0);
                }
            });
        }
        /// <summary>
        /// Self-repair pass over the live tree: it rereads image URLs, downloads whatever is still
        /// needed one by one, and records the result in ImageSyncStateStore. It returns early when
        /// sync is off, the local version is the bundled base, a download holds the lock, or
        /// ShouldRunRepair declines.
        /// </summary>
        public async Task VerifyAndRepairImagesAsync(CancellationToken cancellationToken = default)
        {
            if (!CloudSyncSettings.EnableCloudSync)
            {
                return;
            }

            var (localVersion, _) = GetCurrentLocalVersionInfo();

            // Skip when the local version is the bundled base version.
            if (string.Equals(localVersion, "v2026_07_17_001", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // If the token is already canceled, WaitAsync throws before the try block, so the lock
            // is neither taken nor released.
            if (!await _syncLock.WaitAsync(0, cancellationToken))
            {
                return; // A download cycle already owns the pipeline
            }

            try
            {
                var state = await ImageSyncStateStore.LoadAsync(cancellationToken);
                // ShouldRunRepair reads the saved state and the current time; its rules live in
                // ImageSyncStateStore.
                if (!ImageSyncStateStore.ShouldRunRepair(state, DateTime.UtcNow))
                {
                    return;
                }

                var cloudSchemaDataPath = CloudSyncPaths.GetCloudSchemaDataPath();
                var extraction = await ExtractImageUrlsFromContentAsync(cloudSchemaDataPath, cancellationToken);
                var imageUrls = extraction.Urls;

                // A missing saved state starts fresh. RepairAttempts counts every pass that gets
                // this far.
                state ??= new ImageSyncState();
                state.ContentVersion = localVersion;
                state.RepairAttempts++;

                // No URLs from live content marks the set incomplete. Telemetry goes out only when
                // files were read or failed and ShouldEmitIncompleteReport allows it.
                if (imageUrls.Count == 0)
                {
                    state.ImagesComplete = false;
                    if ((extraction.FilesWithText > 0 || extraction.FilesFailed > 0) && ImageSyncStateStore.ShouldEmitIncompleteReport(state, DateTime.UtcNow))
                    {
                        state.LastIncompleteReportUtc = DateTime.UtcNow;
                        _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                            $"Self-heal: image URL extraction produced 0 URLs from live content (filesWithText={extraction.FilesWithText}, filesFailed={extraction.FilesFailed})",
                            localVersion, "images_extraction_empty");
                    }

                    await ImageSyncStateStore.SaveAsync(state);
                    return;
                }

                var repairedAnything = false;
                ImageSyncReport report;

                if (IsNetworkAvailable())
                {
                    // Downloads run one at a time here, and a failure gets no second try within
                    // this pass.
                    var imagesToDownload = await ImageManifestService.Instance.GetImagesToDownloadAsync(imageUrls, cancellationToken);
                    var failedUrls = new List<string>();

                    foreach (var url in imagesToDownload)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (await DownloadImageAsync(url, localVersion, cancellationToken))
                        {
                            repairedAnything = true;
                        }
                        else
                        {
                            failedUrls.Add(url);
                        }
                    }

                    report = BuildImageSyncReport(imageUrls, failedUrls, IsImageAvailableAcrossAcademicRoots);
                }
                else
                {
                    // Offline: still record a rescan of what is present locally.
                    report = BuildImageSyncReport(imageUrls, Array.Empty<string>(), IsImageAvailableAcrossAcademicRoots);
                }

                // Example: 50 referenced with 2 still missing saves ImagesComplete false and
                // MissingCount 2.
                var complete = report.MissingCount == 0 && report.FailedDownloadCount == 0;
                state.ImagesComplete = complete;
                state.ReferencedCount = report.ReferencedCount;
                state.MissingCount = report.MissingCount;
                state.FailedCount = report.FailedDownloadCount;
                state.LastVerifiedUtc = DateTime.UtcNow;

                if (complete)
                {
                    // Caches are cleared only if at least one image was downloaded. A pass that
                    // found everything already present changes nothing and sends no telemetry.
                    if (repairedAnything)
                    {
                        InvalidateCachesAfterUpdate();
                        _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                            $"Self-heal recovered image set: {report.ReferencedCount} referenced, 0 missing, 0 failed",
                            localVersion, "images_ok",
                            additionalData: new Dictionary<string, object>
                            {
                                { "images_referenced", report.ReferencedCount },
                                { "self_heal", true },
                                { "repair_attempts", state.RepairAttempts }
                            });
                    }
                }
                else
                {
                    if (repairedAnything)
                    {
                        InvalidateCachesAfterUpdate();
                    }

                    // Incomplete reports are rate-limited through ShouldEmitIncompleteReport and
                    // LastIncompleteReportUtc.
                    if (ImageSyncStateStore.ShouldEmitIncompleteReport(state, DateTime.UtcNow))
                    {
                        state.LastIncompleteReportUtc = DateTime.UtcNow;
                        _ = ErrorReportingService.Instance.LogDownloadErrorAsync(
                            $"Self-heal incomplete: {report.MissingCount} missing locally, {report.FailedDownloadCount} failed downloads (of {report.ReferencedCount} referenced)",
                            localVersion, "images_incomplete",
                            additionalData: new Dictionary<string, object>
                            {
                                { "images_referenced", report.ReferencedCount },
                                { "images_failed_download", report.FailedDownloadCount },
                                { "images_missing_local", report.MissingCount },
                                { "missing_sample", string.Join(", ", report.MissingSample) },
                                { "failed_sample", string.Join(", ", report.FailedSample) },
                                { "self_heal", true },
                                { "repair_attempts", state.RepairAttempts }
                            });
                    }
                }

                // Saved after every pass that reaches this point, whether or not it repaired
                // anything.
                await ImageSyncStateStore.SaveAsync(state);
            }
            catch (OperationCanceledException)
            {
                // Cancellation: leave state untouched.
            }
            catch (Exception)
            {
            }
            finally
            {
                // Released in finally, so a canceled or failed pass still frees the lock it took.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Keeps the newest MaxBackupVersions backup directories by creation time and deletes the
        /// rest, swallowing any error. Example: with a limit of 2 and four backups, the two oldest
        /// are deleted.
        /// </summary>
        private void CleanupOldBackups(string documentsRoot)
        {
            try
            {
                var maxBackups = CloudSyncSettings.MaxBackupVersions;
                var backupPrefix = "CloudSchemaData_backup_";
                var existingBackups = Directory.GetDirectories(documentsRoot, backupPrefix + "*")
                    .Select(path => new DirectoryInfo(path))
                    .OrderByDescending(d => d.CreationTimeUtc)
                    .ToList();

                if (existingBackups.Count <= maxBackups)
                {
                    return;
                }

                var backupsToDelete = existingBackups.Skip(maxBackups).ToList();
                foreach (var backup in backupsToDelete)
                {
                    try
                    {
                        Directory.Delete(backup.FullName, true);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recursive delete that ignores null, blank or absent paths and swallows errors.
        /// </summary>
        private static void TryDeleteDirectory(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes CloudSchemaData_temp_ directories directly under the Documents root that are older
        /// than <paramref name="minAge"/>. Returns the number of directories removed.
        /// </summary>
        internal static int CleanupOrphanedTempDirs(string? documentsRoot, TimeSpan minAge)
        {
            var removed = 0;

            try
            {
                if (string.IsNullOrWhiteSpace(documentsRoot) || !Directory.Exists(documentsRoot))
                {
                    return 0;
                }

                // Example: with minAge of 2 hours, a directory created 3 hours ago is deleted and
                // one created 1 hour ago is kept.
                var cutoff = DateTime.UtcNow - minAge;

                foreach (var path in Directory.GetDirectories(documentsRoot, "CloudSchemaData_temp_*"))
                {
                    try
                    {
                        // Errors are swallowed per directory, so one locked directory does not
                        // stop the rest.
                        if (Directory.GetCreationTimeUtc(path) < cutoff)
                        {
                            Directory.Delete(path, true);
                            removed++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return removed;
        }
    }
}
