/*
 * Tests CloudContentManager's static rules on content trees written under a temp root. One rule is
 * whether the bundled content supersedes a downloaded tree, judged from its manifest. Another is
 * how storage image URLs are counted for a sync report. A last test checks that a download refused
 * up front marks the shared progress tracker's session failed.
 */
using System.Text;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// CloudContentManager's rules on content trees the tests write: the bundled base superseding a
/// stale download (run at start by App), and the image accounting of a download.
/// </summary>
public class CloudContentManagerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "cloud-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The root exists only if a test wrote a tree, hence the check.
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    /// <summary>
    /// Only the second sourceVersion survives; the first counts as stale. A manifest without
    /// sourceVersion, invalid JSON or no manifest at all leaves the download unaccounted, and the
    /// tree is deleted.
    /// </summary>
    [Theory]
    [InlineData("{\"sourceVersion\":\"v2025_01_01_001\"}", true)]
    [InlineData("{\"sourceVersion\":\"v2027_01_01_001\"}", false)]
    [InlineData("{\"readableVersion\":\"2027.01.01.001\"}", true)]
    [InlineData("{not json", true)]
    [InlineData(null, true)]
    public async Task BundleSupersedesStaleOrUnaccountedDownloads(string? manifest, bool discarded)
    {
        var tree = WriteTree(manifest == null ? null : Encoding.UTF8.GetBytes(manifest));

        // The return value says whether a tree was removed, and the directory check confirms it.
        Assert.Equal(discarded, await CloudContentManager.EnforceBundleSupersedesStaleDownloadCoreAsync(_root));
        Assert.Equal(!discarded, Directory.Exists(tree));
    }

    [Fact]
    public async Task ManifestThatIsNotPlainTextCountsAsCorrupt()
    {
        // Content kept encrypted is not decoded, so its version is unknown and the tree goes.
        var tree = WriteTree(new byte[] { 0x8F, 0xFF, 0x00, 0xC3, 0x28 });

        Assert.True(await CloudContentManager.EnforceBundleSupersedesStaleDownloadCoreAsync(_root));
        Assert.False(Directory.Exists(tree));
    }

    [Fact]
    public async Task TreeWithNothingServableIsLeftAlone()
    {
        // An empty ordering folder with no lessons file gives nothing to serve, so the method
        // returns false and deletes nothing.
        var tree = Path.Combine(_root, "CloudSchemaData");
        Directory.CreateDirectory(Path.Combine(tree, "ordering"));

        Assert.False(await CloudContentManager.EnforceBundleSupersedesStaleDownloadCoreAsync(_root));
        Assert.True(Directory.Exists(tree));
    }

    [Fact]
    public void OnlyStorageImagesAreCountedAndMissingOnesByTheirMappedName()
    {
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Of the three URLs only the two on storage hosts count; the other host's png is ignored.
        var text = "see https://firebasestorage.googleapis.com/v0/b/x/o/math_a.png?alt=media and "
            + "https://example.org/other.png and https://storage.googleapis.com/x/lesson_b.jpg";
        Assert.Equal(2, CloudContentManager.ExtractStorageUrlsFromText(text, urls));
        // The set already holds both URLs, so the returned count, of newly added ones, is zero.
        Assert.Equal(0, CloudContentManager.ExtractStorageUrlsFromText(text, urls));

        var failed = urls.Where(u => u.Contains("lesson_b")).ToList();
        // The predicate tells which mapped names exist locally. math_a does, so lesson_b is the
        // one missing, and it is reported under its MapImageName form.
        var report = CloudContentManager.BuildImageSyncReport(urls, failed, name => name.Contains("math_a"));

        Assert.Equal(2, report.ReferencedCount);
        Assert.Equal(1, report.FailedDownloadCount);
        Assert.Equal(1, report.MissingCount);
        Assert.Equal(AcademicAssetNaming.MapImageName("lesson_b"), Assert.Single(report.MissingSample));
    }

    [Fact]
    public async Task DownloadTurnedBackBeforeItStartsFailsTheTrackerSession()
    {
        // Offline or with sync off the manager returns before downloading; ContentUpdatePopup, already on its
        // progress view, leaves it only when the tracker's session fails.
        CloudSyncSettings.EnableCloudSync = false;
        try
        {
            // With sync disabled the call returns a failed result. The singleton tracker's current
            // session must carry the same failure and error message.
            var result = await CloudContentManager.Instance.DownloadLatestContentAsync(
                new CloudUpdateCheckResult("v2026_07_17_001", "v2027_01_01_001", true, false, string.Empty), null);

            var session = DownloadProgressTracker.Instance.CurrentSession;
            Assert.False(result.Success);
            Assert.Equal((DownloadSessionStatus.Failed, result.ErrorMessage), (session?.Status, session?.ErrorMessage));
        }
        finally
        {
            // The setting is static and shared, so it is restored even when an assertion fails.
            CloudSyncSettings.EnableCloudSync = true;
        }
    }

    /// <summary>
    /// Writes a lessons file, which makes the tree servable, plus the manifest bytes as given; null
    /// writes no manifest.
    /// </summary>
    private string WriteTree(byte[]? manifest)
    {
        var tree = Path.Combine(_root, "CloudSchemaData");
        Directory.CreateDirectory(Path.Combine(tree, "lessons"));
        File.WriteAllText(Path.Combine(tree, "lessons", "all_lessons.json"), "{}");
        if (manifest != null)
        {
            File.WriteAllBytes(Path.Combine(tree, "download_manifest.json"), manifest);
        }

        return tree;
    }
}
